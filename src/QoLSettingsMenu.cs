/*
 * Adds a mod settings entry to the game's pre-run main menu through Harmony patches. Each time
 * PreRunScript starts, one coroutine clones the menu's MP3 item into a clickable fruit item with a
 * dropdown panel of per-module toggles, and another marks the build tag text as modded.
 * PlayerCamera start adds a cloned "OPTION MENU" button that opens EnhancedMenuController.
 * Toggling a module that doesn't apply live records its ID in _ModulesChanged, highlights its
 * label and swaps the footer; when WorldGeneration disables all chunks, a non-empty set schedules
 * an in-game restart alert and is cleared. The dropdown panel is cached in geofruitOptionsList,
 * and its visibility lets other patches block the close action and report an active overlay.
 * Initialize must run first, since the patches are applied there.
 */
using BepInEx;
using BepInEx.Logging;
using DiscordRPC;
using DiscordRPC.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using QoL_Unknown;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using UnityEngine.EventSystems;

namespace QoL_Unknown
{
    // so we can track what is being changed (and for the "restart game" label).
    internal class QoLSettingsMenu
    {
        /// <summary>
        /// Holds IDs of non-live modules toggled an odd number of times, because a second click on
        /// the same toggle removes the ID again. It is cleared by the DisableAllChunks postfix once
        /// the alert is scheduled.
        /// </summary>
        public static HashSet<string> _ModulesChanged = new HashSet<string>();

        /// <summary>
        /// Assigned in Initialize. Every use goes through ?. so logging is silently skipped while
        /// it is null.
        /// </summary>
        private static ManualLogSource Logger;
        /// <summary>
        /// This prefix is replaced inside the build tag, so "This is a beta build (" becomes "This
        /// is a modded beta build (".
        /// </summary>
        private const string ModdedInsertToken = "This is a ";
        /// <summary>
        /// Put back on the footer whenever the set of pending changes becomes empty again.
        /// </summary>
        private const string FooterDefaultText = "Made by Alnevan\nLoading art by Dorvito\nMenu art by @SolroLia ~";
        /// <summary>
        /// Cached dropdown panel. Unity's overloaded null check makes a destroyed panel compare as
        /// null, so GetGeofruitOptionsList searches for it again.
        /// </summary>
        private static GameObject geofruitOptionsList;
        /// <summary>
        /// Frame number of the last search by name, which limits GameObject.Find to one call per
        /// frame while the panel is missing.
        /// </summary>
        private static int geofruitOptionsLookupFrame = -1;
        /// <summary>
        /// Null until SetupCustomMenu finishes. When invoked, it shows or hides the dropdown panel.
        /// </summary>
        internal static UnityAction QoLToggleAction;
        /// <summary>
        /// Module IDs that never get a toggle in the dropdown, in addition to core modules.
        /// </summary>
        private static readonly HashSet<string> GeofruitBlacklist = new HashSet<string>
        {
            "qol_ui_ctrlitemlabels",
            "qol_game_modifiers",
            "qol_ui_scroll",
            "qol_craft_uncrafted"
        };
        /// <summary>
        /// None of the patches in this class take effect until this runs. PatchAll with the class
        /// type applies every Harmony-annotated method below.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.settingsmenu");
            harmony.PatchAll(typeof(QoLSettingsMenu));
        }

        #region Menu Setup

        [HarmonyPatch(typeof(PreRunScript), "Start")]
        [HarmonyPostfix]
        static void Start_Postfix()
        {
            // This fires on every PreRunScript start. SetupCustomMenu guards against duplicates
            // itself by checking for an existing QoL_Fruit child.
            SharedCoroutineStarter.StartCoroutine(SetupCustomMenu());
            SharedCoroutineStarter.StartCoroutine(ApplyModdedBetaBuildText());
        }

        [HarmonyPatch(typeof(PlayerCamera), "Start")]
        [HarmonyPostfix]
        static void PlayerCamera_Start_Postfix(PlayerCamera __instance)
        {
            // This fires on every camera start. BuildSettingsUI returns early when there is no
            // pre-run canvas or when the button already exists.
            BuildSettingsUI();
        }

