// Stand-in for the game's ItemLock, marking an item bound to the player (Assembly-CSharp): type only.
using UnityEngine;

public partial class ItemLock : MonoBehaviour
{
}
