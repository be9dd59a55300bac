/*
 * Patches the pre-run screen through Harmony so that its load button opens MainMenuSavePanel and a
 * seed field sits beside the start button. Start_Postfix runs after PreRunScript.Start and starts
 * a coroutine that waits until no ScrollableText is present. CreateQuickLoadButtons then clears
 * old "QuickLoadSlot_" children, adds the seed field and rewires the load button. The seed-field
 * and quick-load positions are computed by static Configure methods, which follower components
 * call again every LateUpdate so the controls keep tracking their source rect. The remaining
 * helpers read a save's ".meta" JSON and compressed save data to pick layer icons, build slot
 * tooltips and decide whether multiplayer rules block a quick load.
 */
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using System.Linq;
using Newtonsoft.Json;
using QoL_Unknown.Images;
using Object = UnityEngine.Object;

namespace QoL_Unknown
{
    internal class SaveMenuPatcher
    {
        /// <summary>
        /// Set in Initialize and shared with MainMenuSavePanel. It is null before that, which is
        /// why calls use ?.
        /// </summary>
        private static ManualLogSource Logger;

        /// <summary>
        /// Makes repeated Initialize calls return early, so the patches are applied only once.
        /// </summary>
        private static bool initialized = false;

        public static void Initialize(ManualLogSource logger)
        {
            if (initialized)
            {
                return;
            }

            Logger = logger;
            MainMenuSavePanel.Logger = logger;

            var harmony = new Harmony("org.bepinex.plugins.qol.savemenu");
            // PatchAll with this type applies only the Harmony-attributed methods declared in this
            // class.
            harmony.PatchAll(typeof(SaveMenuPatcher));
            initialized = true;

        }

        [HarmonyPatch(typeof(PreRunScript), "Start")]
        [HarmonyPostfix]
        private static void Start_Postfix(PreRunScript __instance)
        {
            // The module flag is checked on each Start, so a change takes effect the next time the
            // pre-run screen starts.
            if (!QoLModuleManager.IsEnabled("qol_save_menu")) return;
            
            SharedCoroutineStarter.StartCoroutine(CreateQuickLoadButtonsDelayed(__instance));
        }

        private static IEnumerator CreateQuickLoadButtonsDelayed(PreRunScript context)
        {
            // Polls every 0.2 s while any ScrollableText exists and builds the UI only after it is
            // gone. If none is present, it builds at once.
            if (Object.FindObjectOfType<ScrollableText>() != null)
            {
                while (Object.FindObjectOfType<ScrollableText>() != null)
                {
                    yield return new WaitForSeconds(0.2f);
                }
            }
            
            CreateQuickLoadButtons(context);
        }

