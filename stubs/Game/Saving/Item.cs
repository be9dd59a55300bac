// Stand-in for the game's Item and ItemColor (Assembly-CSharp): the members the saving code uses, and the label swatch.
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public string id;
    public float condition = 1f;
    public bool favourited;
    public string label;
    // Index of the label colour swatch; ItemColor.Default (0) is no colour.
    public int colorSwatch;
    public bool isWet;
    // Time.time when the item got wet.
    public float wetTime;
    public Rigidbody2D rb;
}

public static partial class ItemColor
{
    public const int Default = 0;
}
