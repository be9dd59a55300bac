// Stand-in for the game's ScrollableText, the intro lore text (Assembly-CSharp): type only.
using UnityEngine;

public partial class ScrollableText : MonoBehaviour
{
}