        private static void CreateQuickLoadButtons(PreRunScript context)
        {
            var canvasObject = context != null ? context.mainCanvas : null;

            if (canvasObject == null)
            {
                return;
            }

            var runSettings = canvasObject.transform.Find("RunSettings");
            
            if (runSettings == null)
            {
                return;
            }
            
            // Old quick-load slots are removed before anything is added. CreateSeedInput skips its
            // work on its own if a field already exists.
            RemoveExistingQuickLoadButtons(runSettings);
            CreateSeedInput(canvasObject.transform);
            
            var loadButton = PreRunScript.instance?.loadButton;
            
            if (loadButton == null)
            {
                return;
            }
            
            // Replacing the event with a new one also drops listeners set in the inspector, which
            // RemoveAllListeners alone leaves in place. Afterwards a click only opens
            // MainMenuSavePanel.
            loadButton.onClick.RemoveAllListeners();
            loadButton.onClick = new Button.ButtonClickedEvent();
            loadButton.onClick.AddListener(MainMenuSavePanel.Show);
            
            loadButton.interactable = true;
            
            var image = PreRunScript.instance?.loadButtonImage;
            
            if (image != null)
            {
                image.enabled = true;
            }
            
            // If the embedded sprite is not found, the button is left without an icon.
            Sprite expandSprite = Helper.LoadEmbeddedSprite("expand");

            if (expandSprite != null)
            {
                var iconObj = new GameObject("ExpandIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                
                iconObj.transform.SetParent(loadButton.transform, false);
                
                var rect = (RectTransform)iconObj.transform;
                // Anchor and pivot sit on the button's right-middle edge, so anchoredPosition
                // (-16, 0) puts the 24x24 icon's right edge 16 units inside the button, vertically
                // centred. raycastTarget is off so clicks still reach the button.
                rect.sizeDelta = new Vector2(24, 24);
                rect.anchorMin = new Vector2(1, 0.5f);
                rect.anchorMax = new Vector2(1, 0.5f);
                rect.pivot     = new Vector2(1, 0.5f);
                rect.anchoredPosition = new Vector2(-16, 0);
                
                var img = iconObj.GetComponent<Image>();
                img.sprite = expandSprite;
                img.preserveAspect = true;
                img.color = Color.white;
                img.raycastTarget = false;
            }
        }

        /// <summary>
        /// Reads BiomeIndex from the meta JSON and returns the cached sprite from
        /// SaveSaveMenuPatcher.layerIcons. Otherwise it loads the embedded sprite "layer{index}ui",
        /// so index 3 tries "layer3ui". Returns null for a missing file, null metadata, or any read
        /// or parse exception.
        /// </summary>
        private static Sprite LoadLayerIcon(string metaPath)
        {
            if (!File.Exists(metaPath))
            {
                return null;
            }

            try
            {
                string json = File.ReadAllText(metaPath);
                var meta = JsonConvert.DeserializeObject<SaveMetadata>(json);

                if (meta == null)
                {
                    return null;
                }

                return SaveSaveMenuPatcher.layerIcons.TryGetValue(meta.BiomeIndex, out var icon)
                    ? icon
                    : Helper.LoadEmbeddedSprite($"layer{meta.BiomeIndex}ui");
            }

            catch
            {
                return null;
            }
        }

        private static void ApplyQuickLoadLayerIcon(GameObject buttonObject, Sprite layerSprite, bool saveExists)
        {
            Image image = EnsureQuickLoadLayerIcon(buttonObject);

            if (image == null)
            {
                Logger?.LogWarning($"[SaveMenuPatcher] {buttonObject.name} has no Image for its layer icon.");
                return;
            }

            Transform icon = image.transform;
            icon.gameObject.SetActive(true);

            // The icon stretches over the whole button with a 4-unit inset on every side. The
            // colour is full white when a save exists, half grey at half alpha when none does, and
            // clear when there is no sprite, so nothing is drawn.
            RectTransform rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(4f, 4f);
            rect.offsetMax = new Vector2(-4f, -4f);
            rect.localScale = Vector3.one;
            image.sprite = layerSprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            image.material = null;
            image.raycastTarget = false;
            image.color = layerSprite != null ? (saveExists ? Color.white : new Color(0.5f, 0.5f, 0.5f, 0.5f)) : Color.clear;

            // Moving the icon and then every label to the end of the sibling list draws the labels
            // on top of the icon.
            icon.SetAsLastSibling();
            foreach (TextMeshProUGUI label in buttonObject.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                label.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Looks first for a child named "LayerIcon" with an Image. Next it tries a child named
        /// "Image" and renames it so later calls find it directly. Failing both, it creates a new
        /// child. Every other direct child's Image is then disabled so only the icon shows.
        /// </summary>
        private static Image EnsureQuickLoadLayerIcon(GameObject buttonObject)
        {
            Transform iconTransform = buttonObject.transform.Find("LayerIcon");
            Image iconImage = iconTransform != null ? iconTransform.GetComponent<Image>() : null;

            if (iconImage == null)
            {
                iconTransform = buttonObject.transform.Find("Image");
                iconImage = iconTransform != null ? iconTransform.GetComponent<Image>() : null;

                if (iconImage != null)
                {
                    iconTransform.name = "LayerIcon";
                }
            }

            if (iconImage == null)
            {
                var iconObject = new GameObject(
                    "LayerIcon",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image)
                );
                iconObject.transform.SetParent(buttonObject.transform, false);
                iconImage = iconObject.GetComponent<Image>();
            }

            for (int i = 0; i < buttonObject.transform.childCount; i++)
            {
                Image childImage = buttonObject.transform.GetChild(i).GetComponent<Image>();

                if (childImage != null && childImage != iconImage)
                {
                    childImage.enabled = false;
                }
            }

            iconImage.enabled = true;
            return iconImage;
        }

        private static void CreateSeedInput(Transform canvas)
        {
            // Does nothing if a SeedInput already exists anywhere under the canvas, or if the
            // start button at RunSettings/CharSelect/Bottom/Start is missing.
            if (FindExistingSeedInput(canvas) != null)
            {
                return;
            }

            var startTransform = canvas.Find("RunSettings/CharSelect/Bottom/Start");
            var startButton = startTransform != null ? startTransform.GetComponent<Button>() : null;
            var startRect = startButton != null ? startButton.GetComponent<RectTransform>() : null;

            if (startRect == null || startRect.parent == null)
            {
                return;
            }

            var inputObject = new GameObject(
                "SeedInput",
                typeof(RectTransform),
                typeof(Image),
                typeof(TMP_InputField),
                typeof(UITooltip)
            );
            inputObject.transform.SetParent(startRect.parent, false);

            var inputRect = inputObject.GetComponent<RectTransform>();
            var layoutFollower = inputObject.AddComponent<SeedInputLayoutFollower>();
            layoutFollower.sourceRect = startRect;
            // The start button's offsetMin is captured before ConfigureSeedInputRect shifts it.
            // Later frames therefore compute from the unshifted left edge instead of compounding
            // the shift.
            layoutFollower.originalOffsetMin = startRect.offsetMin;
            layoutFollower.widthFactor = 0.32f;
            layoutFollower.maxWidth = 175f;
            layoutFollower.spacingFactor = 0.16f;
            ConfigureSeedInputRect(
                inputRect,
                startRect,
                layoutFollower.originalOffsetMin,
                layoutFollower.widthFactor,
                layoutFollower.maxWidth,
                layoutFollower.spacingFactor
            );

            var image = inputObject.GetComponent<Image>();
            // The background sprite is copied from the start button when it has one; otherwise a
            // sprite is searched for by name.
            image.sprite = startRect.GetComponent<Image>()?.sprite ?? ResourceLookupCache.FindSpriteContains("uiBlockNano");
            image.type = Image.Type.Sliced;
            image.color = Color.white;

            var textArea = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(inputObject.transform, false);
            var textAreaRect = textArea.GetComponent<RectTransform>();
            textAreaRect.anchorMin = Vector2.zero;
            textAreaRect.anchorMax = Vector2.one;
            // The text is inset 12 units horizontally and 5 vertically, and RectMask2D clips
            // anything outside that area.
            textAreaRect.offsetMin = new Vector2(12f, 5f);
            textAreaRect.offsetMax = new Vector2(-12f, -5f);

            TMP_FontAsset font = startButton.GetComponentInChildren<TextMeshProUGUI>(true)?.font;
            var text = CreateSeedInputText(textArea.transform, "Text", string.Empty, font, new Color(0.33f, 0.7f, 1f));
            var placeholder = CreateSeedInputText(textArea.transform, "Placeholder", "Seed", font, new Color(1f, 1f, 1f, 0.45f));

            var inputField = inputObject.GetComponent<TMP_InputField>();
            inputField.textViewport = textAreaRect;
            inputField.textComponent = text;
            inputField.placeholder = placeholder;
            inputField.lineType = TMP_InputField.LineType.SingleLine;
            inputField.characterLimit = 64;
            inputField.targetGraphic = image;
            inputField.selectionColor = new Color(0.35f, 0.62f, 1f, 0.45f);
            inputField.caretColor = Color.white;
            // Restores the previously entered seed without firing onValueChanged, then calls
            // SetSeed once directly so SeedManager holds the same value. The listener is added
            // last, so this setup does not trigger it.
            inputField.SetTextWithoutNotify(SeedManager.InputString ?? string.Empty);
            SeedManager.SetSeed(inputField.text);
            inputField.onValueChanged.AddListener(SeedManager.SetSeed);

            var tooltip = inputObject.GetComponent<UITooltip>();
            tooltip.skipLocale = true;
            tooltip.tipName = "Seed";
            tooltip.tipDesc = "Start a deterministic seeded run";
        }

        /// <summary>
        /// Places the field at the start button's original left edge and pushes the button right by
        /// the field width plus spacing. availableWidth adds back how far the button's left edge
        /// has already moved, so repeated calls measure the unshifted width. Example: a button 400
        /// wide and 60 high gives width min(128, 175) = 128 and spacing 9.6, so the button's left
        /// edge moves to 137.6. Next call: 262.4 + 137.6 = 400 again, giving the same layout.
        /// </summary>
        internal static void ConfigureSeedInputRect(RectTransform rect, RectTransform sourceRect, Vector2 originalOffsetMin, float widthFactor, float maxWidth, float spacingFactor)
        {
            if (rect == null || sourceRect == null || sourceRect.parent == null)
            {
                return;
            }

            float availableWidth = sourceRect.rect.width + (sourceRect.offsetMin.x - originalOffsetMin.x);
            float width = Mathf.Min(availableWidth * widthFactor, maxWidth);
            float spacing = sourceRect.rect.height * spacingFactor;

            rect.anchorMin = sourceRect.anchorMin;
            // Both horizontal anchors sit at the source's left anchor, so the field's width comes
            // only from its offsets. Vertically it shares the source's anchors and top offset.
            rect.anchorMax = new Vector2(sourceRect.anchorMin.x, sourceRect.anchorMax.y);
            rect.offsetMin = originalOffsetMin;
            rect.offsetMax = new Vector2(originalOffsetMin.x + width, sourceRect.offsetMax.y);
            rect.localRotation = sourceRect.localRotation;
            rect.localScale = sourceRect.localScale;

            sourceRect.offsetMin = originalOffsetMin + new Vector2(width + spacing, 0f);
        }

        /// <summary>
        /// Fills the parent, stays on one line, truncates with an ellipsis, and ignores raycasts so
        /// clicks reach the input field.
        /// </summary>
        private static TextMeshProUGUI CreateSeedInputText(Transform parent, string name, string value, TMP_FontAsset font, Color color)
        {
            var textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);

            var rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var tmp = textObject.GetComponent<TextMeshProUGUI>();
            tmp.text = value;
            tmp.font = font;
            tmp.fontSize = 20;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.color = color;
            tmp.raycastTarget = false;
            return tmp;
        }

        private static Transform FindExistingSeedInput(Transform parent)
        {
            if (parent == null)
            {
                return null;
            }

            Transform direct = parent.Find("SeedInput");
            if (direct != null)
            {
                return direct;
            }

            // Falls back to a search of all descendants, inactive ones included, so a hidden field
            // still counts as existing.
            foreach (Transform child in parent.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child.name == "SeedInput")
                {
                    return child;
                }
            }

            return null;
        }

