/*
 * Adds a click-driven picker to the preview icons of crafting ingredients, so the player can
 * choose which nearby item fills an ingredient slot. Attach puts an IngredientIcon and an ItemTip
 * on a preview image. A left click calls Open, which builds a full-screen overlay holding a
 * scrollable list: an "Automatic" row, then one row for each reachable item that the recipe would
 * actually use if pinned. Choosing a row goes through Pick, which sets or clears the pin in
 * CraftIngredientPins and refreshes the recipe list. The open overlay is kept in one static field,
 * and Open and Pick call Close before doing anything else. PickerWatch closes the overlay when the
 * crafting panel hides, the selected recipe changes, or Escape is pressed.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BepInEx.Configuration;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;


namespace QoL_Unknown
{
  /*
    Left click an ingredient to browse and pin other acceptable
    items. Right click clears the pin. Escape closes the picker.
  */
  internal static class CraftIngredientPicker
  {
    /// <summary>
    /// Click handler on an ingredient preview image, holding the recipe and the ingredient slot
    /// index it was attached for.
    /// </summary>
    private sealed class IngredientIcon : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
      public Recipe Recipe;
      public int Index;

      public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
      {
        PlayerCamera pc = PlayerCamera.main;
        // The click is ignored while an item is being dragged, when the module is disabled, or
        // when the selected recipe is out of range or is not this same Recipe instance, so icons
        // left over from another recipe do nothing.
        if (pc == null || pc.dragItem != null || !QoLModuleManager.IsEnabled(
          "qol_ui_preview")
          || Recipes.recipes == null || pc.selectedRecipe < 0
          || pc.selectedRecipe >= Recipes.recipes.Count
          || !ReferenceEquals(Recipes.recipes[pc.selectedRecipe], Recipe))
          return;

        if (eventData.button == UnityEngine.EventSystems.PointerEventData
          .InputButton.Left)
        {
          Open(Recipe, Index, (RectTransform)transform);
          return;
        }

        // A right click only acts when this ingredient has a pin, and passing a null item to Pick
        // clears it.
        if (eventData.button == UnityEngine.EventSystems.PointerEventData
          .InputButton.Right
          && CraftIngredientPins.IsPinned(Recipe.items[Index]))
          Pick(Recipe, Index, null);
      }
    }

    /// <summary>
    /// Tooltip that shows the item's hover description followed by extra usage lines.
    /// </summary>
    private sealed class ItemTip : MonoBehaviour
    {
      private Item item;
      private string extra;
      private UITooltip tooltip;
      private bool expanded;

      public void Init(Item target, string extraLines)
      {
        item = target;
        extra = extraLines;
        // An existing UITooltip on the object is reused instead of adding a second one.
        tooltip = gameObject.GetComponent<UITooltip>() ?? gameObject
          .AddComponent<UITooltip>();
        // skipLocale is set because the name and description are already finished text, not locale
        // keys.
        tooltip.skipLocale = true;
        expanded = IsExpanded();
        Rebuild();
      }

      /// <summary>
      /// Polls the expanded state every frame but rebuilds the text only when that state changes,
      /// so the description follows the always-expand setting or the held key.
      /// </summary>
      private void Update()
      {
        bool current = IsExpanded();
        if (current != expanded)
        {
          expanded = current;
          Rebuild();
        }
      }

      private static bool IsExpanded()
      {
        return PlayerCamera.alwaysExpandDescriptions
          || ModKeybinds.VanillaBindHeld("expanddesc");
      }

      private void Rebuild()
      {
        if (tooltip == null || item == null) return;
        (string name, string base_desc) =
          PlayerCamera.ItemHoverDescription(item);
        tooltip.tipName = name;
        tooltip.tipDesc = base_desc + extra;
      }
    }

    /// <summary>
    /// Lives on the overlay root, so destroying the overlay in Close also removes this watcher.
    /// </summary>
    private sealed class PickerWatch : MonoBehaviour
    {
      public int RecipeIndex;

      private void Update()
      {
        PlayerCamera pc = PlayerCamera.main;
        if (pc == null || pc.craftingPanel == null
          || !pc.craftingPanel.activeInHierarchy
          || pc.selectedRecipe != RecipeIndex
          || Input.GetKeyDown(KeyCode.Escape))
          Close();
      }
    }

    /// <summary>
    /// Row height, spacing and padding feed the panel height in Open: with 6 visible rows it is
    /// 6*42 + 5*2 + 6*2 = 274.
    /// </summary>
    private const float PanelWidth = 310f;
    private const float RowHeight = 42f;
    private const float RowSpacing = 2f;
    private const float Padding = 6f;
    private const int MaxVisibleRows = 6;
    private static readonly Color PanelColor
      = new Color(0.04f, 0.04f, 0.04f, 0.97f);
    private static readonly Color PlainRowColor
      = new Color(0.16f, 0.16f, 0.16f, 1f);
    private static readonly Color CurrentRowColor
      = new Color(0.55f, 0.82f, 1f);
    private static readonly Color SubTextColor
      = new Color(0.62f, 0.62f, 0.62f);

    /// <summary>
    /// Root of the open picker, or null when none is shown; Close destroys it and resets it.
    /// </summary>
    private static GameObject overlay;

    /// <summary>
    /// Returns early on bad input or when the object already has an IngredientIcon, so repeated
    /// calls on the same preview do not stack components.
    /// </summary>
    internal static void Attach(GameObject previewObj, Recipe recipe,
      int index, Item item)
    {
      if (previewObj == null || recipe?.items == null || index < 0
        || index >= recipe.items.Count || item == null
        || previewObj.GetComponent<IngredientIcon>() != null)
        return;

      Image preview = previewObj.GetComponent<Image>();
      if (preview == null) return;
      // The image must be a raycast target or it never receives the clicks IngredientIcon handles.
      preview.raycastTarget = true;
      if (CraftIngredientPins.IsPinned(recipe.items[index]))
        preview.color = CurrentRowColor;

      IngredientIcon icon = previewObj.AddComponent<IngredientIcon>();
      icon.Recipe = recipe;
      icon.Index = index;
      previewObj.AddComponent<ItemTip>().Init(item,
        Describe(recipe.items[index], item));
    }

    /// <summary>
    /// Does nothing when no picker is open.
    /// </summary>
    internal static void Close()
    {
      if (overlay != null)
      {
        UnityEngine.Object.Destroy(overlay);
        overlay = null;
      }
    }

    /// <summary>
    /// Close runs first, so clicking another icon replaces the current picker instead of stacking a
    /// second one.
    /// </summary>
    private static void Open(Recipe recipe, int index, RectTransform anchor)
    {
      Close();
      PlayerCamera pc = PlayerCamera.main;
      Canvas canvas = anchor != null ? anchor.GetComponentInParent<Canvas>()
        : null;
      // With no camera, body or canvas, or while a multiplayer craft runs, only a warning sound
      // plays and no panel is built.
      if (pc == null || pc.body == null || canvas == null
        || CraftRunner.IsMultiplayerCraftRunning)
      {
        pc?.PlayUISound(PlayerCamera.UISoundType.Warning, 1f);
        return;
      }

      RecipeItem ingredient = recipe.items[index];
      List<Item> candidates = Candidates(recipe, index, pc.body);
      if (candidates.Count == 0)
      {
        pc.PlayUISound(PlayerCamera.UISoundType.Warning, 1f);
        return;
      }

      // The item the recipe currently picks for this slot; its row is shown as current only when
      // the slot is pinned.
      List<Item> chosen = recipe.GetItemsForRecipeThorough();
      Item selected = chosen != null && index < chosen.Count
        ? chosen[index] : null;
      bool pinned = CraftIngredientPins.IsPinned(ingredient);
      // Child 8 of the crafting panel is borrowed only as a font template, and the first
      // recipe-list entry only for its sprite; either may be null, and CreateText and CreateRow
      // then fall back to defaults.
      TextMeshProUGUI titleTemplate = pc.craftingPanel != null
        && pc.craftingPanel.transform.childCount > 8
          ? pc.craftingPanel.transform.GetChild(8)
              .GetComponent<TextMeshProUGUI>()
          : null;
      Image rowTemplate = pc.recipeListContent != null
        && pc.recipeListContent.childCount > 0
          ? pc.recipeListContent.GetChild(0).GetComponent<Image>()
          : null;

      overlay = new GameObject("QoL_IngredientPicker",
        typeof(RectTransform));
      // The overlay is parented to the root canvas and made the last sibling so it draws above the
      // rest of the UI.
      overlay.transform.SetParent(canvas.rootCanvas.transform, false);
      overlay.transform.SetAsLastSibling();
      RectTransform overlayTransform = (RectTransform)overlay.transform;
      Stretch(overlayTransform);
      overlay.AddComponent<PickerWatch>().RecipeIndex = pc.selectedRecipe;

      // A transparent full-screen button behind the panel, so a click anywhere outside the panel
      // closes the picker.
      GameObject scrim = new GameObject("Scrim", typeof(RectTransform),
        typeof(Image), typeof(Button), typeof(UITooltip));
      scrim.transform.SetParent(overlay.transform, false);
      Stretch((RectTransform)scrim.transform);
      scrim.GetComponent<Image>().color = Color.clear;
      Button scrimButton = scrim.GetComponent<Button>();
      scrimButton.transition = Selectable.Transition.None;
      scrimButton.onClick.AddListener(Close);
      UITooltip scrimTip = scrim.GetComponent<UITooltip>();
      scrimTip.skipLocale = true;
      scrimTip.tipName = string.Empty;
      scrimTip.tipDesc = string.Empty;

      // The extra row is "Automatic". With 3 candidates there are 4 rows and the height is 4*42 +
      // 3*2 + 12 = 186. With 9 candidates there are 10 rows, 6 are visible, the height is capped
      // at 274, and a scrollbar is added.
      int rowCount = candidates.Count + 1;
      int visibleRows = Mathf.Min(rowCount, MaxVisibleRows);
      float height = visibleRows * RowHeight
        + (visibleRows - 1) * RowSpacing + Padding * 2f;
      GameObject panelObject = new GameObject("Panel", typeof(RectTransform),
        typeof(Image));
      panelObject.transform.SetParent(overlay.transform, false);
      RectTransform panel = (RectTransform)panelObject.transform;
      panel.anchorMin = new Vector2(0.5f, 0.5f);
      panel.anchorMax = new Vector2(0.5f, 0.5f);
      // A top-left pivot makes the panel hang down and to the right from the point where it is
      // placed.
      panel.pivot = new Vector2(0f, 1f);
      panel.sizeDelta = new Vector2(PanelWidth, height);
      panelObject.GetComponent<Image>().color = PanelColor;
      RectTransform rows = BuildScroll(panel, rowCount > MaxVisibleRows);

      // The Automatic row has no item, so it is drawn gray, and it is marked current when nothing
      // is pinned.
      CreateRow(rows, titleTemplate, rowTemplate, null,
        "Automatic", "Use vanilla selection.", null, !pinned,
        () => Pick(recipe, index, null), "Automatic",
        "Use vanilla selection.");
      foreach (Item item in candidates)
      {
        // The subtitle is the location, followed by the brief detail after "  -  " when the detail
        // is not empty.
        string location = Location(item, pc.body, out Item container);
        string detail = Detail(ingredient, item, true);
        string name = PlayerCamera.ItemHoverDescription(item).Item1;
        UnityEngine.UI.Button button = CreateRow(rows, titleTemplate,
          rowTemplate, item, name,
          string.IsNullOrEmpty(detail) ? location : location + "  -  "
            + detail,
          container, pinned && item == selected, () => Pick(recipe, index,
            item), null, null);
        button.gameObject.AddComponent<ItemTip>().Init(item,
          Describe(ingredient, item));
      }

      // The panel is moved onto the clicked icon, nudged 16 units right and 14 down, and then
      // pushed back inside the overlay.
      panel.position = anchor.position;
      panel.anchoredPosition += new Vector2(16f, -14f);
      KeepInside(panel, overlayTransform);
      pc.PlayUISound(PlayerCamera.UISoundType.Button, 1f);
    }

    /// <summary>
    /// The picker closes before the pin changes; a null item clears the pin, and the recipe list is
    /// refreshed so the change shows.
    /// </summary>
    private static void Pick(Recipe recipe, int index, Item item)
    {
      Close();
      PlayerCamera pc = PlayerCamera.main;
      if (pc == null) return;
      if (item == null)
        CraftIngredientPins.Clear(recipe, index);
      else
        CraftIngredientPins.Set(recipe, index, item);
      pc.PlayUISound(PlayerCamera.UISoundType.Button, 1f);
      pc.RefreshRecipeList();
    }

    /// <summary>
    /// Tests each reachable item of the right type by pinning it and asking
    /// GetItemsForRecipeThorough whether the recipe would really use it in this slot. Only items
    /// that pass are kept.
    /// </summary>
    private static List<Item> Candidates(Recipe recipe, int index, Body body)
    {
      RecipeItem ingredient = recipe.items[index];
      bool hadPin = CraftIngredientPins.TryGet(ingredient, out Item oldItem,
        out _);
      List<Item> nearby = ReachableItems.Gather(body);
      List<Item> valid = new List<Item>();
      try
      {
        for (int i = 0; i < nearby.Count; i++)
        {
          Item item = nearby[i];
          if (item == null || !UsesItemType(ingredient, item)) continue;

          CraftIngredientPins.Set(recipe, index, item);
          List<Item> chosen = recipe.GetItemsForRecipeThorough();
          if (chosen != null && index < chosen.Count
            && chosen[index] == item)
            valid.Add(item);
        }
      } finally
      {
        if (hadPin && oldItem != null)
          CraftIngredientPins.Set(recipe, index, oldItem);
        else
          CraftIngredientPins.Clear(recipe, index);
      }

      // For non-liquid, non-specific ingredients where the best tool quality is preferred, the
      // list is sorted by preferred tool rank, then matched quality amount, then condition, all
      // descending. Otherwise the order from ReachableItems.Gather is kept.
      if (!ingredient.isLiquid && !ingredient.specific
        && RecipeFixPatcher.ShouldPrioritizeBestToolQuality(ingredient))
        return valid.OrderByDescending(item =>
            RecipeFixPatcher.PreferredToolRank(ingredient, item.id))
          .ThenByDescending(item => RecipeFixPatcher
            .GetMatchedQualityAmount(ingredient, item))
          .ThenByDescending(item => item.condition).ToList();

      return valid;
    }

    /// <summary>
    /// An exception is treated as "does not match", so one item that throws does not stop the scan.
    /// </summary>
    private static bool UsesItemType(RecipeItem ingredient, Item item)
    {
      try { return ingredient.DoesUseItemType(item); }
      catch { return false; }
    }

    /// <summary>
    /// Builds Scroll, then a clipping Viewport, then Content with a vertical layout, and returns
    /// Content so rows can be added to it. A scrollbar is created only when asked for, and the
    /// viewport's right edge is pulled in by the scrollbar width plus 2 so rows don't slide under
    /// it.
    /// </summary>
    private static RectTransform BuildScroll(RectTransform panel,
      bool needsScrollbar)
    {
      GameObject scrollObject = new GameObject("Scroll", typeof(RectTransform),
        typeof(ScrollRect));
      scrollObject.transform.SetParent(panel, false);
      RectTransform scroll = (RectTransform)scrollObject.transform;
      scroll.anchorMin = Vector2.zero;
      scroll.anchorMax = Vector2.one;
      scroll.offsetMin = new Vector2(Padding, Padding);
      scroll.offsetMax = new Vector2(-Padding, -Padding);

      Scrollbar scrollbar = needsScrollbar
        ? SaveSlotListView.CreateScrollbar(scroll) : null;
      float rightInset = scrollbar != null
        ? ((RectTransform)scrollbar.transform).sizeDelta.x + 2f : 0f;
      GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform),
        typeof(Image), typeof(RectMask2D));
      viewportObject.transform.SetParent(scroll, false);
      RectTransform viewport = (RectTransform)viewportObject.transform;
      viewport.anchorMin = Vector2.zero;
      viewport.anchorMax = Vector2.one;
      viewport.offsetMin = Vector2.zero;
      viewport.offsetMax = new Vector2(-rightInset, 0f);
      // The transparent Image gives the viewport a graphic that receives pointer events, so
      // scrolling works over the gaps between rows.
      viewportObject.GetComponent<Image>().color = Color.clear;
      GameObject contentObject = new GameObject("Content", typeof(RectTransform),
        typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
      contentObject.transform.SetParent(viewport, false);
      RectTransform content = (RectTransform)contentObject.transform;
      // Content is anchored to the top and stretched across the width. Its height comes from the
      // ContentSizeFitter, so it grows downward as rows are added.
      content.anchorMin = new Vector2(0f, 1f);
      content.anchorMax = Vector2.one;
      content.pivot = new Vector2(0.5f, 1f);
      content.sizeDelta = Vector2.zero;

      VerticalLayoutGroup layout = contentObject
        .GetComponent<VerticalLayoutGroup>();
      layout.spacing = RowSpacing;
      layout.childControlHeight = true;
      layout.childControlWidth = true;
      layout.childForceExpandHeight = false;
      layout.childForceExpandWidth = true;
      contentObject.GetComponent<ContentSizeFitter>().verticalFit
        = ContentSizeFitter.FitMode.PreferredSize;

      ScrollRect rect = scrollObject.GetComponent<ScrollRect>();
      rect.viewport = viewport;
      rect.content = content;
      rect.horizontal = false;
      rect.vertical = true;
      rect.movementType = ScrollRect.MovementType.Clamped;
      rect.scrollSensitivity = 30f;
      if (scrollbar != null)
      {
        rect.verticalScrollbar = scrollbar;
        rect.verticalScrollbarVisibility
          = ScrollRect.ScrollbarVisibility.Permanent;
      }
      return content;
    }

    /// <summary>
    /// Builds one fixed-height row button. A row with no item is gray; otherwise a current row uses
    /// CurrentRowColor, a favourited item uses the bookmark color, and any other item is white.
    /// </summary>
    private static Button CreateRow(RectTransform content,
      TextMeshProUGUI textTemplate, Image rowTemplate, Item item, string title,
      string subtitle, Item containerItem, bool isCurrent,
      UnityEngine.Events.UnityAction onClick, string tipName, string tipDesc)
    {
      GameObject rowObject = new GameObject("Row", typeof(RectTransform),
        typeof(Image), typeof(Button), typeof(LayoutElement));
      rowObject.transform.SetParent(content, false);
      LayoutElement layout = rowObject.GetComponent<LayoutElement>();
      layout.minHeight = RowHeight;
      layout.preferredHeight = RowHeight;

      bool bookmarked = item == null || isCurrent || item.favourited;
      Color itemColor = item == null ? Color.gray
        : isCurrent ? CurrentRowColor
        : bookmarked ? CraftFavourites.BookmarkColor : Color.white;
      Image row = rowObject.GetComponent<Image>();
      if (rowTemplate != null && rowTemplate.sprite != null)
      {
        row.sprite = rowTemplate.sprite;
        row.type = rowTemplate.type;
        row.pixelsPerUnitMultiplier = rowTemplate.pixelsPerUnitMultiplier;
        row.color = itemColor;
      }
      else
      {
        // Without a template sprite, a bookmarked row is darkened toward black. CurrentRowColor
        // (0.55, 0.82, 1) becomes about (0.25, 0.37, 0.45), and alpha stays 1 because 0.45 + 0.55
        // = 1. Other rows get the plain gray.
        row.color = bookmarked
          ? itemColor * 0.45f + Color.black * 0.55f
          : PlainRowColor;
      }

      Button button = rowObject.GetComponent<Button>();
      button.targetGraphic = row;
      ColorBlock colors = button.colors;
      colors.highlightedColor = new Color(0.75f, 0.75f, 0.75f);
      colors.pressedColor = new Color(0.55f, 0.55f, 0.55f);
      colors.fadeDuration = 0.05f;
      button.colors = colors;
      button.onClick.AddListener(onClick);

      Sprite itemSprite = item != null
        && item.TryGetComponent(out SpriteRenderer renderer)
          ? renderer.sprite : null;
      if (itemSprite != null)
        CreateIcon(rowObject.transform, "Icon", itemSprite,
          new Vector2(0f, 0.5f), new Vector2(24f, 0f), 30f);

      // A container icon on the right widens the text's right inset from 8 to 34, so the text
      // stops before the icon.
      float rightInset = 8f;
      Sprite containerSprite = containerItem != null
        && containerItem.TryGetComponent(out SpriteRenderer containerRenderer)
          ? containerRenderer.sprite : null;
      if (containerSprite != null)
      {
        CreateIcon(rowObject.transform, "Container", containerSprite,
          new Vector2(1f, 0.5f), new Vector2(-18f, 0f), 22f);
        rightInset = 34f;
      }

      TMP_Text titleText = CreateText(rowObject.transform, "Name", textTemplate,
        14f, Color.white);
      titleText.text = title;
      // In a 42-unit row, the title spans from 17 to 39 units above the bottom and the info line
      // from 3 to 18, so the two lines don't overlap.
      titleText.rectTransform.offsetMin = new Vector2(46f, 17f);
      titleText.rectTransform.offsetMax = new Vector2(-rightInset, -3f);

      TMP_Text infoText = CreateText(rowObject.transform, "Info", textTemplate,
        10.5f, SubTextColor);
      infoText.text = subtitle;
      infoText.rectTransform.offsetMin = new Vector2(46f, 3f);
      infoText.rectTransform.offsetMax = new Vector2(-rightInset, -24f);

      // A plain tooltip is added only when a tip name is given; candidate rows get an ItemTip from
      // Open instead.
      if (tipName != null)
      {
        UITooltip tooltip = rowObject.AddComponent<UITooltip>();
        tooltip.skipLocale = true;
        tooltip.tipName = tipName;
        tooltip.tipDesc = tipDesc;
      }
      return button;
    }

    private static void CreateIcon(Transform parent, string name, Sprite sprite,
      Vector2 anchor, Vector2 position, float size)
    {
      GameObject iconObject = new GameObject(name, typeof(RectTransform),
        typeof(Image));
      iconObject.transform.SetParent(parent, false);
      RectTransform rect = (RectTransform)iconObject.transform;
      rect.anchorMin = anchor;
      rect.anchorMax = anchor;
      rect.pivot = new Vector2(0.5f, 0.5f);
      rect.anchoredPosition = position;
      rect.sizeDelta = new Vector2(size, size);
      Image icon = iconObject.GetComponent<Image>();
      icon.sprite = sprite;
      icon.preserveAspect = true;
      icon.raycastTarget = false;
    }

    private static TextMeshProUGUI CreateText(Transform parent, string name,
      TextMeshProUGUI template, float size, Color color)
    {
      GameObject textObject = new GameObject(name, typeof(RectTransform),
        typeof(TextMeshProUGUI));
      textObject.transform.SetParent(parent, false);
      Stretch((RectTransform)textObject.transform);
      TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
      if (template != null)
      {
        text.font = template.font;
        text.fontSharedMaterial = template.fontSharedMaterial;
        text.spriteAsset = template.spriteAsset;
      }
      text.fontSize = size;
      text.color = color;
      text.alignment = TextAlignmentOptions.Left;
      text.enableWordWrapping = false;
      text.overflowMode = TextOverflowModes.Ellipsis;
      text.raycastTarget = false;
      return text;
    }

    private static void Stretch(RectTransform rect)
    {
      rect.anchorMin = Vector2.zero;
      rect.anchorMax = Vector2.one;
      rect.offsetMin = Vector2.zero;
      rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// GetWorldCorners returns bottom-left, top-left, top-right and bottom-right. An overflowing
    /// right edge shifts the panel left, and the left-edge check runs after that shift, so the left
    /// edge wins when the panel is too wide. A bottom overflow shifts it up; the top edge is not
    /// checked. For example, a right edge at 1100 against bounds at 1000 gives a shift of -100.
    /// </summary>
    private static void KeepInside(RectTransform panel, RectTransform bounds)
    {
      Vector3[] panelCorners = new Vector3[4];
      Vector3[] boundsCorners = new Vector3[4];
      panel.GetWorldCorners(panelCorners);
      bounds.GetWorldCorners(boundsCorners);
      Vector3 shift = Vector3.zero;
      if (panelCorners[2].x > boundsCorners[2].x)
        shift.x = boundsCorners[2].x - panelCorners[2].x;
      if (panelCorners[0].x + shift.x < boundsCorners[0].x)
        shift.x = boundsCorners[0].x - panelCorners[0].x;
      if (panelCorners[0].y < boundsCorners[0].y)
        shift.y = boundsCorners[0].y - panelCorners[0].y;
      panel.position += shift;
    }

    /// <summary>
    /// Puts the full, non-brief detail on a new paragraph in a colored tag, or returns empty when
    /// there is no detail.
    /// </summary>
    private static string Describe(RecipeItem ingredient, Item item)
    {
      string usage = Detail(ingredient, item, false);
      return string.IsNullOrEmpty(usage) ? string.Empty
        : "\n\n<color=#ffd27f>" + usage;
    }

    /// <summary>
    /// Only the item's direct parent is checked. A Container there that is not a Body gives "In
    /// &lt;name&gt;" and returns that container's item. Otherwise the item is "Carried" when it is
    /// under the body's transform, and "Nearby" when it is not.
    /// </summary>
    private static string Location(Item item, Body body, out Item containerItem)
    {
      containerItem = null;
      Transform parent = item.transform.parent;
      Container parentContainer = parent != null
        ? parent.GetComponent<Container>() : null;
      if (parentContainer != null
        && parentContainer.GetComponent<Body>() == null)
      {
        containerItem = parentContainer.GetComponent<Item>();
        string name = containerItem != null && containerItem.Stats != null
          ? containerItem.Stats.fullName : null;
        return string.IsNullOrEmpty(name)
          ? "In a container" : "In " + name;
      }
      return body != null && item.transform.IsChildOf(body.transform)
        ? "Carried" : "Nearby";
    }

    /// <summary>
    /// The brief form drops the usage part. Any exception gives an empty string, so a broken item
    /// only loses its detail text.
    /// </summary>
    private static string Detail(RecipeItem ingredient, Item item, bool brief)
    {
      try
      {
        if (ingredient.isLiquid)
        {
          if (!item.TryGetComponent(out WaterContainerItem container))
            return string.Empty;
          if (ingredient.specific)
          {
            string result = Mathf.RoundToInt(container
              .AmountOf(ingredient.specificId)) + "mL of "
              + LiquidName(ingredient.specificId);
            return brief ? result : result + ", uses "
              + ingredient.minimumCondition.ToString("0.#") + "mL";
          }
          // For a generic liquid, the first registered stack whose scaled qualities meet the
          // criteria is described. A 200 mL stack with quality 40 against a need of 10 uses 200 *
          // 10 / 40 = 50 mL.
          foreach (LiquidStack stack in container.stack)
          {
            if (!Liquids.Registry.TryGetValue(stack.liquidId, out LiquidType liquidType))
              continue;
            CraftingQuality liquidQuality = Item.GetQualityThatMeetsCriteria(
              ingredient.quality, liquidType.GetScaledQualities(
              stack.amount));
            if (liquidQuality == null || liquidQuality.amount <= 0f) continue;
            float used = stack.amount
              * (ingredient.quality.amount / liquidQuality.amount);
            string usage = Mathf.RoundToInt(stack.amount) + "mL of "
              + LiquidName(stack.liquidId);
            return brief ? usage : usage + ", uses " + used.ToString("0.#")
              + "mL";
          }
          return string.Empty;
        }

        if (ingredient.specific)
          return ingredient.destroyItem ? "Used up" : "Uses "
            + (ingredient.minimumCondition * 100f).ToString("0.#")
            + "% condition";

        CraftingQuality quality = Item.GetQualityThatMeetsCriteria(
          ingredient.quality, item.Stats.qualities);
        if (quality == null || quality.amount <= 0f) return string.Empty;

        // Condition used is the needed amount over the item's amount: a need of 2 against an item
        // quality of 5 shows "uses 40% condition".
        string consumption = ingredient.destroyItem ? "used up"
          : "uses " + (ingredient.quality.amount / quality.amount * 100f)
            .ToString("0.#") + "% condition";
        string qualityText = quality.LocaleName + " "
          + quality.amount.ToString("0.#") + " (needs "
          + ingredient.quality.amount.ToString("0.#") + ")";
        return brief ? qualityText : qualityText + ", " + consumption;
      } catch
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Falls back to the raw liquid id when the liquid is not registered.
    /// </summary>
    private static string LiquidName(string liquidId)
    {
      if (!Liquids.Registry.TryGetValue(liquidId, out LiquidType liquid)
        || liquid == null) return liquidId;
      return liquid.localeFromItem
        ? Locale.GetItem(liquidId) : Locale.GetOther(liquid.localeName);
    }
  }
}
