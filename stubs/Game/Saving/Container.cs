// Stand-in for the game's Container, an item that holds items (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public bool itemsVisible;

    // The game turns the item's lights off while it is hidden; nothing is lit here.
    public static void UpdateItemLight(GameObject item, bool hidden)
    {
    }
}
