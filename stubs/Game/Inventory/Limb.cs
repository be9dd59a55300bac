// Stand-in for the game's Limb (Assembly-CSharp): only the members the plug-in's inventory code uses.
using UnityEngine;

public partial class Limb : MonoBehaviour
{
    public bool isHead;
}
