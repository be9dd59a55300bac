// Stand-in for the game's InvButton (Assembly-CSharp): the item-button members the inventory code uses.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class InvButton : MonoBehaviour
{
    public bool isBody;
    public Image itemCond;

    public Item refItem
    {
        get => item;
        set => item = value;
    }

    /// <summary>True when this button is among the UI raycast hits.</summary>
    public bool Overlaps(List<RaycastResult> uiCasts)
    {
        if (uiCasts == null) return false;
        foreach (RaycastResult cast in uiCasts)
            if (cast.gameObject != null && cast.gameObject.transform.IsChildOf(transform)) return true;
        return false;
    }

    public void UpdateRefs()
    {
        image = GetComponent<Image>();
    }

    /// <summary>A 64 px button with its icon image and a "Condition" bar child.</summary>
    internal static InvButton Create(string name, Transform parent, Item item, bool isBody)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(InvButton));
        obj.transform.SetParent(parent, false);
        obj.GetComponent<RectTransform>().sizeDelta = new Vector2(64f, 64f);
        var cond = new GameObject("Condition", typeof(RectTransform), typeof(Image));
        cond.transform.SetParent(obj.transform, false);
        InvButton button = obj.GetComponent<InvButton>();
        button.isBody = isBody;
        button.refItem = item;
        button.itemCond = cond.GetComponent<Image>();
        button.UpdateGraphic();
        return button;
    }
}
