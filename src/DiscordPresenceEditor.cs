/*
 * Builds and drives an in-game editor panel for the four Discord presence templates. The panel is
 * built once, under the first Canvas found, and later opens only reactivate it. Shared static
 * state ties the pieces together: Inputs maps each field to its text box, and previewText and
 * statusText stay null until the panel exists. Open loads the saved templates into the boxes, and
 * each edit re-renders the preview against a fresh presence context. Apply stores every box, saves
 * and pushes a presence update. The reset actions restore the default templates and reload the
 * affected boxes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal static class DiscordPresenceEditor
    {
        private static GameObject panel;
        private static readonly Dictionary<DiscordPresenceField, TMPro.TMP_InputField> Inputs = new Dictionary<DiscordPresenceField, TMPro.TMP_InputField>();
        private static TMPro.TextMeshProUGUI previewText;
        private static TMPro.TextMeshProUGUI statusText;

        public static void Open()
        {
            // On reopening, RefreshInputs replaces the box contents with the saved templates, so
            // edits that were never applied are dropped.
            if (panel != null)
            {
                panel.SetActive(true);
                RefreshInputs();
                RefreshPreview();
                return;
            }

            // If no canvas is found, panel stays null, so the next Open tries to build the panel
            // again.
            Canvas canvas = UnityEngine.Object.FindObjectOfType<Canvas>();
            if (canvas == null)
            {
                PlayerCamera.main?.DoAlert("Discord Presence editor unavailable: canvas not found.", false);
                return;
            }

            // BuildPanel must run before the refreshes, because RefreshPreview does nothing until
            // previewText has been created.
            BuildPanel(canvas.transform);
            RefreshInputs();
            RefreshPreview();
        }

        private static void BuildPanel(Transform parent)
        {
            // Inputs is static, so a rebuild after the old panel was destroyed must drop entries
            // that point at its destroyed controls.
            Inputs.Clear();
            panel = new GameObject("QoLDiscordPresenceEditor", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            // Being the last sibling makes the panel draw over the canvas's other children.
            panel.transform.SetAsLastSibling();

            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // The panel is a fixed 1260 by 820 box centred on the canvas, and every child position
            // below is an offset from that centre.
            panelRect.sizeDelta = new Vector2(1260f, 820f);
            panelRect.anchoredPosition = Vector2.zero;

            Image image = panel.GetComponent<Image>();
            image.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            image.type = Image.Type.Sliced;
            image.color = Color.white;

            // The inset is 10 units smaller, at 1250 by 810, so 5 units of the sliced frame sprite
            // show on each side around the black fill.
            CreateOpaqueInset(panel.transform, "PanelFill", new Vector2(1250f, 810f), Color.black);

            TMPro.TMP_FontAsset retroFont = ResourceLookupCache.FindFontContains("Retro GamingPix");
            CreateText(panel.transform, "Title", "Discord Presence", new Vector2(-365f, 374f), new Vector2(450f, 38f), 28f, TMPro.TextAlignmentOptions.Left, retroFont);

            CreateText(panel.transform, "StateLabel", "State rules", new Vector2(-270f, 320f), new Vector2(650f, 28f), 18f, TMPro.TextAlignmentOptions.Left, retroFont);
            TMPro.TMP_InputField stateInput = CreateInput(panel.transform, "StateRulesInput", new Vector2(-270f, 142f), new Vector2(650f, 280f), retroFont);
            // Each keystroke re-renders the preview only; nothing is stored until Apply is
            // pressed.
            stateInput.onValueChanged.AddListener(delegate { RefreshPreview(); });
            // State gets the large multi-line box, while the other three fields use compact rows.
            Inputs[DiscordPresenceField.State] = stateInput;

            CreateButton(panel.transform, "StateReset", "Reset State", new Vector2(-15f, -27f), new Vector2(140f, 34f), retroFont, delegate { ResetField(DiscordPresenceField.State, "State"); });

            CreateText(panel.transform, "OtherLabel", "Other fields", new Vector2(-270f, -70f), new Vector2(650f, 28f), 18f, TMPro.TextAlignmentOptions.Left, retroFont);

            CreateCompactInputRow(DiscordPresenceField.Details, "Details", new Vector2(-270f, -122f), retroFont);
            CreateCompactInputRow(DiscordPresenceField.LargeImageText, "Large tooltip", new Vector2(-270f, -182f), retroFont);
            CreateCompactInputRow(DiscordPresenceField.SmallImageText, "Small tooltip", new Vector2(-270f, -242f), retroFont);

            CreateText(panel.transform, "PreviewLabel", "Live preview", new Vector2(365f, 320f), new Vector2(430f, 28f), 18f, TMPro.TextAlignmentOptions.Left, retroFont);
            // An empty name gives a backing object named "Panel" whose text object has an empty
            // name.
            previewText = CreatePanelText(panel.transform, "", string.Empty, new Vector2(365f, 198f), new Vector2(430f, 205f), 14f, retroFont);

            CreateText(panel.transform, "VariablesLabel", "Variables", new Vector2(365f, 64f), new Vector2(430f, 28f), 18f, TMPro.TextAlignmentOptions.Left, retroFont);
            // The variable list is written once at build time and is never refreshed afterwards.
            CreatePanelText(panel.transform, "Variables", RuleVariableSummary + "\n\nTokens: " + DiscordPresenceSettings.TokensDisplay, new Vector2(365f, -104f), new Vector2(430f, 290f), 11f, retroFont);

            statusText = CreateText(panel.transform, "Status", string.Empty, new Vector2(0f, -324f), new Vector2(900f, 24f), 13f, TMPro.TextAlignmentOptions.Center, retroFont);

            CreateButton(panel.transform, "Apply", "Apply", new Vector2(-280f, -370f), new Vector2(120f, 38f), retroFont, Apply);
            CreateButton(panel.transform, "PreviewButton", "Preview", new Vector2(-140f, -370f), new Vector2(120f, 38f), retroFont, RefreshPreview);
            CreateButton(panel.transform, "ResetAll", "Reset All", new Vector2(20f, -370f), new Vector2(140f, 38f), retroFont, ResetAll);
            // Close only hides the panel; the controls and static references are kept for the next
            // Open.
            CreateButton(panel.transform, "Close", "Close", new Vector2(420f, -370f), new Vector2(120f, 38f), retroFont, delegate { panel.SetActive(false); });
        }

        /// <summary>
        /// Positions a row relative to its centre. For Details at x -270, the right-aligned label
        /// sits at -525, the 450-wide input at -225 (spanning -450 to 0) and the 86-wide reset
        /// button at 50 (spanning 7 to 93).
        /// </summary>
        private static void CreateCompactInputRow(DiscordPresenceField field, string label, Vector2 anchoredPosition, TMPro.TMP_FontAsset font)
        {
            CreateText(panel.transform, label + "Label", label, new Vector2(anchoredPosition.x - 255f, anchoredPosition.y), new Vector2(130f, 26f), 14f, TMPro.TextAlignmentOptions.Right, font);
            // The enum name goes into the object name, so the Details row creates "DetailsInput".
            TMPro.TMP_InputField input = CreateInput(panel.transform, field + "Input", new Vector2(anchoredPosition.x + 45f, anchoredPosition.y), new Vector2(450f, 42f), font);
            input.onValueChanged.AddListener(delegate { RefreshPreview(); });
            Inputs[field] = input;
            CreateButton(panel.transform, field + "Reset", "Reset", new Vector2(anchoredPosition.x + 320f, anchoredPosition.y), new Vector2(86f, 30f), font, delegate { ResetField(field, label); });
        }

        /// <summary>
        /// Resets and saves only this field, then reloads only its box. Unapplied edits in the
        /// other boxes stay, and the preview still renders them.
        /// </summary>
        private static void ResetField(DiscordPresenceField field, string label)
        {
            DiscordPresenceSettings.ResetTemplate(field);
            DiscordPresenceSettings.Save();
            TMPro.TMP_InputField input;
            if (Inputs.TryGetValue(field, out input))
            {
                // Setting the text without notification avoids a listener-triggered preview; the
                // explicit RefreshPreview below does that once.
                input.SetTextWithoutNotify(DiscordPresenceSettings.GetTemplate(field));
            }
            RefreshPreview();
            SetStatus("Reset " + label + ".");
            DiscordManager.Instance?.UpdatePresence();
        }

        /// <summary>
        /// Builds an input from a framed root that holds the Image and the TMP_InputField, a black
        /// fill, and a viewport with RectMask2D that clips the text and placeholder stretched
        /// inside it.
        /// </summary>
        private static TMPro.TMP_InputField CreateInput(Transform parent, string name, Vector2 anchoredPosition, Vector2 size, TMPro.TMP_FontAsset font)
        {
            GameObject inputObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(TMPro.TMP_InputField));
            inputObject.transform.SetParent(parent, false);

            RectTransform inputRect = inputObject.GetComponent<RectTransform>();
            inputRect.anchorMin = new Vector2(0.5f, 0.5f);
            inputRect.anchorMax = new Vector2(0.5f, 0.5f);
            inputRect.pivot = new Vector2(0.5f, 0.5f);
            inputRect.sizeDelta = size;
            inputRect.anchoredPosition = anchoredPosition;

            Image image = inputObject.GetComponent<Image>();
            image.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            image.type = Image.Type.Sliced;
            image.color = Color.white;

            // Math.Max keeps the fill size non-negative for controls under 8 units; a 450 by 42
            // input gets a 442 by 34 fill.
            CreateOpaqueInset(inputObject.transform, "Fill", new Vector2(Mathf.Max(0f, size.x - 8f), Mathf.Max(0f, size.y - 8f)), Color.black);

            GameObject viewport = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(inputObject.transform, false);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            // The viewport is inset 10 units horizontally and 8 units vertically from the input's
            // edges.
            viewportRect.offsetMin = new Vector2(10f, 8f);
            viewportRect.offsetMax = new Vector2(-10f, -8f);

            TMPro.TextMeshProUGUI text = CreateText(viewport.transform, "Text", string.Empty, Vector2.zero, Vector2.zero, 15f, TMPro.TextAlignmentOptions.TopLeft, font);
            RectTransform textRect = text.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            text.color = Color.white;
            text.enableWordWrapping = true;
            text.raycastTarget = true;

            TMPro.TextMeshProUGUI placeholder = CreateText(viewport.transform, "Placeholder", "Template text...", Vector2.zero, Vector2.zero, 15f, TMPro.TextAlignmentOptions.TopLeft, font);
            RectTransform placeholderRect = placeholder.GetComponent<RectTransform>();
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = Vector2.zero;
            placeholderRect.offsetMax = Vector2.zero;
            placeholder.color = new Color(1f, 1f, 1f, 0.35f);
            placeholder.enableWordWrapping = true;
            // The placeholder does not catch pointer events, so clicks on it still reach the
            // input.
            placeholder.raycastTarget = false;

            TMPro.TMP_InputField input = inputObject.GetComponent<TMPro.TMP_InputField>();
            input.textViewport = viewportRect;
            input.textComponent = text;
            input.placeholder = placeholder;
            // Enter inserts a newline instead of submitting, including in the single-row inputs,
            // so multi-line templates can be typed.
            input.lineType = TMPro.TMP_InputField.LineType.MultiLineNewline;
            // Each field accepts at most 6000 characters.
            input.characterLimit = 6000;
            input.targetGraphic = image;
            input.selectionColor = new Color(0.35f, 0.62f, 1f, 0.55f);
            input.customCaretColor = true;
            input.caretColor = Color.white;
            input.caretWidth = 3;
            input.caretBlinkRate = 0.65f;
            // Moving the viewport last makes it draw above the fill, which CreateOpaqueInset
            // placed first.
            viewport.transform.SetAsLastSibling();

            return input;
        }

        /// <summary>
        /// Creates a centre-anchored label of fixed size. Callers that pass a zero size re-anchor
        /// it afterwards to stretch over its parent. A null font keeps the default TMP font.
        /// </summary>
        private static TMPro.TextMeshProUGUI CreateText(Transform parent, string name, string text, Vector2 anchoredPosition, Vector2 size, float fontSize, TMPro.TextAlignmentOptions alignment, TMPro.TMP_FontAsset font)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);

            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = anchoredPosition;

            TMPro.TextMeshProUGUI label = textObject.GetComponent<TMPro.TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            label.color = Color.white;
            if (font != null)
            {
                label.font = font;
            }

            return label;
        }

        /// <summary>
        /// Places text over a translucent backing (black at 0.26 alpha) with 12 by 10 padding, and
        /// returns the text so the caller can update it later.
        /// </summary>
        private static TMPro.TextMeshProUGUI CreatePanelText(Transform parent, string name, string text, Vector2 anchoredPosition, Vector2 size, float fontSize, TMPro.TMP_FontAsset font)
        {
            GameObject panelObject = new GameObject(name + "Panel", typeof(RectTransform), typeof(Image));
            panelObject.transform.SetParent(parent, false);

            RectTransform panelRect = panelObject.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = size;
            panelRect.anchoredPosition = anchoredPosition;

            Image image = panelObject.GetComponent<Image>();
            image.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            image.type = Image.Type.Sliced;
            image.color = new Color(0f, 0f, 0f, 0.26f);

            TMPro.TextMeshProUGUI label = CreateText(panelObject.transform, name, text, Vector2.zero, Vector2.zero, fontSize, TMPro.TextAlignmentOptions.TopLeft, font);
            RectTransform labelRect = label.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(12f, 10f);
            labelRect.offsetMax = new Vector2(-12f, -10f);
            label.color = new Color(0.9f, 0.94f, 1f, 1f);
            label.enableWordWrapping = true;

            return label;
        }

        /// <summary>
        /// The button is framed like the inputs, with a sliced sprite, a black fill and a centred
        /// label, and onClick is its only listener added at runtime.
        /// </summary>
        private static Button CreateButton(Transform parent, string name, string label, Vector2 anchoredPosition, Vector2 size, TMPro.TMP_FontAsset font, UnityEngine.Events.UnityAction onClick)
        {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent, false);

            RectTransform rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = anchoredPosition;

            Image image = buttonObject.GetComponent<Image>();
            image.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            image.type = Image.Type.Sliced;
            image.color = Color.white;

            CreateOpaqueInset(buttonObject.transform, "Fill", new Vector2(Mathf.Max(0f, size.x - 8f), Mathf.Max(0f, size.y - 8f)), Color.black);

            TMPro.TextMeshProUGUI text = CreateText(buttonObject.transform, "Label", label, Vector2.zero, Vector2.zero, 16f, TMPro.TextAlignmentOptions.Center, font);
            RectTransform textRect = text.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            text.color = Color.white;

            Button button = buttonObject.GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Unity UI draws children in hierarchy order, so the first sibling renders beneath the
        /// frame's other children. It does not catch pointer events, so clicks fall through to the
        /// parent's own Image.
        /// </summary>
        private static void CreateOpaqueInset(Transform parent, string name, Vector2 size, Color color)
        {
            GameObject inset = new GameObject(name, typeof(RectTransform), typeof(Image));
            inset.transform.SetParent(parent, false);
            inset.transform.SetAsFirstSibling();

            RectTransform rect = inset.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = Vector2.zero;

            Image image = inset.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Loads the saved template into every box without firing onValueChanged; callers refresh
        /// the preview afterwards.
        /// </summary>
        private static void RefreshInputs()
        {
            foreach (KeyValuePair<DiscordPresenceField, TMPro.TMP_InputField> pair in Inputs)
            {
                pair.Value.SetTextWithoutNotify(DiscordPresenceSettings.GetTemplate(pair.Key));
            }
        }

        /// <summary>
        /// Copies every box into the settings, including unchanged ones, saves once, and only then
        /// asks the manager to update the live presence.
        /// </summary>
        private static void Apply()
        {
            foreach (KeyValuePair<DiscordPresenceField, TMPro.TMP_InputField> pair in Inputs)
            {
                DiscordPresenceSettings.SetTemplate(pair.Key, pair.Value.text);
            }

            DiscordPresenceSettings.Save();
            RefreshPreview();
            DiscordManager.Instance?.UpdatePresence();
            // The status is set after RefreshPreview, because RefreshPreview clears the status
            // when the state rules have no error.
            SetStatus("Applied Discord Presence templates.");
        }

        /// <summary>
        /// Resets every template in the settings and reloads all boxes from them, discarding
        /// unapplied edits.
        /// </summary>
        private static void ResetAll()
        {
            DiscordPresenceSettings.ResetAll();
            RefreshInputs();
            RefreshPreview();
            DiscordManager.Instance?.UpdatePresence();
            SetStatus("Reset all Discord Presence templates.");
        }

        /// <summary>
        /// Renders what is in the boxes, including unapplied edits, against a freshly built
        /// context. Each field falls back to the matching default from the context.
        /// </summary>
        private static void RefreshPreview()
        {
            if (previewText == null)
            {
                return;
            }

            DiscordPresenceContext context = DiscordManager.BuildPresenceContext();
            DiscordPresencePreview preview = new DiscordPresencePreview
            {
                Details = DiscordPresenceSettings.RenderTemplate(GetInputText(DiscordPresenceField.Details), context, context.DefaultDetails),
                State = DiscordPresenceSettings.RenderStateTemplate(GetInputText(DiscordPresenceField.State), context, context.DefaultState, out string stateError),
                LargeImageText = DiscordPresenceSettings.RenderTemplate(GetInputText(DiscordPresenceField.LargeImageText), context, context.DefaultLargeImageText),
                SmallImageText = DiscordPresenceSettings.RenderTemplate(GetInputText(DiscordPresenceField.SmallImageText), context, context.DefaultSmallImageText)
            };

            previewText.text = "Preview\nDetails: " + preview.Details + "\nState: " + preview.State + "\nLarge tooltip: " + preview.LargeImageText + "\nSmall tooltip: " + preview.SmallImageText;
            // A state rule error is shown in the status line; without one, the status line is
            // cleared.
            if (!string.IsNullOrEmpty(stateError))
            {
                SetStatus("State rule error: " + stateError);
            }
            else
            {
                SetStatus(string.Empty);
            }
        }

        /// <summary>
        /// If a field has no box, the saved template is used instead.
        /// </summary>
        private static string GetInputText(DiscordPresenceField field)
        {
            TMPro.TMP_InputField input;
            return Inputs.TryGetValue(field, out input) ? input.text : DiscordPresenceSettings.GetTemplate(field);
        }

        /// <summary>
        /// Does nothing until the panel has been built.
        /// </summary>
        private static void SetStatus(string message)
        {
            if (statusText != null)
            {
                statusText.text = message;
            }
        }

        /// <summary>
        /// Display-only list shown in the Variables box. Editing it does not change which variables
        /// the rules can use.
        /// </summary>
        private static readonly string RuleVariableSummary =
            "Variables: InWorld, InTutorial, Alive, Depth, BiomeDepth, Unchipped, BrainHealth, Consciousness, " +
            "Oxygen, BloodVolume, BloodPressure, HeartRate, InCardiacArrest, FibrillationProgress, FibrillationRising, " +
            "StrokeAmount, BleedRatePerMinute, Hunger, Thirst, Energy, Stamina, Happiness, TotalHappiness, AveragePain, " +
            "SepticShock, RadiationSickness, Temperature, SicknessAmount, InWater, HorrifiedLevel, MindWipeActive, " +
            "ThoraxMuscleHealth, HasBrokenLimb, HasShrapnel, HasDislocation, InfectedLimbCount, MaxLimbInfection.";
    }
}