        private static void RemoveExistingQuickLoadButtons(Transform parent)
        {
            if (parent == null)
            {
                return;
            }

            // Iterating from the end keeps the remaining indices valid while children are
            // destroyed.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (child != null && child.name.StartsWith("QuickLoadSlot_"))
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Lays buttons in a row right of sourceRect, in the space of its parent. The source's
        /// world corners are converted into that space, and each centre x is the right edge +
        /// spacing + width/2 + (width + spacing) * index. With width 60, spacing 8 and right edge
        /// 100, index 0 centres at 138 and index 1 at 206. ignoreLayout stops a parent layout group
        /// from moving the button.
        /// </summary>
        internal static void ConfigureQuickLoadRect(GameObject buttonObject, RectTransform sourceRect, int index, float width, float height, float spacing)
        {
            RectTransform rect = buttonObject.GetComponent<RectTransform>();

            if (rect == null || sourceRect == null || sourceRect.parent == null)
            {
                return;
            }

            Vector3[] corners = new Vector3[4];
            sourceRect.GetWorldCorners(corners);
            Transform target = sourceRect.parent;
            Vector3 bottomLeft = target.InverseTransformPoint(corners[0]);
            Vector3 topRight = target.InverseTransformPoint(corners[2]);
            float x = topRight.x;
            float centerY = (bottomLeft.y + topRight.y) * 0.5f;

            // Reparenting without keeping world position means localPosition below is measured in
            // the same space as the converted corners.
            rect.SetParent(target, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.localPosition = new Vector3(x + spacing + (width * 0.5f) + ((width + spacing) * index), centerY, sourceRect.localPosition.z);
            rect.localRotation = sourceRect.localRotation;
            rect.localScale = sourceRect.localScale;

            var layoutElement = buttonObject.GetComponent<LayoutElement>();

            if (layoutElement == null)
            {
                layoutElement = buttonObject.AddComponent<LayoutElement>();
            }

            layoutElement.ignoreLayout = true;
            layoutElement.preferredWidth = width;
            layoutElement.preferredHeight = height;
            layoutElement.minWidth = width;
            layoutElement.minHeight = height;
        }

        /// <summary>
        /// Reuses an existing follower and stores the parameters so that ConfigureQuickLoadRect is
        /// re-applied every frame.
        /// </summary>
        private static void ConfigureQuickLoadFollower(GameObject buttonObject, RectTransform sourceRect, int index, float width, float height, float spacing)
        {
            var follower = buttonObject.GetComponent<QuickLoadButtonLayoutFollower>();

            if (follower == null)
            {
                follower = buttonObject.AddComponent<QuickLoadButtonLayoutFollower>();
            }

            follower.sourceRect = sourceRect;
            follower.index = index;
            follower.width = width;
            follower.height = height;
            follower.spacing = spacing;
        }

        /// <summary>
        /// Tries "Presets/Load", then "Button (7)", then the first button in hierarchy order whose
        /// label matches. Newlines in labels become spaces and the text is lowercased before
        /// matching, so "New\nRun" matches "new run". Returns null if nothing matches.
        /// </summary>
        private static Transform FindQuickLoadTemplate(Transform runSettings)
        {
            var preferred = runSettings.Find("Presets/Load");

            if (preferred != null)
            {
                return preferred;
            }

            var patched = runSettings.Find("Button (7)");

            if (patched != null)
            {
                return patched;
            }

            foreach (Button button in runSettings.GetComponentsInChildren<Button>(true))
            {
                if (button == null)
                {
                    continue;
                }

                var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                string text = label != null ? label.text : string.Empty;

                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                string normalized = text.Replace("\n", " ").Trim().ToLowerInvariant();

                if (normalized.Contains("new run")
                    || normalized.Contains("continue")
                    || normalized.Contains("start"))
                {
                    return button.transform;
                }
            }

            return null;
        }

        /// <summary>
        /// Allows every load when MultiplayerCompat does not ask to block QoL loads. Otherwise it
        /// blocks by default and allows only three cases read from the slot's meta. The first is a
        /// server loading a MultiplayerHostBundle whose bundle exists. The second is an allowed
        /// host start importing a slot whose kind is missing, empty or "Singleplayer". The third is
        /// a client loading a MultiplayerClientInventory.
        /// </summary>
        public static bool ShouldBlockQuickLoad(string filename)
        {
            if (!MultiplayerCompat.ShouldBlockQoLLoads) return false;

            string metaPath = Path.Combine(SaveManager.SaveFolder, filename + ".meta");
            if (!File.Exists(metaPath)) return true; // Missing meta in a multiplayer session => likely Singleplayer

            try
            {
                string json = File.ReadAllText(metaPath);
                var meta = Newtonsoft.Json.JsonConvert.DeserializeObject<SaveMetadata>(json);

                if (MultiplayerCompat.IsServer
                    && meta?.SaveKind == "MultiplayerHostBundle"
                    && MultiplayerSaveBundle.HasBundle(SaveManager.SaveFolder, filename))
                {
                    return false; // Host can restart its unnamed MP bundle.
                }

                if (MultiplayerCompat.CanImportSingleplayerSlotAsHostStart
                    && (meta == null || string.IsNullOrEmpty(meta.SaveKind) || meta.SaveKind == "Singleplayer"))
                {
                    return false; // Host Start can import a singleplayer save as an MP source.
                }

                if (MultiplayerCompat.IsClient && meta?.SaveKind == "MultiplayerClientInventory")
                {
                    return false; // A client can ask the host to restore its MP item snapshot.
                }
            }
            catch
            {
                /* ignore read errors */
            }

            return true; // Any MP save or exception => block
        }

        /// <summary>
        /// Defaults stay for any value that can't be read, and an exception in either block only
        /// keeps them. Depth prefers a number followed by "m" in the meta LocationName, so "Layer
        /// 350 m" gives "350m", and falls back to totalTraveled from the save. Seed prefers the
        /// trimmed SeedInput, then a nonzero SeedValue. The save bytes are decompressed with
        /// SaveSystem.Unzip and scanned with regexes rather than parsed.
        /// </summary>
        private static void BuildSlotTooltip(int slotIndex, string savePath, string metaPath, bool saveExists,
            out string tipName, out string tipDesc)
        {
            tipName = "Continue";

            if (!saveExists)
            {
                tipDesc = $"No expedition data in Slot {slotIndex}.";
                return;
            }

            string depth = "unknown-depth";
            string experiment = "Unknown";
            string seed = "Unknown";
            string time = "0h00m00s";

            if (File.Exists(metaPath))
            {
                try
                {
                    var meta = JsonConvert.DeserializeObject<SaveMetadata>(File.ReadAllText(metaPath));

                    if (meta != null)
                    {
                        if (!string.IsNullOrWhiteSpace(meta.LocationName))
                        {
                            var depthMatch = Regex.Match(meta.LocationName, @"(\d+)\s*m", RegexOptions.IgnoreCase);

                            if (depthMatch.Success)
                            {
                                depth = depthMatch.Groups[1].Value + "m";
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(meta.SeedInput))
                        {
                            seed = meta.SeedInput.Trim();
                        }

                        else if (meta.SeedValue != 0)
                        {
                            seed = meta.SeedValue.ToString();
                        }

                        if (meta.SaveKind == "MultiplayerHostBundle")
                        {
                            tipName = "Continue MP Host";
                        }

                        else if (meta.SaveKind == "MultiplayerClientInventory")
                        {
                            tipName = "MP Client Save";
                        }
                    }
                }

                catch
                {
                }
            }

            try
            {
                byte[] bytes = File.ReadAllBytes(savePath);
                if (bytes.Length > 0)
                {
                    string json = SaveSystem.Unzip(bytes);
                    var depthMatch = Regex.Match(json, @"""totalTraveled"":\s*(\d+)");

                    if (depthMatch.Success && depth == "unknown-depth")
                    {
                        depth = depthMatch.Groups[1].Value + "m";
                    }

                    var experimentMatch = Regex.Match(json, @"""cId"":\s*(\d+)");

                    if (experimentMatch.Success)
                    {
                        experiment = experimentMatch.Groups[1].Value;
                    }

                    var timeMatch = Regex.Match(json, @"""runTime"":\s*([0-9.]+)");
                    // Parses with the invariant culture so "." is read as the decimal point under
                    // any locale.
                    if (timeMatch.Success
                        && float.TryParse(timeMatch.Groups[1].Value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float seconds))
                    {
                        time = FormatRuntime(seconds);
                    }
                }
            }
            catch
            {
            }

            tipDesc = $"Resume your {depth} expedition with Experiment #{experiment}.\n\nSeed: {seed}\nIn-game time: {time}";
        }

        /// <summary>
        /// Negative times count as zero, and hours do not wrap at 24, so 90061.5 s formats as
        /// "25h01m01s".
        /// </summary>
        private static string FormatRuntime(float seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(Mathf.Max(0f, seconds));
            return $"{(int)t.TotalHours}h{t.Minutes:00}m{t.Seconds:00}s";
        }
    }
}
