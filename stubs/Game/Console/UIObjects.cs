// Stand-in for game UI classes (Assembly-CSharp) the misc patches reach: only the members used.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class InvButton : MonoBehaviour
{
    public Item item;
    private Image image;

    private void Awake()
    {
        image = GetComponent<Image>();
    }

    public Item GetItem()
    {
        return item;
    }

    public void UpdateGraphic()
    {
        if (image != null)
            image.color = Color.white;
    }
}

public static partial class UIUtil
{
    public static List<RaycastResult> GetEventSystemRaycastResults(Vector2? pos = null)
    {
        var results = new List<RaycastResult>();
        if (EventSystem.current == null)
            return results;
        var data = new PointerEventData(EventSystem.current) { position = pos ?? (Vector2)Input.mousePosition };
        EventSystem.current.RaycastAll(data, results);
        return results;
    }

    /// <summary>The name and description of the first item button under the pointer.</summary>
    public static (string name, string desc) GetUITooltip(List<RaycastResult> UICasts)
    {
        foreach (var hit in UICasts)
        {
            var button = hit.gameObject != null ? hit.gameObject.GetComponent<InvButton>() : null;
            if (button != null && button.GetItem() != null)
                return (button.GetItem().id, button.GetItem().Stats?.category ?? "");
        }
        return ("", "");
    }
}

public partial class GlobalDark : MonoBehaviour
{
    public static float uiScale => Screen.height / 1080f;

    public RectTransform tooltipRect;
    public Canvas canvas;
    public (string name, string desc) tooltipText;
    public bool showTooltip;
    public float distortionAmount;
    public TextMeshProUGUI tooltipNameObj;
    public TextMeshProUGUI tooltipDescObj;
    public RectTransform hoverNameBackground;
    public RectTransform hoverDescriptionBackground;

    public string DistortStr(string text)
    {
        return text;
    }

    /// <summary>Each frame: a UI tooltip under the pointer shows too, besides a tip set this frame; then the tip is spent.</summary>
    private void LateUpdate()
    {
        if (!string.IsNullOrEmpty(UIUtil.GetUITooltip(UIUtil.GetEventSystemRaycastResults()).name))
            showTooltip = true;
        HandleTooltip();
        showTooltip = false;
    }

    /// <summary>The box sits at the pointer with the UI tooltip under it, or else the tip last set; shown, it eases to the UI's scale.</summary>
    public void HandleTooltip()
    {
        var uiTooltip = UIUtil.GetUITooltip(UIUtil.GetEventSystemRaycastResults());
        if (!string.IsNullOrEmpty(uiTooltip.name))
            tooltipText = uiTooltip;
        tooltipRect.position = Input.mousePosition;
        tooltipRect.gameObject.SetActive(showTooltip);
        if (showTooltip)
            tooltipRect.localScale = Vector3.Lerp(tooltipRect.localScale, Vector3.one * uiScale, Time.unscaledDeltaTime * 24f);
        tooltipNameObj.text = tooltipText.name;
        tooltipDescObj.text = tooltipText.desc;
    }

    /// <summary>Stand-in only: the tooltip box, a name line over a description, each on its background.</summary>
    private void BuildTooltip()
    {
        canvas = GetComponentInParent<Canvas>();
        tooltipRect = TooltipPart("Tooltip", transform, new Vector2(300f, 120f), typeof(Image));
        hoverNameBackground = TooltipPart("NameBackground", tooltipRect, new Vector2(300f, 30f), typeof(Image));
        tooltipNameObj = TooltipPart("Name", hoverNameBackground, new Vector2(300f, 30f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        hoverDescriptionBackground = TooltipPart("DescriptionBackground", tooltipRect, new Vector2(300f, 90f), typeof(Image));
        hoverDescriptionBackground.anchoredPosition = new Vector2(0f, -60f);
        tooltipDescObj = TooltipPart("Description", hoverDescriptionBackground, new Vector2(300f, 90f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        tooltipRect.gameObject.SetActive(false);
    }

    private static RectTransform TooltipPart(string name, Transform parent, Vector2 size, System.Type graphic)
    {
        var part = new GameObject(name, typeof(RectTransform), graphic).GetComponent<RectTransform>();
        part.SetParent(parent, false);
        part.sizeDelta = size;
        return part;
    }
}

public partial class WoundView : MonoBehaviour
{
    public static WoundView view;
    public TextMeshProUGUI speciesText;
    public Sprite[] headCharSprites;
    public Image[] limbImages = new Image[0];

    public void Update()
    {
    }
}

public partial class CustomItemBehaviour : MonoBehaviour
{
    public int state;

    public void Update()
    {
    }
}

public partial class KeypadMinigame
{
    public string current = "";
    public string match = "";
    public bool megalovania;

    private void CheckForMegalovania()
    {
        if (current.Contains("2296"))
            megalovania = true;
    }
}
