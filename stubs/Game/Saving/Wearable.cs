// Stand-in for the game's Wearable (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class Wearable : MonoBehaviour
{
    // The worn sprites are not drawn here.
    public void ClearSprites()
    {
    }
}
