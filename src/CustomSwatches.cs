/*
 * Lets the player tag inventory items with their own label colors, beyond the game's fixed
 * swatches, and keeps those colors across sessions and saves. The palette of id/color pairs lives
 * in a static list that is loaded from PlayerPrefs at startup and written back on add and remove.
 * Which items carry which color is stored as a CustomSwatchTag component on each item. Those tags
 * go into the game's JSON save by position in a fixed item order, and are reapplied after the game
 * finishes loading. Harmony patches tint the inventory star icon, add a scrolling row of custom
 * cells to the item customizer the first time it opens, and let an open color editor intercept the
 * customizer's close. SwatchRow builds that row once by widening the vanilla frame, moving the
 * vanilla cells into a scroll view, and rebuilding the custom cells from the palette each time the
 * customizer opens.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>Custom label colors: each custom palette color gets its own swatch after the
    /// vanilla ones. Custom colors are layered over the inventory star icon (see
    /// InvButton.UpdateGraphic) rather than stored in the game's own swatch field.</summary>
    internal static class CustomSwatches
    {
        /// <summary>
        /// One palette slot: a positive id that tags refer to, and the color shown for it. Id 0 is
        /// never stored, because GetTagId uses 0 to mean untagged.
        /// </summary>
        internal sealed class Entry { public int Id; public Color Color; }

        /// <summary>
        /// Shared by the lookups here and by SwatchRow.Refresh, which creates one cell per entry in
        /// list order.
        /// </summary>
        internal static readonly List<Entry> Palette = new List<Entry>();
        /// <summary>
        /// JSON property under which WriteToSave stores the tag array in the game save object.
        /// </summary>
        public const string SaveKey = "qolSwatches";

        /// <summary>
        /// PlayerPrefs keys: the palette string, the id counter, and the row's horizontal scroll
        /// offset. All are global, not tied to one world.
        /// </summary>
        private const string PaletteKey = "QoL_CustomSwatches";
        private const string NextIdKey = "QoL_CustomSwatchNextId";
        private const string ScrollKey = "QoL_SwatchScroll";
        private static ManualLogSource Logger;
        /// <summary>
        /// Built lazily on the first customizer open. It stays null if the layout could not be
        /// measured, so the next open tries again.
        /// </summary>
        private static SwatchRow row;
        private static JArray pendingLoad;   // held JSON between reading the save and loading the game
        /// <summary>
        /// Typed accessors for private game fields: the item being customized and the inventory
        /// button's icon image.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerCamera, Item> CustomizedItemRef =
            AccessTools.FieldRefAccess<PlayerCamera, Item>("customizedItem");
        private static readonly AccessTools.FieldRef<InvButton, Image> InvButtonImageRef =
            AccessTools.FieldRefAccess<InvButton, Image>("image");

        /// <summary>
        /// The palette is loaded before patching, so the first UpdateGraphic or customizer patch
        /// already sees the stored colors.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            LoadPalette();
            new Harmony("org.bepinex.plugins.qol.customswatches").PatchAll(typeof(CustomSwatches));
        }

        /// <summary>Color for a custom palette id. Ids not in the palette (removed) don't tint.</summary>
        internal static bool TryGetColor(int id, out Color color)
        {
            // Linear scan; the first matching id wins. On a miss the color is white, which leaves
            // the icon unchanged when multiplied.
            for (int i = 0; i < Palette.Count; i++)
                if (Palette[i].Id == id) { color = Palette[i].Color; return true; }
            color = Color.white;
            return false;
        }

        /// <summary>
        /// Returns false for a null item, an item without a tag, or a tag whose id is no longer in
        /// the palette.
        /// </summary>
        internal static bool TryGetItemColor(Item item, out Color color)
        {
            color = Color.white;
            return item != null && item.TryGetComponent(out CustomSwatchTag tag) && TryGetColor(tag.Id, out color);
        }

        /// <summary>Adds a color under a fresh id; the palette persists across worlds through PlayerPrefs.</summary>
        internal static int AddColor(Color color)
        {
            // The counter is read from PlayerPrefs and clamped to at least 1, so ids stay positive
            // and pass the id > 0 check in LoadPalette. Removed ids are not reused because the
            // counter only moves forward.
            int id = Mathf.Max(1, PlayerPrefs.GetInt(NextIdKey, 1));
            PlayerPrefs.SetInt(NextIdKey, id + 1);
            Palette.Add(new Entry { Id = id, Color = color });
            SavePalette();
            return id;
        }

        /// <summary>
        /// Updates every entry with this id in memory only. Persisting the change needs a separate
        /// SavePalette call.
        /// </summary>
        internal static void SetColor(int id, Color color)
        {
            for (int i = 0; i < Palette.Count; i++)
                if (Palette[i].Id == id) Palette[i].Color = color;
        }

        /// <summary>
        /// Items still tagged with the removed id keep their tag, but TryGetColor now misses, so
        /// they show no tint.
        /// </summary>
        internal static void RemoveColor(int id)
        {
            Palette.RemoveAll(e => e.Id == id);
            SavePalette();
        }

        /// <summary>
        /// Parses "id:RRGGBB" pairs joined by ';'. For example, "3:FF0000;5:00FF00" gives ids 3 and
        /// 5 in red and green. An empty stored string splits into one empty part, which is skipped,
        /// so the palette stays empty. Any part with a bad id, a non-positive id or bad hex is
        /// dropped on its own.
        /// </summary>
        private static void LoadPalette()
        {
            Palette.Clear();
            foreach (string part in PlayerPrefs.GetString(PaletteKey, string.Empty).Split(';'))
            {
                string[] kv = part.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[0], out int id) || id <= 0
                    || !ColorUtility.TryParseHtmlString("#" + kv[1], out Color color)) continue;
                Palette.Add(new Entry { Id = id, Color = color });
            }
        }

        /// <summary>
        /// Writes the exact format LoadPalette reads back. Ids use the invariant culture, and
        /// colors use RGB hex with no alpha, so alpha is lost on reload.
        /// </summary>
        internal static void SavePalette()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Entry e in Palette)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(e.Id.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(ColorUtility.ToHtmlStringRGB(e.Color));
            }
            PlayerPrefs.SetString(PaletteKey, sb.ToString());
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Stored as a positive offset from the left edge: the negated content x position in the
        /// row's scroll view.
        /// </summary>
        internal static float SavedScroll { get => PlayerPrefs.GetFloat(ScrollKey, 0f); set => PlayerPrefs.SetFloat(ScrollKey, value); }

        /// <summary>
        /// Reuses an existing tag so an item never gets a second one. Assigning id 0 leaves a tag
        /// that GetTagId reports as untagged.
        /// </summary>
        internal static void Assign(Item item, int id)
        {
            if (item == null) return;
            if (!item.TryGetComponent(out CustomSwatchTag tag)) tag = item.gameObject.AddComponent<CustomSwatchTag>();
            tag.Id = id;
        }

        /// <summary>
        /// Object.Destroy takes effect at the end of the frame, so code running later in the same
        /// frame can still find the tag.
        /// </summary>
        internal static void Clear(Item item)
        {
            if (item != null && item.TryGetComponent(out CustomSwatchTag tag)) UnityEngine.Object.Destroy(tag);
        }

        /// <summary>
        /// Returns 0 for a null or untagged item. This is the "no custom color" value used by the
        /// save code.
        /// </summary>
        internal static int GetTagId(Item item) =>
            item != null && item.TryGetComponent(out CustomSwatchTag tag) ? tag.Id : 0;

        /// <summary>Save order: inventory slots with their container contents, then worn
        /// wearables with theirs. Each stored tag keeps its position in this order.</summary>
        private static List<Item> SavedOrder(Body body)
        {
            // Example: slot 0 holds a container with two children and slot 2 holds a plain item.
            // The order is then [slot0 item, child A, child B, slot2 item, worn items...]. The
            // positions in this list are the "i" values written to the save.
            List<Item> order = new List<Item>();
            if (body == null) return order;
            for (int slot = 0; slot < body.slots.Length; slot++)
            {
                // Empty slots add nothing, so indices depend only on occupied slots.
                if (!body.HoldingItem(slot)) continue;
                Item item = body.GetItem(slot);
                order.Add(item);
                AddContents(item, order);
            }
            foreach (Item worn in body.GetAllWearables())
            {
                order.Add(worn);
                AddContents(worn, order);
            }
            return order;
        }

        private static void AddContents(Item item, List<Item> order)
        {
            // Only items with a Container component contribute children, and only direct children
            // with an Item component are listed.
            if (item == null || !item.GetComponent<Container>()) return;
            foreach (Transform child in item.transform)
                if (child.TryGetComponent(out Item content)) order.Add(content);
        }

        /// <summary>True when any saved item has a custom swatch.</summary>
        internal static bool HasInventoryTags()
        {
            // Walks the same order used for saving, and stops at the first tagged item.
            foreach (Item item in SavedOrder(PlayerCamera.main?.body))
                if (GetTagId(item) != 0) return true;
            return false;
        }

        /// <summary>
        /// Each tagged item becomes {"i": position in the order, "id": the item's id string, "s":
        /// palette id}. The key is set only when at least one tag exists, so untagged saves are
        /// left without it.
        /// </summary>
        internal static void WriteToSave(JObject save)
        {
            List<Item> order = SavedOrder(PlayerCamera.main?.body);
            var tags = new JArray();
            for (int i = 0; i < order.Count; i++)
            {
                int id = GetTagId(order[i]);
                if (id != 0) tags.Add(new JObject { ["i"] = i, ["id"] = order[i].id, ["s"] = id });
            }
            if (tags.Count > 0) save[SaveKey] = tags;
        }

        /// <summary>
        /// Only stores the array until the load finishes, because the items it refers to don't
        /// exist yet. A save without the key, or with a non-array value there, stores null.
        /// </summary>
        internal static void ReadFromSave(JObject save) => pendingLoad = save[SaveKey] as JArray;

        /// <summary>Applies the tags read from the save to the items at their stored positions,
        /// skipping entries whose item id no longer matches.</summary>
        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
        [HarmonyPostfix]
        private static void TryLoadGame_Postfix()
        {
            // The pending array is cleared before it is used, so a later load without tags cannot
            // reapply stale data.
            JArray tags = pendingLoad;
            pendingLoad = null;
            if (tags == null) return;
            List<Item> order = SavedOrder(PlayerCamera.main?.body);
            foreach (JToken e in tags)
            {
                // A missing "i" becomes -1 and is rejected by the range check below.
                int i = e["i"]?.Value<int>() ?? -1;
                // The item id check guards against the order having shifted. If slot contents
                // differ from when the game was saved, the entry is skipped instead of tagging the
                // wrong item.
                if (i < 0 || i >= order.Count || order[i] == null || order[i].id != e["id"]?.Value<string>())
                    continue;
                // A missing "s" assigns 0, which later reads as untagged.
                Assign(order[i], e["s"]?.Value<int>() ?? 0);
            }
        }

        /// <summary>Layers the custom color over the star icon by multiplying the icon's color.</summary>
        [HarmonyPatch(typeof(InvButton), nameof(InvButton.UpdateGraphic))]
        [HarmonyPostfix]
        private static void InvButton_UpdateGraphic_Postfix(InvButton __instance)
        {
            // Runs after the game has set the icon's own color. Untagged items and ids no longer
            // in the palette leave it as is.
            if (!TryGetItemColor(__instance.GetItem(), out Color color)) return;
            Image image = InvButtonImageRef(__instance);
            Color c = image.color;
            // Multiplies per channel, for example (1, 0.8, 0.2) × (0.5, 1, 1) = (0.5, 0.8, 0.2).
            // Alpha is untouched. The result depends on the color the game set first.
            c.r *= color.r; c.g *= color.g; c.b *= color.b;
            image.color = c;
        }

        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.OpenItemCustomizer))]
        [HarmonyPostfix]
        private static void OpenItemCustomizer_Postfix(PlayerCamera __instance)
        {
            // A failure here is logged as a warning rather than thrown, so the vanilla customizer
            // still opens.
            try
            {
                // Build runs once; later opens only rebuild the custom cells from the current
                // palette.
                if (row == null) row = SwatchRow.Build(__instance, Logger);
                row?.Refresh(false);
            }
            catch (System.Exception e) { Logger?.LogWarning($"Custom swatch row setup failed: {e}"); }
        }

        /// <summary>While the color editor is open, closing the customizer commits the editor
        /// instead and keeps the customizer open.</summary>
        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.CloseItemCustomizer))]
        [HarmonyPrefix]
        private static bool CloseItemCustomizer_Prefix()
        {
            // Returning false makes Harmony skip the original close method.
            if (!ColorEditor.IsOpen) return true;
            ColorEditor.Commit();
            return false;
        }

        /// <summary>Picking a vanilla swatch drops the customized item's custom tag.</summary>
        internal static void OnVanillaSwatchClicked() =>
            Clear(CustomizedItemRef(PlayerCamera.main));

        /// <summary>
        /// The vanilla swatch is reset before the tag is added, so only the custom tint applies to
        /// the item.
        /// </summary>
        internal static void OnCustomSwatchClicked(int id)
        {
            PlayerCamera cam = PlayerCamera.main;
            Item item = cam != null ? CustomizedItemRef(cam) : null;
            // Nothing happens, not even the click sound, when no item is being customized.
            if (item == null) return;
            item.colorSwatch = 0;   // clears the item's vanilla swatch
            Assign(item, id);
            cam.PlayUISound(PlayerCamera.UISoundType.OptionClick, 1f);
        }

        /// <summary>
        /// No-op before the row exists or when Build gave up.
        /// </summary>
        internal static void RefreshRow(bool scrollToEnd)
        {
            if (row != null) row.Refresh(scrollToEnd);
        }

        internal static void SetButtonColor(int id, Color color)
        {
            if (row != null) row.SetButtonColor(id, color);
        }

        /// <summary>
        /// Click sound for UI outside the customizer cells, guarded for scenes without a main
        /// camera.
        /// </summary>
        internal static void Click()
        {
            if (PlayerCamera.main != null) PlayerCamera.main.PlayUISound(PlayerCamera.UISoundType.OptionClick, 1f);
        }
    }

    /// <summary>Marks an item whose inventory star icon should show a custom palette color,
    /// applied over the tinted star by InvButton's UpdateGraphic patch.</summary>
    internal sealed class CustomSwatchTag : MonoBehaviour
    {
        /// <summary>
        /// Palette id read by GetTagId; 0 counts as untagged.
        /// </summary>
        public int Id;
    }

    /// <summary>Attaches to the scroll cage: owns the plus button, the custom cells (rebuilt on
    /// every open) and the saved scroll position.</summary>
    internal sealed class SwatchRow : MonoBehaviour
    {
        /// <summary>
        /// References to the scroll view parts built in Build, which Refresh uses to size and
        /// position the content.
        /// </summary>
        private ScrollRect scrollRect;
        private RectTransform content;
        private RectTransform viewport;
        /// <summary>
        /// The first vanilla cell, cloned for every custom cell and for the plus button.
        /// </summary>
        private GameObject template;
        private Vector2 cellSize;
        private GameObject plusButton;
        private readonly List<GameObject> customButtons = new List<GameObject>();
        /// <summary>
        /// Set while Refresh writes the content position, so the scroll listener does not record
        /// that write as a user scroll.
        /// </summary>
        private bool restoring;

        /// <summary>One row: templates from the vanilla swatch row, a plus button after the
        /// vanilla cells, color cells from the palette, and a scroll cage around them.</summary>
        internal static SwatchRow Build(PlayerCamera camera, ManualLogSource logger)
        {
            // At least two vanilla cells are needed, because the cell spacing is measured from the
            // first two.
            if (camera.colorSwatches == null || camera.colorSwatches.Count < 2
                || camera.itemCustomizer == null || camera.customItemLabel == null
                || camera.favouriteButton == null) return null;
            // Read fresh geometry before measuring the cells.
            Canvas.ForceUpdateCanvases();

            RectTransform firstCell = (RectTransform)camera.colorSwatches[0].transform;
            // World-space distance between neighboring cells. Example: cells at x 100 and 130 give
            // 30.
            float stepWorld = camera.colorSwatches[1].transform.position.x - firstCell.position.x;
            if (stepWorld <= 0f) return null;   // layout unavailable, leave the vanilla customizer as is

            // Widen the frame by one cell and stretch the custom label to match.
            RectTransform labelRect = (RectTransform)camera.customItemLabel.transform;
            RectTransform starRect = (RectTransform)camera.favouriteButton.transform;
            WidenFrame(camera.itemCustomizer.transform as RectTransform, labelRect, starRect, stepWorld);
            // offsetMax is in the parent's local units, so the world step is divided by the
            // parent's world x scale.
            labelRect.offsetMax += new Vector2(stepWorld / LossyX(labelRect.parent), 0f);

            // Shift everything from the favorites star rightward by one cell.
            Vector3[] rightCorners = new Vector3[4];
            starRect.GetWorldCorners(rightCorners);
            // The small tolerance keeps the star itself in the moved set despite float rounding in
            // its corners.
            float starLeft = rightCorners[0].x - 0.001f;
            foreach (Transform child in starRect.parent)
                if (child is RectTransform childRect)
                {
                    childRect.GetWorldCorners(rightCorners);
                    // Every sibling whose left edge is at or right of the star moves right by one
                    // cell.
                    if (rightCorners[0].x >= starLeft) childRect.position = childRect.position + new Vector3(stepWorld, 0f, 0f);
                }

            RectTransform parent = (RectTransform)firstCell.parent;
            float parentScale = LossyX(parent);
            // Cell step in the parent's local units. Example: world step 30 with parent scale 0.5
            // gives 60.
            float step = stepWorld / parentScale;
            // Includes the cell's own local scale, because the cells are reset to unit scale when
            // moved into the content.
            Vector2 cellSize = Vector2.Scale(firstCell.rect.size, firstCell.transform.localScale);

            // Scroll cage around the original cells; size and position come from the cells' own
            // measured bounds in the parent's space, so it matches whatever layout produced them.
            Rect bounds = LocalBounds(parent, camera.colorSwatches);
            GameObject scrollObject = new GameObject("QoL_SwatchScroll", typeof(RectTransform), typeof(ScrollRect), typeof(LayoutElement));
            scrollObject.transform.SetParent(parent, false);
            // Keeps any layout group on the parent from repositioning the scroll view.
            scrollObject.GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform scrollRect = (RectTransform)scrollObject.transform;
            scrollRect.anchorMin = scrollRect.anchorMax = new Vector2(0.5f, 0.5f);
            scrollRect.pivot = Vector2.zero;
            // One step wider than the vanilla cells, which makes room for one more cell in view.
            scrollRect.sizeDelta = new Vector2(bounds.width + step, bounds.height);
            // With center anchors, anchoredPosition is measured from the parent rect's center.
            // With a bottom-left pivot, this puts the view's lower-left corner at the cells'
            // lower-left bound.
            scrollRect.anchoredPosition = bounds.min - parent.rect.center;

            GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewportObject.transform.SetParent(scrollRect, false);
            RectTransform viewport = (RectTransform)viewportObject.transform;
            Stretch(viewport);
            viewportObject.GetComponent<Image>().color = Color.clear;   // mask-only

            GameObject contentObject = new GameObject("Content", typeof(RectTransform),
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            contentObject.transform.SetParent(viewport, false);
            RectTransform content = (RectTransform)contentObject.transform;
            // Anchored to the left edge and stretched vertically. The content grows rightward, and
            // a negative x scrolls it left.
            content.anchorMin = Vector2.zero;
            content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 0.5f);
            content.sizeDelta = Vector2.zero;
            HorizontalLayoutGroup layout = contentObject.GetComponent<HorizontalLayoutGroup>();
            // Cells are cellSize wide, so the gap is the rest of the step. Example: step 60 and
            // cell width 50 give spacing 10.
            layout.spacing = step - cellSize.x;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            contentObject.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = true;
            scroll.vertical = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            // One wheel notch scrolls about one cell.
            scroll.scrollSensitivity = step;

            // Reparent the vanilla cells (same objects, so game access is unchanged) and listen
            // for picks so the custom tag is cleared.
            foreach (Button cellButton in camera.colorSwatches)
            {
                cellButton.transform.SetParent(content, false);
                cellButton.transform.localScale = Vector3.one;
                // Fixes each cell to its measured size now that the layout group controls it.
                SetCell(cellButton.gameObject, cellSize);
                cellButton.onClick.AddListener(CustomSwatches.OnVanillaSwatchClicked);
            }

            SwatchRow row = scrollObject.AddComponent<SwatchRow>();
            row.scrollRect = scroll;
            row.content = content;
            row.viewport = viewport;
            row.template = camera.colorSwatches[0].gameObject;
            row.cellSize = cellSize;
            row.plusButton = row.CreatePlus();
            // Stores the offset whenever the user scrolls, so the next open can restore it.
            scroll.onValueChanged.AddListener(_ =>
            {
                if (!row.restoring) CustomSwatches.SavedScroll = -content.anchoredPosition.x;
            });
            return row;
        }

        /// <summary>Rebuilds the custom cells from the palette and restores the scroll position.
        /// The plus button always stays the last cell.</summary>
        internal void Refresh(bool scrollToEnd)
        {
            // Custom cells are destroyed and recreated on each call, so palette changes appear on
            // the next open or RefreshRow call.
            foreach (GameObject cell in customButtons)
                if (cell != null) Destroy(cell);
            customButtons.Clear();
            foreach (CustomSwatches.Entry entry in CustomSwatches.Palette)
                customButtons.Add(CreateCustom(entry.Id, entry.Color));
            plusButton.transform.SetAsLastSibling();
            // Forces the content size to update now, so the width used for the scroll limit
            // includes the new cells.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);

            // Example: content 400 wide with viewport 250 gives a limit of 150. A saved offset of
            // 200 is clamped to 150, and scrollToEnd also picks 150.
            float maxX = Mathf.Max(0f, content.rect.width - viewport.rect.width);
            float target = scrollToEnd ? maxX : Mathf.Clamp(CustomSwatches.SavedScroll, 0f, maxX);
            restoring = true;
            scrollRect.StopMovement();
            content.anchoredPosition = new Vector2(-target, content.anchoredPosition.y);
            restoring = false;
            // Writes back the clamped value, so a shrunken palette does not keep an out-of-range
            // offset.
            CustomSwatches.SavedScroll = target;
        }

        /// <summary>Recolors the custom cells of the given palette id.</summary>
        internal void SetButtonColor(int id, Color color)
        {
            // Only custom cells are in this list, and each one has a CustomSwatchButton added by
            // CreateCustom.
            foreach (GameObject cell in customButtons)
                if (cell != null && cell.GetComponent<CustomSwatchButton>().Id == id)
                    cell.GetComponent<Image>().color = color;
        }

        private GameObject CreateCell(string name)
        {
            GameObject cell = Instantiate(template, content, false);
            cell.name = name;
            cell.transform.localScale = Vector3.one;
            // A fresh event replaces the cloned one, so the copy runs none of the vanilla cell's
            // click handlers.
            cell.GetComponent<Button>().onClick = new Button.ButtonClickedEvent();
            SetCell(cell, cellSize);
            return cell;
        }

        private GameObject CreateCustom(int id, Color color)
        {
            GameObject cell = CreateCell("QoL_CustomSwatch");
            cell.GetComponent<Image>().color = color;
            // The id is captured per cell, so each cell assigns its own palette id.
            cell.GetComponent<Button>().onClick.AddListener(() => CustomSwatches.OnCustomSwatchClicked(id));
            cell.AddComponent<CustomSwatchButton>().Id = id;
            AddTip(cell, "Custom color", "Right-click to edit.");
            return cell;
        }

        private GameObject CreatePlus()
        {
            GameObject cell = CreateCell("QoL_AddSwatch");
            cell.GetComponent<Image>().color = Color.white;
            // Insets and bars scale with the cell size.
            float inset = Mathf.Max(2f, Mathf.Round(cellSize.x * 0.08f));
            Image inner = AddRect(cell.transform, "Inner", Color.black, Vector2.zero, Vector2.one);
            inner.rectTransform.offsetMin = new Vector2(inset, inset);
            inner.rectTransform.offsetMax = new Vector2(-inset, -inset);
            // Each plus bar spans from 0.225 to 0.775 of the cell, about 55% of it.
            float half = 0.275f;
            float bar = Mathf.Max(2f, Mathf.Round(cellSize.x * 0.1f));
            Image barH = AddRect(cell.transform, "PlusH", Color.white, new Vector2(0.5f - half, 0.5f), new Vector2(0.5f + half, 0.5f));
            barH.rectTransform.sizeDelta = new Vector2(0f, bar);
            Image barV = AddRect(cell.transform, "PlusV", Color.white, new Vector2(0.5f, 0.5f - half), new Vector2(0.5f, 0.5f + half));
            barV.rectTransform.sizeDelta = new Vector2(bar, 0f);
            cell.GetComponent<Button>().onClick.AddListener(() =>
                ColorEditor.Open(0, Color.white, (RectTransform)cell.transform));
            AddTip(cell, "Add color", "Pick a new label color.");
            return cell;
        }

        private static Image AddRect(Transform parent, string name, Color color, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)obj.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image image = obj.GetComponent<Image>();
            image.color = color;
            // Overlay rects take no raycasts, so clicks reach the button's own image.
            image.raycastTarget = false;
            return image;
        }

        private static void AddTip(GameObject obj, string name, string desc)
        {
            // A clone of the template may already have a tooltip, which is reused and overwritten.
            if (!obj.TryGetComponent(out UITooltip tip)) tip = obj.AddComponent<UITooltip>();
            tip.skipLocale = true;
            tip.tipName = name;
            tip.tipDesc = desc;
        }

        private static void SetCell(GameObject cell, Vector2 size)
        {
            if (!cell.TryGetComponent(out LayoutElement layout)) layout = cell.AddComponent<LayoutElement>();
            // Cells joining the content must take part in its layout. Min and preferred sizes are
            // both fixed so the group neither shrinks nor grows them.
            layout.ignoreLayout = false;
            layout.minWidth = layout.preferredWidth = size.x;
            layout.minHeight = layout.preferredHeight = size.y;
        }

        /// <summary>Widens the smallest graphic enclosing both the label and the favorites star by
        /// one cell's world width, then puts each of its children back at its old left edge,
        /// undoing the extra width on children that stretched with it.</summary>
        private static void WidenFrame(RectTransform root, RectTransform field, RectTransform star, float stepWorld)
        {
            // The container is the smallest-area Graphic under root whose world rect contains both
            // the label's center and the star's center. The label, the star and their own children
            // are excluded.
            if (root == null) return;
            Vector3 fieldCenter = field.TransformPoint(field.rect.center);
            Vector3 starCenter = star.TransformPoint(star.rect.center);
            RectTransform container = null;
            float bestArea = float.MaxValue;
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
            {
                RectTransform graphicRect = graphic.rectTransform;
                if (graphicRect == field || graphicRect == star || graphicRect.IsChildOf(field) || graphicRect.IsChildOf(star)) continue;
                Vector3[] corners = new Vector3[4];
                graphicRect.GetWorldCorners(corners);
                Rect worldRect = new Rect(corners[0], corners[2] - corners[0]);
                if (!worldRect.Contains(fieldCenter) || !worldRect.Contains(starCenter)) continue;
                float area = worldRect.width * worldRect.height;
                if (area >= bestArea) continue;
                bestArea = area;
                container = graphicRect;
            }
            // If no graphic encloses both centers, the frame is left as is.
            if (container == null) return;

            // Records each child's world corners before widening, so they can be restored
            // afterwards.
            List<(RectTransform rect, Vector3 left, Vector3 right)> shifted = new List<(RectTransform, Vector3, Vector3)>();
            foreach (Transform child in container)
            {
                if (!(child is RectTransform childRect)) continue;
                Vector3[] corners = new Vector3[4];
                childRect.GetWorldCorners(corners);
                shifted.Add((childRect, corners[0], corners[2]));
            }

            container.offsetMax += new Vector2(stepWorld / LossyX(container.parent), 0f);
            foreach (var info in shifted)
            {
                Vector3[] corners = new Vector3[4];
                info.rect.GetWorldCorners(corners);
                // A child whose world width changed stretched with the container. Its right offset
                // is pulled back by the same step, and its corners are read again.
                if (Mathf.Abs((corners[2].x - corners[0].x) - (info.right.x - info.left.x)) > 0.001f)
                {
                    info.rect.offsetMax -= new Vector2(stepWorld / LossyX(info.rect.parent), 0f);
                    info.rect.GetWorldCorners(corners);
                }
                // Moves every child so its lower-left corner returns to where it was before
                // widening.
                info.rect.position += info.left - corners[0];
            }
        }

        /// <summary>
        /// Converts all four world corners of each button into space's local coordinates and takes
        /// the minimum and maximum. Build guarantees a non-empty list.
        /// </summary>
        private static Rect LocalBounds(RectTransform space, List<Button> buttons)
        {
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector3[] corners = new Vector3[4];
            foreach (Button button in buttons)
            {
                ((RectTransform)button.transform).GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector2 local = space.InverseTransformPoint(corner);
                    min = Vector2.Min(min, local);
                    max = Vector2.Max(max, local);
                }
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static float LossyX(Transform transform)
        {
            // A missing transform or near-zero scale gives 1, so callers dividing by it never
            // divide by zero.
            float x = transform != null ? transform.lossyScale.x : 1f;
            return Mathf.Approximately(x, 0f) ? 1f : x;
        }

        /// <summary>
        /// Fills the parent exactly: full anchors with no offsets.
        /// </summary>
        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
