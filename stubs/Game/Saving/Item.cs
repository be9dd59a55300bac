// Stand-in for the game's Item and ItemColor (Assembly-CSharp): the members the saving code uses, and the label swatch's default.
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public string label;
    public bool isWet;
    // Time.time when the item got wet.
    public float wetTime;
}

// Item.colorSwatch is a swatch index; Default (0) is no colour.
public static partial class ItemColor
{
    public const int Default = 0;
}
