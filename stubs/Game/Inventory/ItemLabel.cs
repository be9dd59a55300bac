// Stand-in for the game's ItemLabel (Assembly-CSharp): a world item's hover label, with the members the plug-in uses.
using UnityEngine;
using UnityEngine.UI;

public partial class ItemLabel : MonoBehaviour
{
    public Item refItem;
    public bool hovered;
    public Image image;
    public Image icon;
    public RectTransform rect;

    public void SetItem(Item item)
    {
        refItem = item;
    }

    /// <summary>The label's screen rect when centred on position.</summary>
    public Rect GetRect(Vector2 position)
        => new Rect(position - rect.sizeDelta * 0.5f, rect.sizeDelta);

    internal static ItemLabel Create(Transform parent)
    {
        var obj = new GameObject("ItemLabel", typeof(RectTransform), typeof(Image), typeof(ItemLabel));
        obj.transform.SetParent(parent, false);
        var iconObj = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        iconObj.transform.SetParent(obj.transform, false);
        ItemLabel label = obj.GetComponent<ItemLabel>();
        label.rect = obj.GetComponent<RectTransform>();
        label.rect.sizeDelta = new Vector2(80f, 20f);
        label.image = obj.GetComponent<Image>();
        label.icon = iconObj.GetComponent<Image>();
        obj.SetActive(false);
        return label;
    }
}
