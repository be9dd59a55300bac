using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using QoL_Unknown.Images;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Builds a vertically scrolling list of save-slot rows. Each row shows the slot's name, tags
    /// and details, plus icon buttons that call back with the slot number. Rows are created on
    /// demand by Refresh and restyled from the save file and its metadata in UpdateRow.
    /// </summary>
    internal sealed class SaveSlotListView
    {
        /// <summary>
        /// The ScrollRect panel that the caller places in its own layout. It asks for at least one
        /// row's height and takes any spare vertical space.
        /// </summary>
        public RectTransform Root { get; }

        private const float RowHeight = 80f;
        private const float RowSpacing = 8f;
        private const float ScrollbarGap = 6f;
        /// <summary>
        /// Used both as the smallest width of the name box and as the height of the title line. An
        /// empty name still measures 24 units wide.
        /// </summary>
        private const float NameMinWidth = 24f;
        /// <summary>
        /// Upper bound for the name box width, so long names are clipped instead of pushing the
        /// tags and buttons out of the row.
        /// </summary>
        private const float NameMaxWidth = 260f;

        private readonly TMP_FontAsset font;
        private readonly Sprite uiSprite;
        /// <summary>
        /// Default per-slot callbacks that CreateRow uses when a row is not given its own handlers.
        /// </summary>
        private readonly Action<int> onSave;
        private readonly Action<int> onLoad;
        private readonly Action<int> onDelete;
        /// <summary>
        /// When non-null, every row gets a mods button whose tooltip text comes from this function.
        /// UpdateRow relies on this to decide whether ModsTooltip exists.
        /// </summary>
        private readonly Func<int, string> modsTipFor;
        private readonly Action<int> onStageMods;
        private readonly RectTransform content;
        /// <summary>
        /// Keyed by slot number so Refresh can reuse existing rows and destroy those whose slot
        /// disappeared from the registry.
        /// </summary>
        private readonly Dictionary<int, Row> rows = new Dictionary<int, Row>();
        /// <summary>
        /// Kept apart from rows because it is not a registry slot. It uses slot number 0 and always
        /// sorts after the regular slots.
        /// </summary>
        private Row autosaveRow;

        public SaveSlotListView(Transform parent, TMP_FontAsset font, Sprite uiSprite, Action<int> onSave,
            Action<int> onLoad, Action<int> onDelete, Func<int, string> modsTipFor = null, Action<int> onStageMods = null)
        {
            this.font = font;
            this.uiSprite = uiSprite;
            this.onSave = onSave;
            this.onLoad = onLoad;
            this.onDelete = onDelete;
            this.modsTipFor = modsTipFor;
            this.onStageMods = onStageMods;

            var panel = new GameObject("SlotScroll", typeof(RectTransform), typeof(ScrollRect));
            panel.transform.SetParent(parent, false);
            Root = (RectTransform)panel.transform;
            var layout = panel.AddComponent<LayoutElement>();
            layout.minHeight = RowHeight;
            layout.flexibleHeight = 1f;

            // May return null when the template is unavailable. In that case the list scrolls with
            // no visible bar and the viewport uses the full width.
            var scrollbar = CreateScrollbar(Root);
            // Reserves the bar width plus the gap. For example, a 20-wide bar gives 26, so the
            // viewport's right edge is pulled in by 26 units below.
            float scrollbarWidth = scrollbar != null ? scrollbar.transform.GetComponent<RectTransform>().sizeDelta.x + ScrollbarGap : 0f;

            // The clear Image gives the viewport a raycast target so drag and wheel scrolling work
            // over empty space. RectMask2D clips rows outside the visible area.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(Root, false);
            var vp = (RectTransform)viewport.transform;
            vp.anchorMin = Vector2.zero;
            vp.anchorMax = Vector2.one;
            vp.pivot = new Vector2(0f, 1f);
            vp.offsetMin = Vector2.zero;
            vp.offsetMax = new Vector2(-scrollbarWidth, 0f);
            viewport.GetComponent<Image>().color = Color.clear;

            var contentObj = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentObj.transform.SetParent(vp, false);
            content = (RectTransform)contentObj.transform;
            // Content stretches horizontally and hangs from the top edge. Its height comes only
            // from the ContentSizeFitter, which equals the total height of the rows plus the
            // spacing.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var vertical = contentObj.GetComponent<VerticalLayoutGroup>();
            vertical.spacing = RowSpacing;
            vertical.childControlHeight = true;
            vertical.childControlWidth = true;
            vertical.childForceExpandHeight = false;
            vertical.childForceExpandWidth = true;
            contentObj.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = panel.GetComponent<ScrollRect>();
            scroll.viewport = vp;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the list from overscrolling or bouncing past its first and last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            if (scrollbar != null)
            {
                scroll.verticalScrollbar = scrollbar;
                scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }
        }

        /// <summary>
        /// Replaces any existing autosave row with a fresh one for slot 0 that has no save button.
        /// The row is filled in on the next Refresh.
        /// </summary>
        public void AddAutosaveRow(string filename, Action<int> onSave, Action<int> onLoad, Action<int> onDelete)
        {
            if (autosaveRow != null)
            {
                // Destroy only takes effect at the end of the frame. Deactivating first hides the
                // row right away and drops it from the vertical layout.
                autosaveRow.Root.SetActive(false);
                UnityEngine.Object.Destroy(autosaveRow.Root);
            }

            autosaveRow = CreateRow(0, onSave, onLoad, onDelete, excludeSave: true);
            autosaveRow.Root.SetActive(true);
        }

        public void ScrollToTop()
        {
            var scroll = Root.GetComponent<ScrollRect>();
            if (scroll != null)
            {
                // In a vertical ScrollRect, 1 is the top edge and 0 the bottom.
                scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Syncs the rows with SaveSlotRegistry.GetSlots(). It removes stale rows, creates missing
        /// ones, orders them to match the registry list, and restyles each row from disk.
        /// </summary>
        public void Refresh()
        {
            var slots = SaveSlotRegistry.GetSlots();
            // ToList copies the stale keys first, because removing entries from the dictionary
            // while enumerating its Keys would throw.
            foreach (int removed in rows.Keys.Where(slot => !slots.Contains(slot)).ToList())
            {
                rows[removed].Root.SetActive(false);
                UnityEngine.Object.Destroy(rows[removed].Root);
                rows.Remove(removed);
            }
            for (int index = 0; index < slots.Count; index++)
            {
                int slot = slots[index];
                if (!rows.TryGetValue(slot, out var row))
                {
                    row = CreateRow(slot);
                    rows[slot] = row;
                }
                // Sibling order drives the VerticalLayoutGroup. For slots [3, 1, 5], the rows go
                // to indices 0, 1 and 2.
                row.Root.transform.SetSiblingIndex(index);
                UpdateRow(slot, row);
            }
            if (autosaveRow != null)
            {
                // Puts the autosave row after all regular slots. With three slots it goes to index
                // 3.
                autosaveRow.Root.transform.SetSiblingIndex(slots.Count);
                UpdateRow(0, autosaveRow);
            }
        }

        /// <summary>
        /// Clones the vertical scrollbar from the game's settings menu prefab so the bar matches
        /// the game's look. It returns null if the prefab or the child path is missing.
        /// </summary>
        internal static Scrollbar CreateScrollbar(RectTransform parent)
        {
            var template = Resources.Load<GameObject>("Special/SettingsMenu");
            var original = template != null ? template.transform.Find("Panel/Scroll/Scrollbar Vertical") : null;
            if (original == null)
            {
                return null;
            }

            var scrollbar = UnityEngine.Object.Instantiate(original.gameObject, parent, false).transform;
            scrollbar.name = "Scrollbar";
            var rect = (RectTransform)scrollbar;
            // Anchors the bar to the parent's right edge over the full height. It keeps the
            // template's width and zeroes the height delta so the bar stretches.
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, 0f);
            var bar = scrollbar.GetComponent<Scrollbar>();
            // A fresh event drops any listeners carried over from the cloned template. The
            // ScrollRect then adds its own listener when assigned.
            bar.onValueChanged = new Scrollbar.ScrollEvent();
            bar.direction = Scrollbar.Direction.BottomToTop;
            return bar;
        }

        /// <summary>
        /// Builds one row's objects under content. Per-row handlers override the defaults. When
        /// excludeSave is true there is no save button even if a default exists. A null action
        /// means its button is left out.
        /// </summary>
        private Row CreateRow(int slot, Action<int> rowSave = null, Action<int> rowLoad = null,
            Action<int> rowDelete = null, bool excludeSave = false)
        {
            var row = new Row();
            var saveAction = rowSave ?? onSave;
            var loadAction = rowLoad ?? onLoad;
            var deleteAction = rowDelete ?? onDelete;
            if (excludeSave)
                saveAction = null;
            // The RectMask2D clips the background. With EnvelopeParent fitting, a biome sprite can
            // be larger than the row.
            var rowObject = new GameObject($"Slot_{slot}", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            rowObject.transform.SetParent(content, false);
            rowObject.GetComponent<Image>().color = Color.clear;
            row.Root = rowObject;
            var rowLayout = rowObject.AddComponent<LayoutElement>();
            rowLayout.minHeight = RowHeight;
            rowLayout.preferredHeight = RowHeight;

            // Children are drawn in creation order: background, then the dark dimmer, then the
            // text and buttons on top.
            var background = new GameObject("Background", typeof(RectTransform), typeof(Image), typeof(AspectRatioFitter));
            background.transform.SetParent(rowObject.transform, false);
            var bgRect = background.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.sizeDelta = Vector2.zero;
            row.Background = background.GetComponent<Image>();
            if (uiSprite)
            {
                row.Background.sprite = uiSprite;
            }
            row.Background.type = Image.Type.Sliced;
            row.Background.color = new Color(0f, 0f, 0f, 0.5f);
            row.BackgroundFitter = background.GetComponent<AspectRatioFitter>();
            row.BackgroundFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // Stays off while the row uses the sliced UI sprite. UpdateRow turns it on only when
            // it shows a biome sprite.
            row.BackgroundFitter.enabled = false;

            var dimmer = new GameObject("Dimmer", typeof(RectTransform), typeof(Image));
            dimmer.transform.SetParent(rowObject.transform, false);
            var dimRect = dimmer.GetComponent<RectTransform>();
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.sizeDelta = Vector2.zero;
            dimmer.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            var fields = new GameObject("Content", typeof(RectTransform));
            fields.transform.SetParent(rowObject.transform, false);
            var fieldsRect = fields.GetComponent<RectTransform>();
            fieldsRect.anchorMin = Vector2.zero;
            fieldsRect.anchorMax = Vector2.one;
            fieldsRect.sizeDelta = Vector2.zero;
            var horizontal = fields.AddComponent<HorizontalLayoutGroup>();
            horizontal.padding = new RectOffset(10, 5, 5, 5);
            horizontal.spacing = 10f;
            horizontal.childControlWidth = true;
            horizontal.childForceExpandWidth = false;
            horizontal.childControlHeight = true;
            horizontal.childForceExpandHeight = false;
            horizontal.childAlignment = TextAnchor.MiddleLeft;

            var info = new GameObject("Info", typeof(RectTransform));
            info.transform.SetParent(fields.transform, false);
            var infoLayout = info.AddComponent<VerticalLayoutGroup>();
            infoLayout.childAlignment = TextAnchor.MiddleLeft;
            infoLayout.childControlWidth = true;
            infoLayout.childControlHeight = true;
            infoLayout.childForceExpandHeight = false;
            infoLayout.childForceExpandWidth = true; 
            var infoLayoutElement = info.AddComponent<LayoutElement>();
            // The info column is at least 320 wide (4 × 80) and takes all remaining width beside
            // the buttons.
            infoLayoutElement.minWidth = RowHeight * 4f;
            infoLayoutElement.flexibleWidth = 1f;
            var title = new GameObject("Title", typeof(RectTransform));
            title.transform.SetParent(info.transform, false);
            var titleLayout = title.AddComponent<HorizontalLayoutGroup>();
            titleLayout.spacing = 6f;
            titleLayout.childAlignment = TextAnchor.MiddleLeft;
            titleLayout.childControlWidth = true;
            titleLayout.childControlHeight = true;
            titleLayout.childForceExpandWidth = false;
            titleLayout.childForceExpandHeight = false;
            var titleLayoutElement = title.AddComponent<LayoutElement>();
            titleLayoutElement.minHeight = NameMinWidth;
            titleLayoutElement.preferredHeight = NameMinWidth;
            row.NameField = CreateNameField(title.transform, slot, out row.NameLayout);
            row.Tags = CreateText(title.transform, "Tags");
            row.Tags.enableWordWrapping = false;
            row.Tags.overflowMode = TextOverflowModes.Ellipsis;
            // Only the tags flex. The name box keeps its fitted width and the tags fill the rest,
            // cut off with an ellipsis.
            row.Tags.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            row.Details = CreateText(info.transform, "Details");

            var buttonRow = new GameObject("Buttons", typeof(RectTransform));
            buttonRow.transform.SetParent(fields.transform, false);
            var buttons = buttonRow.AddComponent<HorizontalLayoutGroup>();
            buttons.spacing = 5f;
            buttons.childAlignment = TextAnchor.MiddleRight;
            buttons.childForceExpandWidth = false;
            buttons.childControlWidth = false;
            buttons.childControlHeight = false;
            var buttonsLayout = buttonRow.AddComponent<LayoutElement>();
            // Exactly fits three 36-wide buttons with two 5-unit gaps: 3 × 36 + 2 × 5 = 118.
            buttonsLayout.minWidth = 118f;
            buttonsLayout.preferredWidth = 118f;

            if (modsTipFor != null)
            {
                row.ModsTooltip = CreateIconButton(buttonRow.transform, "question", "Mods",
                    "Click to activate mods.", () => onStageMods?.Invoke(slot));
                row.ModsButton = row.ModsTooltip.gameObject;
            }
            if (saveAction != null)
            {
                // The save goes through SaveConfirmButton, so the callback only fires on a second
                // click.
                CreateSaveButton(buttonRow.transform, () => saveAction(slot));
            }
            if (loadAction != null)
            {
                CreateIconButton(buttonRow.transform, "load", "Load", string.Empty, () => loadAction(slot));
            }
            if (deleteAction != null)
            {
                CreateIconButton(buttonRow.transform, "delete", "Delete", string.Empty, () => deleteAction(slot));
            }
            return row;
        }

        /// <summary>
        /// Creates the inline rename box. Committed edits are written to SaveSlotRegistry, and the
        /// box width follows the text through FitNameWidth.
        /// </summary>
        private TMP_InputField CreateNameField(Transform parent, int slot, out LayoutElement nameLayout)
        {
            var nameObject = new GameObject("Name",
                typeof(RectTransform), typeof(Image), typeof(UITooltip));
            // Kept inactive while it is being built. The input field's enable logic then runs only
            // after its viewport and text component are set, when the object is activated at the
            // end.
            nameObject.SetActive(false);
            nameObject.transform.SetParent(parent, false);
            nameObject.GetComponent<Image>().color = Color.clear;
            var layout = nameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = NameMinWidth;
            nameLayout = layout;

            var area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            area.transform.SetParent(nameObject.transform, false);
            var areaRect = (RectTransform)area.transform;
            areaRect.anchorMin = Vector2.zero;
            areaRect.anchorMax = Vector2.one;
            areaRect.offsetMin = Vector2.zero;
            areaRect.offsetMax = Vector2.zero;

            var text = CreateText(area.transform, "Text");
            text.fontStyle = FontStyles.Bold;
            // Rich text is off so a name containing tags displays literally instead of being
            // parsed as markup.
            text.richText = false;
            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var input = nameObject.AddComponent<TMP_InputField>();
            input.textViewport = areaRect;
            input.textComponent = text;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            input.characterLimit = 32;
            input.transition = Selectable.Transition.None;
            input.onFocusSelectAll = true;
            input.selectionColor = new Color(0.25f, 0.55f, 1f, 0.6f);
            input.customCaretColor = true;
            input.caretColor = Color.white;
            input.caretWidth = 2;
            // Uses the no-notify setter so the initial value does not fire onValueChanged.
            input.SetTextWithoutNotify(SaveSlotRegistry.GetName(slot));
            input.onValueChanged.AddListener(_ => FitNameWidth(input, layout));
            // On commit, stores the typed value and then shows whatever the registry returns for
            // the slot. The displayed name therefore always matches what is stored.
            input.onEndEdit.AddListener(value =>
            {
                SaveSlotRegistry.SetName(slot, value);
                input.SetTextWithoutNotify(SaveSlotRegistry.GetName(slot));
                FitNameWidth(input, layout);
            });
            FitNameWidth(input, layout);
            var tooltip = nameObject.GetComponent<UITooltip>();
            tooltip.skipLocale = true;
            tooltip.tipName = "Rename";
            tooltip.tipDesc = "Click and type to rename this slot.";
            nameObject.SetActive(true);
            return input;
        }

        /// <summary>
        /// Measures the text with an extra "_" so there is room for the caret and an empty name
        /// still gets a width. The result is clamped to 24–260. For example, a measured 310 becomes
        /// 260.
        /// </summary>
        private static void FitNameWidth(TMP_InputField input, LayoutElement layout)
        {
            float width = input.textComponent.GetPreferredValues(input.text + "_").x;
            layout.preferredWidth = Mathf.Clamp(width, NameMinWidth, NameMaxWidth);
            // Rebuilds the title line immediately so the tags shift in the same frame the name
            // width changes, not on the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)layout.transform.parent);
        }

        private TextMeshProUGUI CreateText(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            if (font)
            {
                text.font = font;
            }
            text.fontSize = 18f;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            // Rich text is on by default because the tags and details strings use size and color
            // markup.
            text.richText = true;
            return text;
        }

        /// <summary>
        /// Makes a 36×36 sprite button with a tooltip. It returns the tooltip so callers can change
        /// its text later and reach the button's GameObject.
        /// </summary>
        private static UITooltip CreateIconButton(Transform parent, string spriteName, string tipName,
            string tipDesc, UnityEngine.Events.UnityAction action)
        {
            var go = new GameObject("Btn_" + spriteName, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            // The RectTransform size and the LayoutElement sizes are both set. The button row does
            // not control its children's size, so the RectTransform size is the one that applies
            // there.
            const float size = 36f;
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(size, size);
            var buttonLayout = go.AddComponent<LayoutElement>();
            buttonLayout.minWidth = size;
            buttonLayout.minHeight = size;
            buttonLayout.preferredWidth = size;
            buttonLayout.preferredHeight = size;
            var image = go.GetComponent<Image>();
            image.sprite = Helper.LoadEmbeddedSprite(spriteName);
            image.preserveAspect = true;
            image.color = Color.white;
            var button = go.GetComponent<Button>();
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.pressedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            colors.colorMultiplier = 1f;
            button.colors = colors;
            button.onClick.AddListener(action);
            var tooltip = go.AddComponent<UITooltip>();
            tooltip.skipLocale = true;
            tooltip.tipName = tipName;
            tooltip.tipDesc = tipDesc;
            return tooltip;
        }

        private static void CreateSaveButton(Transform parent, Action save)
        {
            // The click lambda captures the variable, not its current value. It is assigned on the
            // next statements, before any click can happen.
            SaveConfirmButton confirm = null;
            var tooltip = CreateIconButton(parent, "save", "Save", string.Empty,
                () => confirm.Click());
            confirm = tooltip.gameObject.AddComponent<SaveConfirmButton>();
            confirm.Init(tooltip, save);
        }

        /// <summary>
        /// Holds the parts of a row that UpdateRow changes after creation.
        /// </summary>
        private sealed class Row
        {
            public GameObject Root;
            public Image Background;
            public AspectRatioFitter BackgroundFitter;
            public TMP_InputField NameField;
            public LayoutElement NameLayout;
            public TextMeshProUGUI Tags;
            public TextMeshProUGUI Details;
            public GameObject ModsButton;
            public UITooltip ModsTooltip;
        }

        /// <summary>
        /// A two-step save button. The first click arms it and swaps the sprite and tooltip. The
        /// second click saves. Moving the pointer away or disabling the object disarms it.
        /// </summary>
        private sealed class SaveConfirmButton : MonoBehaviour, IPointerExitHandler
        {
            private UITooltip tooltip;
            private Image image;
            private Sprite normalSprite;
            private Sprite confirmSprite;
            private Action save;
            private bool armed;

            public void Init(UITooltip tip, Action onSave)
            {
                tooltip = tip;
                save = onSave;
                image = GetComponent<Image>();
                normalSprite = image.sprite;
                // If this sprite fails to load, SetArmed keeps the normal sprite while armed and
                // still changes the tooltip text.
                confirmSprite = Helper.LoadEmbeddedSprite("saveconfirm");
            }

            public void Click()
            {
                if (!armed)
                {
                    SetArmed(true);
                    return;
                }
                // Disarms before saving, so the button is back in its normal state even if the
                // save callback throws or reopens the menu.
                SetArmed(false);
                save();
            }

            public void OnPointerExit(PointerEventData eventData)
            {
                SetArmed(false);
            }

            /// <summary>
            /// Covers the menu being closed or the row being hidden while armed, so it does not
            /// reopen ready to save on a single click.
            /// </summary>
            private void OnDisable()
            {
                SetArmed(false);
            }

            private void SetArmed(bool value)
            {
                armed = value;
                if (image != null)
                {
                    image.sprite = value && confirmSprite != null ? confirmSprite : normalSprite;
                }
                if (tooltip != null)
                {
                    tooltip.tipName = value ? "Confirm?" : "Save";
                    tooltip.tipDesc = value ? "Click again to confirm save." : string.Empty;
                }
            }
        }

        /// <summary>
        /// Refreshes one row from disk. A missing file gives the empty look. Otherwise the run time
        /// comes from the save itself, and location, date, seed and tags come from the ".meta"
        /// file, or from the save and the file time if there is no meta file.
        /// </summary>
        private void UpdateRow(int slot, Row row)
        {
            // Skipped while the user is typing, so a Refresh does not overwrite a rename in
            // progress.
            if (!row.NameField.isFocused)
            {
                // Slot 0 is the autosave and always shows the registry's default name for 0.
                row.NameField.SetTextWithoutNotify(slot == 0 ? SaveSlotRegistry.DefaultName(0) : SaveSlotRegistry.GetName(slot));
                FitNameWidth(row.NameField, row.NameLayout);
            }
            string filename = slot == 0 ? "autosave.sv" : SaveSlotRegistry.FileName(slot);
            string path = Path.Combine(SaveManager.SaveFolder, filename);
            string metaPath = path + ".meta";

            if (!File.Exists(path))
            {
                if (uiSprite)
                {
                    row.Background.sprite = uiSprite;
                }
                row.Background.type = Image.Type.Sliced;
                row.Background.color = new Color(0f, 0f, 0f, 0.5f);
                row.BackgroundFitter.enabled = false;
                row.Tags.text = string.Empty;
                row.Details.text = "<size=70%><color=grey>Empty</color></size>";
                // The early return also skips the mods tooltip update at the end, so an empty slot
                // never shows the mods button.
                row.ModsButton?.SetActive(false);
                return;
            }
            else
            {
                string location = "Unknown", seedStr = "", tags = "", timestamp = "", runtime = "";
                // -1 stays when there is no metadata, so the biome background lookup below only
                // matches if a -1 key exists.
                int biomeIndex = -1;
                string loadedBadge = string.Empty;

                try
                {
                    byte[] data = File.ReadAllBytes(path);
                    if (data.Length > 0)
                    {
                        string unzipped = SaveSystem.Unzip(data);
                        // Reads runTime straight from the decompressed JSON text with a regex
                        // instead of deserializing the whole save. Any failure silently leaves the
                        // run time blank.
                        var match = Regex.Match(unzipped, @"""runTime"":\s*([0-9.]+)");
                        if (match.Success && float.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                        {
                            var timeSpan = TimeSpan.FromSeconds(seconds);
                            // TotalHours is used so hours do not wrap at a day. For example,
                            // 3725.5 s gives "01:02:05" and 90000 s gives "25:00:00".
                            runtime = $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00}";
                        }
                    }
                }
                catch { }

                if (File.Exists(metaPath))
                {
                    try
                    {
                        var json = File.ReadAllText(metaPath);
                        // Any read or parse failure in this block is swallowed. Fields not yet
                        // assigned keep their defaults, such as "Unknown" for the location.
                        var saveMetadata = JsonConvert.DeserializeObject<SaveMetadata>(json);

                        location = saveMetadata.LocationName;

                        timestamp = saveMetadata.Timestamp;
                        biomeIndex = saveMetadata.BiomeIndex;

                        // A typed seed text is preferred. The numeric seed is shown only when no
                        // text exists and it is nonzero.
                        if (!string.IsNullOrWhiteSpace(saveMetadata.SeedInput))
                            seedStr = $" <color=yellow>[ID: {saveMetadata.SeedInput.Trim()}]</color>";
                        else if (saveMetadata.SeedValue != 0)
                            seedStr = $" <color=yellow>[ID: {saveMetadata.SeedValue}]</color>";

                        // The save kind decides the tag first. The general multiplayer flag is
                        // used only when the kind matches neither value.
                        if (saveMetadata.SaveKind == "MultiplayerHostBundle")
                            tags = "<color=#66ccff>[MP Host]</color>";
                        else if (saveMetadata.SaveKind == "MultiplayerClientInventory")
                            tags = "<color=#66ccff>[MP Client]</color>";
                        else if (saveMetadata.SavedDuringMultiplayer)
                            tags = "<color=#66ccff>[MP]</color>";

                        // Adds " *" after the timestamp for saves the metadata marks as loaded
                        // from the menu.
                        loadedBadge = saveMetadata.LoadedFromMenu ? " *" : string.Empty;
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        byte[] data = File.ReadAllBytes(path);
                        if (data.Length > 0)
                        {
                            string unzipped = SaveSystem.Unzip(data);
                            // Without metadata, the location comes from the save's totalTraveled
                            // value. For example, 1234 becomes "1234m deep".
                            var match = Regex.Match(unzipped, @"""totalTraveled"":\s*(\d+)");
                            if (match.Success)
                            {
                                location = match.Groups[1].Value + "m deep";
                            }
                        }
                        // The "g" format is the current culture's short date and short time.
                        timestamp = new FileInfo(path).LastWriteTime.ToString("g");
                    }
                    catch
                    {
                        // Any exception while reading or unpacking the save marks the row as
                        // corrupt instead of breaking the list.
                        location = "Corrupt";
                    }
                }

                bool layered = false;
                // A biome background replaces the sliced panel. It is drawn untinted and at full
                // size, and the aspect fitter makes it cover the row.
                if (SaveSaveMenuPatcher.layerBackgrounds.TryGetValue(biomeIndex, out Sprite bgSprite) && bgSprite != null)
                {
                    row.Background.sprite = bgSprite;
                    row.Background.type = Image.Type.Simple;
                    row.Background.color = Color.white;
                    row.BackgroundFitter.enabled = true;
                    if (bgSprite.rect.height > 0)
                    {
                        // Keeps the sprite's own proportions. A 1920×1080 sprite gives about 1.78.
                        // A zero height is skipped to avoid dividing by zero.
                        row.BackgroundFitter.aspectRatio = bgSprite.rect.width / bgSprite.rect.height;
                    }
                    layered = true;
                }

                if (!layered)
                {
                    if (uiSprite)
                    {
                        row.Background.sprite = uiSprite;
                    }
                    row.Background.type = Image.Type.Sliced;
                    row.BackgroundFitter.enabled = false;
                }
                row.Tags.text = tags;
                row.Details.text = $"<size=70%>{location} | {runtime} run time</size>\n<size=60%><color=grey>{timestamp}{loadedBadge}{seedStr}</color></size>";
            }
            if (row.ModsTooltip != null)
            {
                // ModsTooltip only exists when modsTipFor was given, so this call is reached only
                // with a non-null function. A null or empty tip hides the button.
                var tip = modsTipFor(slot);
                row.ModsTooltip.tipDesc = tip != null ? tip + "\n\nClick to activate mods." : "Click to activate mods.";
                row.ModsButton.SetActive(!string.IsNullOrEmpty(tip));
            }
        }
    }
}
