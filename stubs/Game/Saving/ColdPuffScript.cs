// Stand-in for the game's ColdPuffScript (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class ColdPuffScript : MonoBehaviour
{
    public bool blown;
    public Sprite openSprite;
}
