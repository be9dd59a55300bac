// Stand-in for the game's InventorySlot (Assembly-CSharp): a body slot's flags the plug-in reads.
using UnityEngine;

public partial class InventorySlot : MonoBehaviour
{
    public bool canPickUp = true;
    public bool isHand;
    public Limb limb;
}
