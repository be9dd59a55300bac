/*
 * Builds a modal RGB editor overlay on the inventory's root canvas, keeps the edited color in
 * static state, and writes it back to the custom swatch store when the editor ends. Open drops any
 * previous editor, then lays out a preview box, three gradient bars with notches and numeric
 * values, and two icon buttons, and places the panel below the anchor. ChannelBar input feeds
 * SetChannel, which quantizes the value, marks the edit dirty, pushes a live preview for existing
 * swatches and redraws through Refresh. Commit, Delete and the EditorWatch component all end in
 * Close, which frees the overlay and the bar textures that were created in code.
 */
using System.Globalization;
using QoL_Unknown.Images;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// RGB editor for a custom swatch. Closing commits the color; "Delete"
    /// removes it.
    /// </summary>
    internal static class ColorEditor
    {
        /// <summary>
        /// Panel is 300×132: three rows 23px apart starting at y=-10, and a 36px button strip at
        /// y=-86 whose bottom lands at -122, leaving the 10px pad.
        /// </summary>
        private const float PanelWidth = 300f;
        private const float PanelHeight = 132f;
        // Each control is anchored separately instead of stretched, so the
        // values' left edge is a fixed pixel offset on every row.
        private const float Pad = 10f;
        private const float PreviewSize = 64f;
        private const float BarHeight = 18f;
        private const float ValueWidth = 34f;
        private const float IconSize = 36f;

        private static readonly Color PanelColor = new Color(0.04f, 0.04f, 0.04f, 0.97f);
        private static readonly string[] ChannelNames = { "R", "G", "B" };

        /// <summary>
        /// Root of the whole editor, non-null exactly while an editor is open; EditorWatch compares
        /// against it to tell its own overlay from a replacement.
        /// </summary>
        private static GameObject overlay;
        /// <summary>
        /// Swatch being edited; 0 means a color not yet in the palette, which Commit adds and
        /// Delete merely discards.
        /// </summary>
        private static int editingId;
        private static Color color;
        /// <summary>
        /// Set only when SetChannel actually changes a channel, so closing an untouched editor
        /// writes nothing.
        /// </summary>
        private static bool dirty;

        private static readonly RawImage[] bars = new RawImage[3];
        /// <summary>
        /// Created with new on each Open and not owned by the overlay hierarchy, so Close destroys
        /// them separately.
        /// </summary>
        private static readonly Texture2D[] barTextures = new Texture2D[3];
        private static readonly RectTransform[] markers = new RectTransform[3];
        private static readonly TextMeshProUGUI[] values = new TextMeshProUGUI[3];
        private static Image preview;

        internal static bool IsOpen { get { return overlay != null; } }

        internal static void Open(int id, Color start, RectTransform anchor)
        {
            // Drops any open editor without committing it; its EditorWatch is destroyed later in
            // the frame, when overlay already points elsewhere, so it does not commit either.
            Close();

            PlayerCamera pc = PlayerCamera.main;
            Canvas canvas = anchor != null ? anchor.GetComponentInParent<Canvas>() : null;
            // Without a camera or a canvas above the anchor nothing is built, and the previous
            // editor is already gone.
            if (pc == null || canvas == null)
            {
                return;
            }

            editingId = id;
            color = start;
            // Alpha is forced opaque; only R, G and B are edited and shown.
            color.a = 1f;
            dirty = false;

            // Borrows an existing label's font and material so the editor text matches; Text keeps
            // TextMeshPro defaults when this is null.
            TextMeshProUGUI labelTemplate = pc.customItemLabel != null
                ? pc.customItemLabel.textComponent as TextMeshProUGUI : null;

            overlay = new GameObject("QoL_ColorEditor", typeof(RectTransform));
            // Parented to the root canvas and moved last, so it draws above everything else on
            // that canvas and receives clicks first.
            overlay.transform.SetParent(canvas.rootCanvas.transform, false);
            overlay.transform.SetAsLastSibling();
            RectTransform root = (RectTransform)overlay.transform;
            SwatchRow.Stretch(root);

            // Closing the inventory takes the data with it without firing the
            // editor's own close - watch for that and still store the color.
            overlay.AddComponent<EditorWatch>();

            // Click-outside to close. A tooltip sits on it too, but empty and
            // locale-less.
            GameObject scrim = new GameObject("Scrim",
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(UITooltip));
            // The scrim comes before the panel, so the panel, as a later sibling, draws over it
            // and clicks on the panel never reach the scrim.
            scrim.transform.SetParent(overlay.transform, false);
            SwatchRow.Stretch((RectTransform)scrim.transform);
            // Fully transparent but still a raycast target, so any click outside the panel lands
            // here and commits.
            scrim.GetComponent<Image>().color = Color.clear;
            Button outside = scrim.GetComponent<Button>();
            outside.transition = Selectable.Transition.None;
            outside.onClick.AddListener(Commit);
            UITooltip scrimTip = scrim.GetComponent<UITooltip>();
            scrimTip.skipLocale = true;
            scrimTip.tipName = string.Empty;
            scrimTip.tipDesc = string.Empty;

            GameObject panel = new GameObject("Panel",
                typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(overlay.transform, false);
            RectTransform rect = (RectTransform)panel.transform;
            // A top-centre pivot lets the panel hang below the point it is placed at the end of
            // Open.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            panel.GetComponent<Image>().color = PanelColor;

            preview = Box(panel.transform, "Preview",
                new Vector2(Pad, -Pad), new Vector2(PreviewSize, PreviewSize), color);

            // With the constants, labelLeft = 10 + 64 + 24 = 98 and bar = 300 - 98 - 10 - 34 - 4 =
            // 154, so values start at 98 + 154 + 6 = 258 and end at 292.
            const float labelLeft = Pad + PreviewSize + 24f;
            const float bar = PanelWidth - labelLeft - Pad - ValueWidth - 4f;
            // Letter, then 1px white frame, then the color strip - all vertically
            // centered on the same row so the label and value read as its pair.
            for (int ch = 0; ch < 3; ch++)
            {
                // Rows sit at y = -10, -33 and -56 from the panel top.
                float y = -Pad - ch * 23f;

                TextMeshProUGUI label = Text(panel.transform, ChannelNames[ch], labelTemplate,
                    new Vector2(labelLeft - 14f, y), new Vector2(12f, BarHeight));
                label.text = ChannelNames[ch];

                // The frame is 156×20 at one pixel up and left of the 154×18 bar, leaving a 1px
                // white border on every side.
                Box(panel.transform, "BarFrame" + ch,
                    new Vector2(labelLeft - 1f, y + 1f), new Vector2(bar + 2f, 20f), Color.white);
                GameObject barGo = new GameObject("Bar" + ch, typeof(RectTransform), typeof(RawImage));
                barGo.transform.SetParent(panel.transform, false);
                Place((RectTransform)barGo.transform, new Vector2(labelLeft, y),
                    new Vector2(bar, BarHeight));
                // A 32×1 strip stretched over the bar: bilinear filtering blends the 32 samples
                // into a smooth gradient, and clamping keeps the ends from bleeding into each
                // other.
                barTextures[ch] = new Texture2D(32, 1, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                bars[ch] = barGo.GetComponent<RawImage>();
                bars[ch].texture = barTextures[ch];
                // The bar, not the frame, carries the input handler, so pointer positions map onto
                // the gradient's own width.
                barGo.AddComponent<ChannelBar>().Channel = ch;

                // Clean white notch at the current value.
                GameObject marker = new GameObject("Marker",
                    typeof(RectTransform), typeof(Image), typeof(Outline));
                marker.transform.SetParent(barGo.transform, false);
                markers[ch] = (RectTransform)marker.transform;
                // Refresh later moves both anchors to the channel's fraction; sizeDelta makes the
                // notch 3px wide and 4px taller than the bar, overhanging 2px above and below
                // about its default centre pivot.
                markers[ch].anchorMin = new Vector2(0f, 0f);
                markers[ch].anchorMax = new Vector2(0f, 1f);
                markers[ch].sizeDelta = new Vector2(3f, 4f);
                Image notch = marker.GetComponent<Image>();
                notch.color = Color.white;
                // Presses on the notch pass through to the bar and still set the channel.
                notch.raycastTarget = false;
                marker.GetComponent<Outline>().effectColor = Color.black;

                values[ch] = Text(panel.transform, "Value" + ch, labelTemplate,
                    new Vector2(labelLeft + bar + 6f, y), new Vector2(ValueWidth, BarHeight));
            }

            // Action strip: Save on the left, Delete on the right.
            const float buttonTop = -86f;
            // Save sits at x = 300 - 10 - 72 - 6 = 212 and Delete at 254, both 36px wide, with a
            // 6px gap between them.
            IconButton(panel.transform, "saveconfirm",
                new Vector2(PanelWidth - Pad - 2f * IconSize - 6f, buttonTop), "Save", string.Empty, Commit);
            IconButton(panel.transform, "delete",
                new Vector2(PanelWidth - Pad - IconSize, buttonTop),
                id == 0 ? "Discard" : "Delete",
                id == 0 ? "Close without adding." : "Remove this color. Items using it lose their tint.",
                Delete);

            // Fills textures, notches and values before the panel shows; it depends on the arrays
            // filled in the loop above.
            Refresh();

            // Puts the panel's top-centre pivot on the anchor's pivot, drops it by half the
            // anchor's height plus 6px, then shifts it back inside the canvas.
            rect.position = anchor.position;
            rect.anchoredPosition += new Vector2(0f, -anchor.rect.height * 0.5f - 6f);
            KeepInside(rect, root);

            pc.PlayUISound(PlayerCamera.UISoundType.UISubmit, 1f);
        }

        internal static void SetChannel(int channel, float value)
        {
            // Quantize to 8-bit: what is stored is exactly what the item paint
            // round-trips through, so the saved color reads back unchanged.
            value = Mathf.Round(Mathf.Clamp01(value) * 255f) / 255f;
            // Returning before dirty is set means a drag or scroll pinned at an end leaves an
            // untouched editor clean.
            if (Mathf.Approximately(color[channel], value))
            {
                return;
            }

            color[channel] = value;
            dirty = true;
            // A new color has no swatch yet, so only existing swatches get the live preview; their
            // stored color changes now but the palette is saved only in Commit.
            if (editingId != 0)
            {
                // Live preview on the swatch itself.
                CustomSwatches.SetColor(editingId, color);
                CustomSwatches.SetButtonColor(editingId, color);
            }
            Refresh();
        }

        internal static float GetChannel(int channel)
        {
            // Color's indexer maps 0, 1 and 2 to r, g and b, matching the bar order.
            return color[channel];
        }

        internal static void Commit()
        {
            // Makes repeat calls harmless: EditorWatch can call this every frame and again from
            // OnDestroy after a click has already committed.
            if (!IsOpen)
            {
                return;
            }

            int id = editingId;
            // Close leaves color, editingId and dirty untouched, so the values used below are
            // still the edited ones.
            bool changed = dirty;
            Close();
            if (!changed)
            {
                return;
            }

            // New colors are appended and the row rebuilt; existing swatches get a final SetColor
            // and the palette is saved.
            if (id == 0)
            {
                CustomSwatches.AddColor(color);
                CustomSwatches.RefreshRow(true);
            }
            else
            {
                CustomSwatches.SetColor(id, color);
                CustomSwatches.SavePalette();
            }

            CustomSwatches.Click();
        }

        private static void Delete()
        {
            // Delete does not look at dirty, so edits made to a swatch that is then deleted are
            // dropped with it.
            int id = editingId;
            Close();
            if (id != 0)
            {
                CustomSwatches.RemoveColor(id);
                CustomSwatches.RefreshRow(false);
            }
            CustomSwatches.Click();
        }

        internal static void Close()
        {
            if (overlay != null)
            {
                // Object.Destroy takes effect at the end of the frame; nulling overlay at once
                // makes IsOpen false immediately, and EditorWatch.OnDestroy later finds no match.
                Object.Destroy(overlay);
                overlay = null;
            }
            for (int i = 0; i < 3; i++)
            {
                if (barTextures[i] != null)
                {
                    Object.Destroy(barTextures[i]);
                    barTextures[i] = null;
                }
            }
        }

        // ------------------------------------------------------------------

        private static void Refresh()
        {
            // Each bar shows the current color with one channel swept from 0 to 1, so a gradient
            // changes whenever the other channels change.
            preview.color = color;
            for (int ch = 0; ch < 3; ch++)
            {
                Texture2D tex = barTextures[ch];
                for (int x = 0; x < tex.width; x++)
                {
                    Color c = color;
                    // x/31 runs from 0 to 1 across the 32 pixels; for example, x = 31 gives 1.0.
                    c[ch] = x / (float)(tex.width - 1);
                    tex.SetPixel(x, 0, c);
                }
                // Apply uploads the pixels set above; without it the SetPixel changes would not
                // appear.
                tex.Apply();

                // Both anchors at the channel value with a zero offset pin the notch at that
                // fraction of the bar's width; for example, 0.5 puts it in the middle.
                markers[ch].anchorMin = new Vector2(color[ch], 0f);
                markers[ch].anchorMax = new Vector2(color[ch], 1f);
                markers[ch].anchoredPosition = Vector2.zero;

                // For values that went through SetChannel, this rounds back to the exact stored
                // byte; the invariant culture keeps the digits independent of the user's locale.
                values[ch].text = Mathf.RoundToInt(color[ch] * 255f).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A top-left anchor and pivot make topLeft an offset from the parent's top-left corner,
        /// with y going negative downward.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 topLeft, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = topLeft;
            rect.sizeDelta = size;
        }

        private static Image Box(Transform parent, string name, Vector2 topLeft, Vector2 size, Color fill)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, topLeft, size);
            Image image = go.GetComponent<Image>();
            image.color = fill;
            // Boxes are decorative and never catch the pointer, leaving clicks to the bars, the
            // buttons and the scrim.
            image.raycastTarget = false;
            return image;
        }

        private static TextMeshProUGUI Text(Transform parent, string name,
            TextMeshProUGUI template, Vector2 topLeft, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, topLeft, size);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            if (template != null)
            {
                label.font = template.font;
                label.fontSharedMaterial = template.fontSharedMaterial;
            }
            label.fontSize = 14f;
            label.color = Color.white;
            label.alignment = TextAlignmentOptions.Midline;
            label.enableWordWrapping = false;
            label.raycastTarget = false;
            return label;
        }

        private static void IconButton(Transform parent, string sprite,
            Vector2 topLeft, string tipName, string tipDesc, UnityEngine.Events.UnityAction action)
        {
            GameObject go = new GameObject("Btn_" + sprite,
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(UITooltip));
            go.transform.SetParent(parent, false);
            Place((RectTransform)go.transform, topLeft, new Vector2(IconSize, IconSize));

            Image image = go.GetComponent<Image>();
            image.sprite = Helper.LoadEmbeddedSprite(sprite);
            image.preserveAspect = true;

            Button button = go.GetComponent<Button>();
            // ColorBlock is a struct, so it is edited as a copy and assigned back for the tints to
            // take effect.
            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.pressedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            button.colors = colors;
            button.onClick.AddListener(action);

            UITooltip tip = go.GetComponent<UITooltip>();
            tip.skipLocale = true;
            tip.tipName = tipName;
            tip.tipDesc = tipDesc;
        }

        /// <summary>Shifts the panel so it fits inside the bounds.</summary>
        private static void KeepInside(RectTransform panel, RectTransform bounds)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so indices
            // 0 and 2 are the minimum and maximum corners.
            Vector3[] corners = new Vector3[4];
            Vector3[] limits = new Vector3[4];
            panel.GetWorldCorners(corners);
            bounds.GetWorldCorners(limits);
            Vector3 shift = Vector3.zero;
            // A right overflow is fixed first and a left overflow then overrides it, so a panel
            // wider than the bounds keeps its left edge inside; the top edge wins in the same way
            // vertically.
            if (corners[2].x > limits[2].x) shift.x = limits[2].x - corners[2].x;
            if (corners[0].x + shift.x < limits[0].x) shift.x = limits[0].x - corners[0].x;
            if (corners[0].y < limits[0].y) shift.y = limits[0].y - corners[0].y;
            if (corners[2].y + shift.y > limits[2].y) shift.y = limits[2].y - corners[2].y;
            panel.position += shift;
        }

        /// <summary>
        /// Commits the editor if the item customizer goes away or the editor is
        /// destroyed without going through Close.
        /// </summary>
        private sealed class EditorWatch : MonoBehaviour
        {
            private void Update()
            {
                PlayerCamera pc = PlayerCamera.main;
                // Runs every frame while the overlay exists and commits once the customizer is
                // missing or hidden; Commit's IsOpen guard turns any later call into a no-op.
                if (pc == null || pc.itemCustomizer == null || !pc.itemCustomizer.activeInHierarchy)
                {
                    ColorEditor.Commit();
                }
            }

            private void OnDestroy()
            {
                // Only the watch on the current overlay commits; one whose overlay was replaced by
                // a new Open or already closed sees a different value and does nothing.
                if (ColorEditor.overlay == gameObject)
                {
                    ColorEditor.Commit();
                }
                if (ColorEditor.overlay == gameObject)
                {
                    ColorEditor.overlay = null;
                }
            }
        }

        /// <summary>Drag (or left-click) anywhere on a bar to set its channel.</summary>
        private sealed class ChannelBar : MonoBehaviour, IPointerDownHandler, IDragHandler, IScrollHandler
        {
            /// <summary>
            /// Channel index (0 = R, 1 = G, 2 = B), set when Open builds the bar.
            /// </summary>
            public int Channel;

            public void OnPointerDown(PointerEventData eventData)
            {
                Set(eventData);
            }

            public void OnDrag(PointerEventData eventData)
            {
                Set(eventData);
            }

            public void OnScroll(PointerEventData eventData)
            {
                // One 8-bit step per wheel notch.
                float step = Mathf.Sign(eventData.scrollDelta.y) / 255f;
                ColorEditor.SetChannel(Channel, ColorEditor.GetChannel(Channel) + step);
            }

            private void Set(PointerEventData eventData)
            {
                RectTransform rect = (RectTransform)transform;
                Vector2 local;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, eventData.position, eventData.pressEventCamera, out local))
                {
                    // With the bar's top-left pivot its rect spans x = 0 to 154, so a pointer at
                    // local x 77 gives 0.5, which SetChannel stores as 128/255; InverseLerp
                    // clamps, so dragging past either end pins the value at 0 or 1.
                    ColorEditor.SetChannel(Channel, Mathf.InverseLerp(rect.rect.xMin, rect.rect.xMax, local.x));
                }
            }
        }
    }
}