        // the "restart game!" alert. looks an awful lot like a copy of the game's code :D
        [HarmonyPatch(typeof(WorldGeneration), "DisableAllChunks")]
        [HarmonyPostfix]
        static void WorldGeneration_DisableAllChunks_Postfix() { 
            // An alert is shown only when something is pending. Clearing right after scheduling
            // gives one alert per batch of changes, and the coroutine never reads the set, so
            // clearing first is harmless.
            if (_ModulesChanged.Count > 0)
            {
                SharedCoroutineStarter.StartCoroutine(ShowRestartAlert());
                _ModulesChanged.Clear();

            }
        }

        static IEnumerator ShowRestartAlert()
        {
            // Waits 2 seconds, then polls every 3 seconds until a main camera exists, so the alert
            // is shown by the new scene's camera. It keeps polling for as long as none exists.
            yield return new WaitForSeconds(2f);
            while (PlayerCamera.main == null)
            {
                yield return new WaitForSeconds(3f);
            }
            PlayerCamera.main.DoAlert("<color=#54a5dc>Please restart the game for QoL module settings changes to take effect!", false);
        }

        private static void BuildSettingsUI()
        {
            // Without a pre-run canvas the scene is a run, so there is no menu to extend.
            if (PreRunScript.instance == null || PreRunScript.instance.mainCanvas == null)
            {
                Logger?.LogInfo("Looks like we're starting a run. Good luck!");
                return;
            }

            if (GameObject.Find("EnhancedSettingsButton") != null)
            {
                return; //because it's already there. no need to keep it.
            }

            Canvas mainCanvas = PreRunScript.instance.mainCanvas;

            // The first Button under the canvas, active or not, serves only as a visual template.
            var templateButton = mainCanvas.GetComponentInChildren<Button>(true);
            if (templateButton == null)
            {
                Logger?.LogWarning("BuildSettingsUI: No button found on canvas to clone");
                return;
            }

            Logger?.LogInfo("BuildSettingsUI: Cloning button from " + templateButton.gameObject.name);

            GameObject newButton = UnityEngine.Object.Instantiate(templateButton.gameObject, mainCanvas.transform);
            newButton.name = "EnhancedSettingsButton";

            // Anchors and pivot are set to top-left and top-centre. The button's top edge sits 100
            // units below the canvas top, its centre 150 units from the left edge, and its size is
            // 200x60.
            RectTransform rt = newButton.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(150f, -100f);
            rt.sizeDelta = new Vector2(200, 60);

            Button btn = newButton.GetComponent<Button>();
            // A fresh event drops every listener carried over from the template, so the click only
            // opens the enhanced menu.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() =>
            {
                Logger?.LogInfo("Button clicked!");
                EnhancedMenuController.Instance.OpenMenu();
            });

