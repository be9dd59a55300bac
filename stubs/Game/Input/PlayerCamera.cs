// Stand-in for the game's PlayerCamera (Assembly-CSharp): only the members the hover, pause and exit code use that the other parts lack.
using System.Linq;
using UnityEngine;

public partial class PlayerCamera : MonoBehaviour
{
    public SpriteRenderer hoverSquare;
    /// <summary>The cursor sprite shown: 0 plain, 1 item, 2 building, 4 usable.</summary>
    private int cursor;

    /// <summary>Finds what the mouse is over: another body (a player) takes the hover before an item, else the item
    /// shows its tooltip and the item cursor.</summary>
    private void HandleWorldHover(ref UsableObject usableObject)
    {
        cursor = 0;
        if (hoverSquare != null) hoverSquare.enabled = false;
        if (Camera.main == null || GlobalDark.main == null) return;
        var hits = Physics2D.OverlapPointAll(Camera.main.ScreenToWorldPoint(Input.mousePosition));
        if (hits.Any(h => h.GetComponentInParent<Body>() != null && h.GetComponentInParent<Body>() != body)) return;
        var item = hits.Select(h => h.GetComponent<Item>()).FirstOrDefault(i => i != null);
        if (item == null) return;
        cursor = 1;
        GlobalDark.main.SetTooltip(ItemHoverDescription(item));
    }
}
