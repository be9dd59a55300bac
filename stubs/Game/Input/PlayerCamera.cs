// Stand-in for the game's PlayerCamera (Assembly-CSharp): only the members the hover, pause and exit code use that the other parts lack.
using UnityEngine;

public partial class PlayerCamera : MonoBehaviour
{
    public SpriteRenderer hoverSquare;
    /// <summary>The cursor sprite shown: 0 plain, 1 item, 2 building, 4 usable.</summary>
    private int cursor;

    /// <summary>Finds what the mouse is over; the stand-in world offers nothing to hover, so it clears the hover.</summary>
    private void HandleWorldHover(ref UsableObject usableObject)
    {
        cursor = 0;
        if (hoverSquare != null) hoverSquare.enabled = false;
    }
}
