// Stand-in for the game's PlayerCamera (Assembly-CSharp): the inventory, container, wearable and item-customizer members the plug-in uses.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class PlayerCamera : MonoBehaviour
{
    public GameObject containerMenu;
    public GameObject contPopulate;
    public TextMeshProUGUI containerText;
    public List<GameObject> containerUnloadButtons = new List<GameObject>();

    public bool radialOpen;
    public Image radialCircle;
    public Transform radialMenu;

    public List<GameObject> unwearButtons = new List<GameObject>();
    public GameObject woundView;
    public GameObject liquidDrainObject;

    public Button favouriteButton;
    public GameObject itemCustomizer;
    public List<Button> colorSwatches = new List<Button>();
    public TMP_InputField customItemLabel;
    private Item customizedItem;
    /// <summary>Stand-in only: where UpdateWearables puts the unwear buttons (InventoryScene sets it).</summary>
    internal Transform unwearPanel;

    public static Color ConditionToColor(float condition)
        => Color.Lerp(Color.red, Color.green, Mathf.Clamp01(condition));

    public void PlayBackpackSound()
    {
    }

    public void OpenContainer(Container container)
    {
        currentContainer = container;
        containerMenu.SetActive(true);
        RepopulateContainer();
    }

    public void ClearContainer()
    {
        foreach (GameObject button in containerUnloadButtons)
            if (button != null) Destroy(button);
        containerUnloadButtons.Clear();
    }

    /// <summary>One ContainerItem button per item held by the open container, two to a 64 px row.</summary>
    public void RepopulateContainer()
    {
        ClearContainer();
        if (currentContainer == null) return;
        GameObject prefab = Resources.Load<GameObject>("ContainerItem");
        int index = 0;
        foreach (Transform child in currentContainer.transform)
        {
            Item item = child.GetComponent<Item>();
            if (item == null) continue;
            InvButton button = Instantiate(prefab, contPopulate.transform).GetComponent<InvButton>();
            button.refItem = item;
            button.UpdateGraphic();
            button.GetComponent<RectTransform>().anchoredPosition = new Vector2(32f + index % 2 * 64f, -32f - index / 2 * 64f);
            containerUnloadButtons.Add(button.gameObject);
            index++;
        }
    }

    /// <summary>One active unwear button per worn item, in GetAllWearables order.</summary>
    public void UpdateWearables()
    {
        Item[] wearables = body != null ? body.GetAllWearables() : new Item[0];
        Transform parent = unwearPanel != null ? unwearPanel : transform;
        while (unwearButtons.Count < wearables.Length)
            unwearButtons.Add(InvButton.Create("UnwearButton", parent, null, true).gameObject);
        for (int i = 0; i < unwearButtons.Count; i++)
        {
            InvButton button = unwearButtons[i].GetComponent<InvButton>();
            button.refItem = i < wearables.Length ? wearables[i] : null;
            unwearButtons[i].SetActive(i < wearables.Length);
            button.UpdateGraphic();
        }
    }

    /// <summary>Dropping the dragged item on an item button: a container that can hold it takes it.</summary>
    public bool TryPerformInventoryAction(RaycastResult hit, List<RaycastResult> uiCasts)
    {
        InvButton button = hit.gameObject != null ? hit.gameObject.GetComponent<InvButton>() : null;
        if (button == null || dragItem == null || !button.Overlaps(uiCasts)) return false;
        Item target = button.GetItem();
        Container container = target != null ? target.GetComponent<Container>() : null;
        if (container == null || target == dragItem || !container.CanHoldItem(dragItem)) return false;
        Release(dragItem);
        container.LoadItem(dragItem);
        PlayBackpackSound();
        return true;
    }

    /// <summary>Releasing the dragged item over the world drops it at the body.</summary>
    public void TryPerformWorldActions()
    {
        if (dragItem == null || body == null) return;
        Release(dragItem);
        dragItem.transform.position = body.transform.position;
    }

    /// <summary>Takes an item out of its container, hand or worn slot.</summary>
    private void Release(Item item)
    {
        Container parent = item.ParentContainer();
        if (parent != null) parent.UnloadItem(item);
        else if (body.HoldingItem(item)) body.DropItem(item);
        else if (body.HasWearable(item)) body.DropWearable(item);
    }

    public void OpenItemCustomizer(Item item)
    {
        customizedItem = item;
        itemCustomizer.SetActive(true);
    }

    /// <summary>A vanilla swatch button's click: the customized item takes that colour.</summary>
    internal void SetCustomizedSwatch(int swatch)
    {
        if (customizedItem != null) customizedItem.colorSwatch = swatch;
    }

    public void CloseItemCustomizer()
    {
        customizedItem = null;
        itemCustomizer.SetActive(false);
    }

    public static (string tipName, string tipDesc) ItemHoverDescription(Item item)
    {
        if (item == null || item.Stats == null) return (string.Empty, string.Empty);
        string desc = item.Stats.wearable
            ? Locale.GetOther("itemwearable") + " \"" + item.Stats.wearSlotId + "\""
            : string.Empty;
        return (item.id, desc);
    }
}