            var textComp = newButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (textComp != null)
            {
                // The localizer is found by type name and removed, so the clone's label keeps the
                // custom text set next.
                var localizer = textComp.GetComponent("UILocalizer");
                if (localizer != null)
                {
                    UnityEngine.Object.Destroy(localizer);
                }
                textComp.text = "OPTION\nMENU";
            }
        }

        [HarmonyPatch(typeof(AdaptiveButton), "Clicked")]
        [HarmonyPrefix]
        private static bool AdaptiveButton_Clicked_Prefix(AdaptiveButton __instance)
        {
            // Returning false skips the game's Clicked. A close-action button therefore does
            // nothing while the dropdown is visible; other actions run normally.
            if (__instance != null && __instance.action == AdaptiveButton.MenuAction.close && IsGeofruitMenuActive())
            {
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(AdaptiveButton), "overlayActive", MethodType.Getter)]
        [HarmonyPostfix]
        private static void AdaptiveButton_OverlayActive_Postfix(ref bool __result)
        {
            // Forces the overlayActive getter to true while the dropdown is visible; otherwise the
            // original result stands.
            if (IsGeofruitMenuActive())
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(PauseHandler), "TogglePause")]
        [HarmonyPrefix]
        private static bool PauseHandler_TogglePause_Prefix()
        {
            // While a SettingsMenu instance exists, the pause key closes it and the original
            // TogglePause is skipped.
            if (SettingsMenu.instance == null)
            {
                return true;
            }

            SettingsMenu.instance.Close();
            return false;
        }

        internal static void CloseGeofruitMenuIfRunSettingsActive() //asking and then closing.
        {
            // Only acts while the run-settings screen is shown. It hides the panel only if the
            // panel itself is set active.
            if (!IsRunSettingsScreenActive())
            {
                return;
            }

            GameObject optionsList = GetGeofruitOptionsList();
            if (optionsList != null && optionsList.activeSelf)
            {
                SetGeofruitMenuActive(optionsList, false);
            }
        }

        internal static bool IsGeofruitMenuActive()
        {
            GameObject optionsList = GetGeofruitOptionsList();
            // Uses activeInHierarchy, so this is also false when the QoLOptionsButton container or
            // any other ancestor is inactive. Toggling elsewhere uses activeSelf.
            return optionsList != null && optionsList.activeInHierarchy;
        }

        private static GameObject GetGeofruitOptionsList()
        {
            // While the cache is empty, the search runs at most once per frame. A found object
            // stays cached until it is destroyed.
            if (geofruitOptionsList == null && geofruitOptionsLookupFrame != Time.frameCount)
            {
                geofruitOptionsLookupFrame = Time.frameCount;
                geofruitOptionsList = GameObject.Find("QoLOptionsList");
            }

            return geofruitOptionsList;
        }

        private static void SetGeofruitMenuActive(GameObject optionsList, bool active)
        {
            if (optionsList == null)
            {
                return;
            }

            // Writing the passed object into the cache means later reads don't need to search.
            geofruitOptionsList = optionsList;
            geofruitOptionsLookupFrame = Time.frameCount;
            optionsList.SetActive(active);
        }

        private static bool IsRunSettingsScreenActive()
        {
            return PreRunScript.instance != null
                && PreRunScript.instance.runSettingsScreen != null
                && PreRunScript.instance.runSettingsScreen.activeSelf;
        }

        private static TMP_FontAsset GetGeofruitFont()
        {
            // Fonts are tried in this order and the first non-null one wins. The result can be
            // null, in which case ApplyGeofruitFont leaves the text's font unchanged.
            return FontPatcher.GetRetroPixelExtendedFont()
                ?? ResourceLookupCache.FindFontContains("Retro Pixel Extended")
                ?? ResourceLookupCache.FindFontContains("Retro Gaming Extended")
                ?? ResourceLookupCache.FindFontContains("retrogamingextended")
                ?? ResourceLookupCache.FindFontContains("Retro GamingPix");
        }

        private static void ApplyGeofruitFont(TMP_Text text, TMP_FontAsset font = null)
        {
            if (text == null)
            {
                return;
            }

            // A caller can pass a font it looked up once, as SetupCustomMenu does for every toggle
            // label, to avoid repeating the search.
            font = font ?? GetGeofruitFont();
            if (font != null)
            {
                text.font = font;
            }
        }
        
        public static void Finish()
        {
            // Called at the end of SetupCustomMenu as an extra attempt on the build tag after the
            // dropdown is built.
            TrySetModdedBetaBuildText();
        }

        private static IEnumerator ApplyModdedBetaBuildText()
        {
            // Polls once per frame for up to 5 seconds of unscaled time, so a zero timescale
            // doesn't stall it. It stops at the first success.
            float timeout = Time.unscaledTime + 5f;
            while (Time.unscaledTime < timeout)
            {
                if (TrySetModdedBetaBuildText())
                {
                    yield break;
                }

                yield return null;
            }
        }

        private static bool TrySetModdedBetaBuildText()
        {
            GlobalDark globalDark = UnityEngine.Object.FindObjectOfType<GlobalDark>();
            if (globalDark == null)
            {
                return false;
            }

            // The build tag is any TMP text under GlobalDark, active or inactive, that starts with
            // either the original or the already-modded wording.
            TMP_Text buildTagText = globalDark
                .GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(text =>
                    text != null
                    && (text.text?.StartsWith("This is a beta build (", StringComparison.Ordinal) == true
                        || text.text?.StartsWith("This is a modded beta build (", StringComparison.Ordinal) == true));
            if (buildTagText == null)
            {
                return false;
            }

            var localizer = buildTagText.GetComponent("UILocalizer");
            if (localizer != null)
            {
                UnityEngine.Object.Destroy(localizer);
            }

            string sourceText = buildTagText.text ?? string.Empty;
            // This check makes repeated calls idempotent. A second call sees " modded" and leaves
            // the text alone but still resets the alpha.
            if (!sourceText.Contains(" modded"))
            {
                buildTagText.text = sourceText.Replace(ModdedInsertToken, "This is a modded ");
            }

            Color color = buildTagText.color;
            // The alpha is set to 0.0227 on every successful call, whichever branch ran.
            color.a = 0.0227f;
            buildTagText.color = color;

            return true;
        }

        /// <summary>
        /// Returns the credits footer under the pre-run canvas, or false when there is no canvas or
        /// no match.
        /// </summary>
        private static bool TryGetFooterText(out TMP_Text footerText)
        {
            footerText = null;

            Transform canvas = PreRunScript.instance != null && PreRunScript.instance.mainCanvas != null
                ? PreRunScript.instance.mainCanvas.transform
                : null;
            if (canvas == null)
            {
                return false;
            }

            // After the footer is swapped to the restart notice it no longer contains "Dorvito",
            // so only this lookup by object name can find it again.
            var directFooter = canvas.Find("Text (TMP) (18)")?.GetComponent<TextMeshProUGUI>();
            if (directFooter != null)
            {
                footerText = directFooter;
                return true;
            }

            // Fallback search over all TMP texts, including inactive ones, under the canvas whose
            // text contains a credit name. It matches only while the footer still shows the
            // credits.
            footerText = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>(true).FirstOrDefault(tmp =>
                tmp != null
                && tmp.transform.IsChildOf(canvas)
                && !string.IsNullOrEmpty(tmp.text)
                && tmp.text.Contains("Dorvito"));

            return footerText != null;
        }

        /// <summary>
        /// so the new menu button appears over the options menu. complicated animation nonsense.
        /// </summary>
        static IEnumerator SetupCustomMenu()
        {
            Canvas mainCanvas = PreRunScript.instance != null ? PreRunScript.instance.mainCanvas : null;
            // Exits when there is no canvas, no MenuBackground, or a QoL_Fruit clone already
            // exists, so repeated PreRunScript starts build only once.
            if (mainCanvas == null) yield break;
            Transform menuBG = mainCanvas.transform.Find("MenuBackground");
            if (menuBG == null || menuBG.Find("QoL_Fruit") != null) yield break;

            // wait for PreRunScript to exist in scene
            while (UnityEngine.Object.FindObjectOfType<PreRunScript>() == null)
            {
                yield return new WaitForSeconds(0.2f);
            }

            // Waits one more frame before reading the MP3 and Experiment children.
            yield return null;

            // final grab now that it's safe
            Transform mp3 = menuBG.Find("MP3");
            Transform exp = menuBG.Find("Experiment");

            // MP3 is the template. Without it nothing below runs, so the dropdown and
            // QoLToggleAction are never created.
            if (mp3 == null) yield break;

            GameObject backQoL = UnityEngine.Object.Instantiate(mp3.gameObject, menuBG);
            backQoL.name = "QoL_Fruit";
            // Last sibling, so the clone draws over the other menu items.
            backQoL.transform.SetAsLastSibling();

            var backWrapper = backQoL.GetComponent<RectTransform>();
            var mp3Layer = mp3.GetComponent<RectTransform>();

            // Starts from MP3's current local position, then prefers the resting originalPos
            // recorded for MP3's parallax layer when one exists.
            Vector3 localPos = (mp3Layer != null) ? mp3Layer.localPosition : backWrapper.localPosition;

            var menuParallax = mainCanvas.GetComponentInChildren<MenuParallax>();

            if (menuParallax != null && mp3Layer != null)
            {
                foreach (var layer in menuParallax.parallax.layers)
                {
                    if (layer.reference == mp3Layer)
                    {
                        localPos = layer.originalPos;
                        break;
                    }
                }
            }

            backWrapper.localPosition = localPos;

            var clickableRect = backQoL.transform.Find("Clickable").GetComponent<RectTransform>();
            var textRect = backQoL.transform.Find("Text").GetComponent<RectTransform>();

            // Clickable is placed at a fixed spot, and Text sits 110 units below it at (-621,
            // -466).
            clickableRect.anchoredPosition = new Vector2(-621f, -356f);
            textRect.anchoredPosition = clickableRect.anchoredPosition + new Vector2(0, -110f);

            // geofruit
            var wrapImg = backQoL.GetComponent<Image>();
            if (wrapImg != null)
            {
                // The wrapper gets an embedded sprite and stops receiving raycasts, so pointer
                // input goes to the Clickable child.
                wrapImg.sprite = Images.Helper.LoadEmbeddedSprite("backQoL");
                wrapImg.raycastTarget = false;
            }

            var clickable = backQoL.transform.Find("Clickable");

            yield return null; // wait 1 frame

            // Strips the cloned AdaptiveButton, EventTriggers, Image and UITooltip so the clone
            // keeps none of MP3's behaviour. DestroyImmediate finishes the removal before
            // QoLMenuButton is added.
            var oldButton = clickable.GetComponent<AdaptiveButton>();
            if (oldButton != null)
                UnityEngine.Object.DestroyImmediate(oldButton);

            foreach (var trigger in clickable.GetComponents<EventTrigger>())
                UnityEngine.Object.DestroyImmediate(trigger);
            UnityEngine.Object.DestroyImmediate(clickable.GetComponent<Image>());
            UnityEngine.Object.DestroyImmediate(clickable.GetComponent<UITooltip>());

            // images nullify, hitbox still to hover.
            var clickableImg = clickable.GetComponent<Image>();
            if (clickableImg != null)
            {
                clickableImg.sprite = null;                      // no picture
                clickableImg.color = Color.clear;                // invisible
            }

            // The overlay, if present, gets its own embedded sprite and ignores raycasts. It is
            // handed to QoLMenuButton below.
            var overlayImg = backQoL.transform.Find("Overlay")?.GetComponent<Image>();
            if (overlayImg != null)
            {
                overlayImg.sprite = Images.Helper.LoadEmbeddedSprite("geofruitOverlay");
                overlayImg.raycastTarget = false;
            }

            var textTransform = backQoL.transform.Find("Text");
            TextMeshProUGUI textTMP = null;
            if (textTransform != null)
            {
                var textImg = textTransform.GetComponent<Image>();
                if (textImg != null)
                {
                    textImg.sprite = null;
                    textImg.color = Color.clear;
                }

                textTMP = textTransform.GetComponent<TextMeshProUGUI>();
                if (textTMP != null)
                {
                    var localizer = textTMP.GetComponent("UILocalizer");
                    if (localizer != null)
                    {
                        UnityEngine.Object.Destroy(localizer);
                    }

                    // Set after the localizer is removed, then given the mod font when one is
                    // found.
                    textTMP.text = "QoL\nSettings";
                    ApplyGeofruitFont(textTMP);
                }
            }

            if (clickable != null)
            {
                // QoLMenuButton receives the overlay and label references; either may be null if
                // the clone lacked that child.
                var qolBtn = clickable.gameObject.AddComponent<QoLMenuButton>();
                qolBtn.overlay = overlayImg;
                qolBtn.label = textTMP;
            }

            // menu parallax, same move scale as the experiment layer.
            if (menuParallax != null && exp != null)
            {
                var expLayer = exp.GetComponent<RectTransform>();
                // Stays 0 if the Experiment layer isn't in the parallax list, in which case the
                // fruit doesn't follow the mouse.
                float moveScale = 0f;

                foreach (var layer in menuParallax.parallax.layers)
                {
                    if (layer.reference == expLayer)
                    {
                        moveScale = layer.mouseMoveScale;
                        break;
                    }
                }

                // The new layer rests at the same localPos applied to the wrapper above.
                menuParallax.parallax.layers.Add(new MenuParallax.ParallaxLayerInfo
                {
                    reference = backWrapper,
                    mouseMoveScale = moveScale,
                    originalPos = localPos
                });
            }

            var fruitFont = GetGeofruitFont();
            // May be null. Images then keep their default sprite, because of the checks where the
            // sprite is assigned.
            var uiBlockSprite = ResourceLookupCache.FindSpriteContains("uiBlockNano"); // for the UI (Dropdown Menu)

            // dd menu
            GameObject mainContainer = new GameObject("QoLOptionsButton");
            RectTransform mainContainerRect = mainContainer.AddComponent<RectTransform>();

            mainContainerRect.SetParent(mainCanvas.transform, false);
            mainContainerRect.SetAsLastSibling();

            // The container is anchored at the canvas top-left with a top-centre pivot, placed
            // 1630 units right and 90 units down.
            mainContainerRect.anchorMax = new Vector2(0f, 1f);
            mainContainerRect.anchorMin = new Vector2(0f, 1f);
            mainContainerRect.pivot = new Vector2(0.5f, 1f);
            mainContainerRect.anchoredPosition = new Vector2(1630f, -90f);

            VerticalLayoutGroup mainContainerLayout = mainContainer.AddComponent<VerticalLayoutGroup>();
            mainContainerLayout.spacing = 15f;
            mainContainerLayout.childAlignment = TextAnchor.UpperCenter;
            // The layout and fitter size the container to its children's preferred size without
            // resizing the children.
            mainContainerLayout.childControlHeight = false;
            mainContainerLayout.childForceExpandHeight = false;
            mainContainerLayout.childControlWidth = false;
            mainContainerLayout.childForceExpandWidth = false;

            ContentSizeFitter mainContainerFitter = mainContainer.AddComponent<ContentSizeFitter>();
            mainContainerFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            mainContainerFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject optionsListObj = new GameObject("QoLOptionsList");
            // The cache is written directly so IsGeofruitMenuActive sees the panel without a name
            // search.
            geofruitOptionsList = optionsListObj;
            optionsListObj.transform.SetParent(mainContainer.transform, false);

            Image dropdownBg = optionsListObj.AddComponent<Image>();
            if (uiBlockSprite) dropdownBg.sprite = uiBlockSprite;
            dropdownBg.type = Image.Type.Sliced;
            dropdownBg.color = new Color(1f, 1f, 1f, 0.5f);

            var layoutElem = optionsListObj.AddComponent<LayoutElement>();
            // 580 equals the 550-wide row plus 15 units of padding on each side.
            layoutElem.minWidth = 580f;

            VerticalLayoutGroup ddLayout = optionsListObj.AddComponent<VerticalLayoutGroup>();
            ddLayout.childControlHeight = false;
            ddLayout.childControlWidth = false;
            ddLayout.childForceExpandHeight = false;
            ddLayout.childForceExpandWidth = false;
            ddLayout.spacing = 10f;
            ddLayout.padding = new RectOffset(15, 15, 10, 10);

            ContentSizeFitter ddFitter = optionsListObj.AddComponent<ContentSizeFitter>();
            ddFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ddFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            // loads of UI confusion lol.
            foreach (var module in QoLModuleManager.Modules)
            {
                // Core modules and blacklisted IDs get no row.
                if (module.IsCore || GeofruitBlacklist.Contains(module.ID))
                {
                    continue; //e.g. "oh no im ur module im not geofruitable."
                }

                // Each row holds a Toggle on the row object, a 32.4x32.4 box (20 × 1.62), a
                // centred 20x20 checkmark inside the box, and a 550x40 label.
                GameObject itemObj = new GameObject("Toggle_" + module.ID);
                itemObj.transform.SetParent(optionsListObj.transform, false);

                RectTransform itemRt = itemObj.AddComponent<RectTransform>();
                itemRt.sizeDelta = new Vector2(550f, 40f);

                HorizontalLayoutGroup itemLayout = itemObj.AddComponent<HorizontalLayoutGroup>();
                itemLayout.spacing = 8f;
                itemLayout.childForceExpandWidth = false;
                itemLayout.childForceExpandHeight = false;
                itemLayout.childControlHeight = false;
                itemLayout.childControlWidth = false;
                itemLayout.childAlignment = TextAnchor.MiddleLeft;
                itemLayout.padding = new RectOffset(0, 0, 4, 4);

                Toggle toggle = itemObj.AddComponent<Toggle>();

                GameObject boxBg = new GameObject("Background");
                boxBg.transform.SetParent(itemObj.transform, false);
                RectTransform boxBgRt = boxBg.AddComponent<RectTransform>();
                boxBgRt.sizeDelta = new Vector2(20f, 20f) * 1.62f;
                Image boxBgImg = boxBg.AddComponent<Image>();
                if (uiBlockSprite) boxBgImg.sprite = uiBlockSprite;
                boxBgImg.type = Image.Type.Sliced;

                GameObject checkObj = new GameObject("Checkmark");
                checkObj.transform.SetParent(boxBg.transform, false);
                RectTransform checkRt = checkObj.AddComponent<RectTransform>();
                checkRt.sizeDelta = new Vector2(20f, 20f);
                checkRt.anchorMin = new Vector2(0.5f, 0.5f);
                checkRt.anchorMax = new Vector2(0.5f, 0.5f);
                checkRt.anchoredPosition = Vector2.zero;
                Image checkImg = checkObj.AddComponent<Image>();

                toggle.targetGraphic = boxBgImg;
                toggle.graphic = checkImg;
                // isOn is set before the listener is added, so the initial state neither calls
                // SetEnabled nor marks a change.
                toggle.isOn = QoLModuleManager.IsEnabled(module.ID);

                // Copied to a local for the listener closure.
                string moduleId = module.ID;

                GameObject labelObj = new GameObject("Label");
                labelObj.transform.SetParent(itemObj.transform, false);
                RectTransform labelRt = labelObj.AddComponent<RectTransform>();
                labelRt.sizeDelta = new Vector2(550f, 40f);
                TextMeshProUGUI labelText = labelObj.AddComponent<TextMeshProUGUI>();
                ApplyGeofruitFont(labelText, fruitFont);
                labelText.fontSize = 16f;
                labelText.enableWordWrapping = false;
                labelText.text = $"{module.Name}\n<color=#aaaaaa><size=80%>{ module.Description}</size></color>";

                toggle.onValueChanged.RemoveAllListeners();
                toggle.onValueChanged.AddListener((isOn) =>
                {
                    // The setting is saved on every change. Live-applying modules need nothing
                    // further.
                    QoLModuleManager.SetEnabled(moduleId, isOn);
                    if (!module.AppliesLive)
                    {
                        // Each click flips membership. For example, the first click adds the ID
                        // and turns the name yellow; clicking back removes the ID and restores the
                        // plain label.
                        if (!_ModulesChanged.Contains(moduleId))
                        {
                            _ModulesChanged.Add(moduleId);
                            labelText.text = "<color=#FFEA00>" + module.Name + "</color>\n<color=#aaaaaa><size=80%>" + module.Description + "</size></color>";
                        }
                        else
                        {
                            labelText.text = $"{module.Name}\n<color=#aaaaaa><size=80%>{module.Description}</size></color>";
                            _ModulesChanged.Remove(moduleId);
                        }

                        if (TryGetFooterText(out var footerText))
                        {
                            // The footer shows the credits only while no module is pending;
                            // otherwise it shows the restart notice.
                            footerText.text = _ModulesChanged.Count == 0
                                ? FooterDefaultText
                                : " <color=#FFEA00>\nPlease restart your game for changes to take effect!";
                        }
                    }
                });
            }

            // The panel starts hidden once it is fully built.
            optionsListObj.SetActive(false);
            QoLToggleAction = () =>
            {
                // On the run-settings screen the action only hides the panel, never shows it.
                if (IsRunSettingsScreenActive())
                {
                    SetGeofruitMenuActive(optionsListObj, false);
                    LayoutRebuilder.ForceRebuildLayoutImmediate(mainContainer.transform as RectTransform);
                    return;
                }

                // The next state comes from the panel's own activeSelf, so each call flips it.
                bool show = !optionsListObj.activeSelf;
                if (show)
                {
                    // Before showing, closes the CustomOptionsButton dropdown if it is open and
                    // resets its label, so only one list is open at a time.
                    GameObject overlaysDropdown = GameObject.Find("CustomOptionsButton");
                    if (overlaysDropdown != null)
                    {
                        Transform overlayDropdownList = overlaysDropdown.transform.Find("dropdownOptions");
                        if (overlayDropdownList != null && overlayDropdownList.gameObject.activeSelf)
                        {
                            overlayDropdownList.gameObject.SetActive(false);

                            Transform overlayLabel = overlaysDropdown.transform.Find("CustomOptionsToggle/Label");
                            if (overlayLabel != null)
                            {
                                var labelTxt = overlayLabel.GetComponent<TextMeshProUGUI>();
                                if (labelTxt != null) labelTxt.text = "Show Options";
                            }
                        }
                    }
                }
                SetGeofruitMenuActive(optionsListObj, show);
                // An immediate rebuild updates the container's fitted size in the same frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(mainContainer.transform as RectTransform);
            };

            // geofruit
            Canvas.ForceUpdateCanvases();
            // Sizes are computed before the first display, so the container starts at its correct
            // fitted size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainContainerRect);

            // Retries the build tag now that the menu is built.
            Finish();
        }
        #endregion
    }
}
