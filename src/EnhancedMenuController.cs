/*
 * Keeps one persistent controller that reapplies the game's video and gameplay settings, scales
 * every live UI canvas, draws an optional FPS overlay and pauses play when the window loses focus.
 * Initialize creates a DontDestroyOnLoad object, hooks the focus and scene-load events and
 * installs Harmony patches, two of which call ApplyAllSettings after world generation starts and
 * after it finishes. ApplyAllSettings reads each setting from the live Settings list and either
 * applies it or mirrors it into PlayerPrefs. It then drives UI scaling, lighting, pause-on-unfocus
 * and the FPS counter. Focus state lives in static flags that Unity callbacks, per-frame polling
 * and a PlayerCamera.Update prefix all read and update.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace QoL_Unknown
{
    internal class EnhancedMenuController : MonoBehaviour
    {
        // Singleton instance
        public static EnhancedMenuController Instance;
        /// <summary>
        /// Assigned once in Initialize and null before that, which is why OpenMenu calls it through
        /// the null-conditional operator.
        /// </summary>
        private static ManualLogSource Logger;
        
        // FPS Counter variables
        private static GameObject fpsCounterObject;
        /// <summary>
        /// Both FPS counter fields are null while the overlay is off, and FpsCounterTicker checks
        /// the text for null before updating it.
        /// </summary>
        private static TextMeshProUGUI fpsCounterText;
        /// <summary>
        /// Mirrors the qol.game.pauseonunfocus setting and gates every pause request.
        /// </summary>
        private static bool pauseOnUnfocusEnabled;
        /// <summary>
        /// Set when focus is lost and kept until a pause actually takes effect or focus returns.
        /// This lets a pause that cannot happen yet, for example with no world loaded, be retried
        /// every frame.
        /// </summary>
        private static bool pendingUnfocusPause;
        /// <summary>
        /// The looked-up setting, cached together with the list it came from so the per-frame
        /// lookup is repeated only when the list changes.
        /// </summary>
        private static SettingBool cachedPauseOnUnfocusSetting;
        private static List<Setting> cachedPauseOnUnfocusSettingsList;
        /// <summary>
        /// These maps are keyed by GetInstanceID and hold each scaler's or canvas's values from the
        /// first time it was seen, so scaling always starts from that base and never compounds. For
        /// example, applying 1.2 twice to a 1920x1080 reference gives 1600x900 both times.
        /// </summary>
        private static readonly Dictionary<int, Vector2> baseReferenceResolutions = new Dictionary<int, Vector2>();
        private static readonly Dictionary<int, float> baseScaleFactors = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector3> baseCanvasScales = new Dictionary<int, Vector3>();
        private static readonly List<CanvasScaler> cachedCanvasScalers = new List<CanvasScaler>(32);
        /// <summary>
        /// Starts at -1 so the first non-forced refresh always rescans.
        /// </summary>
        private static float nextCanvasScalerRefreshTime = -1f;
        private const string UiScalePrefKey = "UIScale";
        private const float UiScaleDefault = 1f;
        private const float UiScaleMin = 0.75f;
        private const float UiScaleMax = 1.5f;
        /// <summary>
        /// A scale whose rounded percentage falls from 99 to 101 snaps to exactly the default.
        /// </summary>
        private const int UiScaleSnapMinPercent = 99;
        private const int UiScaleSnapMaxPercent = 101;
        /// <summary>
        /// Seconds between non-forced rescans for canvas scalers.
        /// </summary>
        private const float CanvasScalerCacheRefreshInterval = 2f;
        /// <summary>
        /// True after a non-default scale was applied. This lets a later call at the default still
        /// run once to restore the base values.
        /// </summary>
        private static bool hasAppliedCustomUiScale;

        // Focus tracking cache
        private static bool wasApplicationFocused = true;
        /// <summary>
        /// Stays -1 until IsApplicationFocused reads the process id the first time.
        /// </summary>
        private static int currentProcessId = -1;

        /// <summary>
        /// Win32 calls used to compare the process that owns the foreground window with this
        /// process.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern System.IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(System.IntPtr hWnd, out uint processId);

        /// <summary>
        /// Run once at load
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            // Repeated calls return here, so only one controller object, one set of event handlers
            // and one set of patches exist.
            if (Instance != null) return;

            Logger = logger;

            // Create singleton GameObject
            var go = new GameObject("EnhancedSettingsController");
            // Keeps the controller alive across scene loads, so Update and the focus messages keep
            // arriving.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<EnhancedMenuController>();

            // Static event; its handler updates the same focus flag as the instance
            // OnApplicationFocus message.
            Application.focusChanged += OnApplicationFocusChanged;

            // Apply custom UI scale when a scene loads.
            SceneManager.sceneLoaded += delegate
            {
                // Forces a cache refresh so the newly loaded scene's scalers are picked up now
                // instead of after the 2-second throttle.
                ApplyUIScale(GetSavedUiScale(), true);
            };

            // Apply harmony patches
            var harmony = new Harmony("org.bepinex.plugins.qol.enhancedsettings");
            // Patches only the attributed methods of this class: the PlayerCamera.Update prefix
            // and the two WorldGeneration postfixes.
            harmony.PatchAll(typeof(EnhancedMenuController));
        }

        /// <summary>
        /// Clamps the value to 0.75–1.5, then snaps values near 1 to 1. Examples: 0.995 rounds to
        /// 100 percent and returns 1; 1.2 stays 1.2; 2.0 becomes 1.5; 0.5 becomes 0.75.
        /// </summary>
        internal static float NormalizeUiScale(float uiScale)
        {
            float clampedScale = Mathf.Clamp(uiScale, UiScaleMin, UiScaleMax);
            int percentClamped = Mathf.RoundToInt(clampedScale * 100f);
            if (percentClamped >= UiScaleSnapMinPercent && percentClamped <= UiScaleSnapMaxPercent)
                return UiScaleDefault;
            return clampedScale;
        }

        internal static float GetSavedUiScale()
        {
            // An unset key reads as the default, which normalizes to 1.
            return NormalizeUiScale(PlayerPrefs.GetFloat(UiScalePrefKey, UiScaleDefault));
        }

        public static void ApplySavedUiScale(float uiScale)
        {
            ApplyUIScale(uiScale, true);
        }

        internal static bool IsCustomUiScaleActive()
        {
            // Exact equality works here because NormalizeUiScale returns the constant itself when
            // it snaps.
            return GetSavedUiScale() != UiScaleDefault;
        }

        internal static bool NeedsScreenSpaceUiCompatibility()
        {
            return IsCustomUiScaleActive();
        }

        public static void ApplyAllSettings()
        {
            // Runs first so that the mod's own setting ids exist in the live list before the
            // Settings.Get calls below.
            ModOptionsMenu.EnsureRegisteredDefinitionsInLiveSettings(true, true);

            var fpsSetting = Settings.Get<SettingInt>("framerate");
            if (fpsSetting != null)
            {
                fpsSetting.Apply();
                // With no world loaded, the menu frame-rate limit is applied on top of the value
                // just set.
                if (WorldGeneration.world == null)
                {
                    PreGenPatcher.ApplyMenuFrameRateLimit();
                }
            }

            var uiScaleSetting = Settings.Get<SettingFloat>("qol.video.uiscale");
            // The live setting wins, and the saved pref is the fallback. The raw value is written
            // back, and GetSavedUiScale normalizes it when read.
            float uiScale = uiScaleSetting?.value ?? GetSavedUiScale();
            PlayerPrefs.SetFloat(UiScalePrefKey, uiScale);
            ApplyUIScale(uiScale, true);

            var vsyncSetting = Settings.Get<SettingBool>("vsync");
            if (vsyncSetting != null) vsyncSetting.Apply();

            var pixelateSetting = Settings.Get<SettingBool>("pixelate");
            if (pixelateSetting != null) pixelateSetting.Apply();

            var brightnessSetting = Settings.Get<SettingFloat>("brightness");
            if (brightnessSetting != null) brightnessSetting.Apply();

            var shakeSetting = Settings.Get<SettingFloat>("screenshake");
            if (shakeSetting != null) shakeSetting.Apply();

            var lineCountSetting = Settings.Get<SettingInt>("lineofsightcount");
            if (lineCountSetting != null) lineCountSetting.Apply();

            var glareSetting = Settings.Get<SettingFloat>("qol.video.intensity");
            // Without a setting or a saved pref this gives 100. A value of 250 is stored and
            // applied as 200.
            AntiGlarePatcher.MasterLightScale = Mathf.Clamp(glareSetting?.value ?? PlayerPrefs.GetFloat("LightIntensity", 100f), 0f, 200f);
            PlayerPrefs.SetFloat("LightIntensity", AntiGlarePatcher.MasterLightScale);
            AntiGlarePatcher.SweepAllLights();

            var effectsSetting = Settings.Get<SettingFloat>("qol.video.effects");
            if (effectsSetting != null)
            {
                AntiGlarePatcher.SetScreenEffectsIntensity(effectsSetting.value, true);
            }

            var antiEpilepsySetting = Settings.Get<SettingBool>("qol.video.antiepilepsy");
            if (antiEpilepsySetting != null)
            {
                AntiGlarePatcher.SetAntiEpilepsyEnabled(antiEpilepsySetting.value, true);
            }

            var pauseOnUnfocusSetting = Settings.Get<SettingBool>("qol.game.pauseonunfocus");
            // A missing setting counts as disabled.
            SetPauseOnUnfocusEnabled(pauseOnUnfocusSetting != null && pauseOnUnfocusSetting.value);

            // Each mirror copies a live value into a PlayerPrefs key. If the setting is missing,
            // the existing pref is left untouched.
            MirrorBoolSettingToPlayerPrefs("qol.game.v6ilmenite", "UseV6IlmeniteWorldgen");
            MirrorBoolSettingToPlayerPrefs("qol.game.skipexitanimation", "Setting_SkipExitAnimation");
            MirrorBoolSettingToPlayerPrefs("qol.game.minigameqol", "Setting_Minigame_QoL");
            MirrorBoolSettingToPlayerPrefs("qol.game.skillallocation", "Setting_SkillPointAllocation");
            MirrorIntSettingToPlayerPrefs("qol.game.skillallocation.str", "StartSTR");
            MirrorIntSettingToPlayerPrefs("qol.game.skillallocation.res", "StartRES");
            MirrorIntSettingToPlayerPrefs("qol.game.skillallocation.int", "StartINT");

            // Line-of-sight and radline changes apply only with a world loaded. ApplyCurrentState
            // runs even if both settings are missing.
            if (WorldGeneration.world != null)
            {
                var losSetting = Settings.Get<SettingBool>("qol.game.disablelineofsight");
                if (losSetting != null)
                {
                    LineOfSightPatcher.SetLineOfSightDisabled(losSetting.value);
                }

                var radlineSetting = Settings.Get<SettingBool>("qol.game.disableradline");
                if (radlineSetting != null)
                {
                    RadlinePatcher.SetDisabled(radlineSetting.value);
                }

                RadlinePatcher.ApplyCurrentState();
            }

            var fpsCounterSetting = Settings.Get<SettingBool>("qol.video.fpscounter");
            // Falls back to the stored flag, then writes the result back so the pref always
            // matches what is shown.
            bool fpsCounterEnabled = fpsCounterSetting != null ? fpsCounterSetting.value : PlayerPrefs.GetInt("ShowFPSCounter", 0) == 1;
            PlayerPrefs.SetInt("ShowFPSCounter", fpsCounterEnabled ? 1 : 0);
            SetFpsCounterEnabledStatic(fpsCounterEnabled);
        }

        private static void MirrorBoolSettingToPlayerPrefs(string settingId, string prefKey)
        {
            SettingBool setting = Settings.Get<SettingBool>(settingId);
            if (setting != null)
                PlayerPrefs.SetInt(prefKey, setting.value ? 1 : 0);
        }

        private static void MirrorIntSettingToPlayerPrefs(string settingId, string prefKey)
        {
            SettingInt setting = Settings.Get<SettingInt>(settingId);
            if (setting == null)
                return;

            // A negative value removes the key instead of storing it.
            if (setting.value < 0)
                PlayerPrefs.DeleteKey(prefKey);
            else
                PlayerPrefs.SetInt(prefKey, setting.value);
        }

        /// <summary>
        /// Enabling the feature while unfocused marks a pending pause for the next poll. Recording
        /// the current focus keeps polling from seeing a false focus loss.
        /// </summary>
        public static void SetPauseOnUnfocusEnabled(bool enabled)
        {
            pauseOnUnfocusEnabled = enabled;
            bool focused = IsApplicationFocused();
            pendingUnfocusPause = enabled && !focused;
            wasApplicationFocused = focused;
        }

        private void Update()
        {
            // Syncs every frame, so toggling the setting in a menu takes effect without a call to
            // ApplyAllSettings.
            SyncPauseOnUnfocusSetting();
            if (!pauseOnUnfocusEnabled)
                return;

            HandleApplicationFocusPolling();
        }

        private static SettingBool GetPauseOnUnfocusSetting()
        {
            // Looks the setting up again only when Settings.settings is a different list or is
            // null; otherwise the cached result is reused each frame.
            if (!ReferenceEquals(cachedPauseOnUnfocusSettingsList, Settings.settings) || Settings.settings == null)
            {
                cachedPauseOnUnfocusSetting = Settings.Get<SettingBool>("qol.game.pauseonunfocus");
                cachedPauseOnUnfocusSettingsList = Settings.settings;
            }

            return cachedPauseOnUnfocusSetting;
        }

        /// <summary>
        /// This Unity message, the static focusChanged handler and per-frame polling can each
        /// report a focus loss. RequestPauseForApplicationUnfocus ignores them while the feature is
        /// off.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            wasApplicationFocused = hasFocus;
            if (!hasFocus)
                RequestPauseForApplicationUnfocus();
        }

        /// <summary>
        /// Unity reporting a pause is treated the same as losing focus.
        /// </summary>
        private void OnApplicationPause(bool pauseStatus)
        {
            if (pauseStatus)
                RequestPauseForApplicationUnfocus();
        }

        private static void OnApplicationFocusChanged(bool hasFocus)
        {
            wasApplicationFocused = hasFocus;
            if (!hasFocus)
                RequestPauseForApplicationUnfocus();
        }

        private static void SyncPauseOnUnfocusSetting()
        {
            SettingBool setting = GetPauseOnUnfocusSetting();
            if (setting != null && pauseOnUnfocusEnabled != setting.value)
                SetPauseOnUnfocusEnabled(setting.value);
        }

        /// <summary>
        /// Only a change from focused to unfocused requests a pause. Being focused clears any
        /// pending pause, so focus that returns before a pause was possible cancels it.
        /// </summary>
        private static void HandleApplicationFocusPolling()
        {
            bool focused = IsApplicationFocused();
            bool focusLost = wasApplicationFocused && !focused;
            wasApplicationFocused = focused;

            if (focusLost)
                RequestPauseForApplicationUnfocus();
            else if (focused)
                pendingUnfocusPause = false;

            // Retries every polled frame until the pause takes effect or focus returns.
            if (pendingUnfocusPause)
                PauseForApplicationUnfocus();
        }

        /// <summary>
        /// Checks whether the foreground window belongs to this process. It falls back to
        /// Application.isFocused when there is no foreground window or the interop call throws.
        /// </summary>
        private static bool IsApplicationFocused()
        {
            try
            {
                if (currentProcessId < 0)
                    currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;

                IntPtr foreground = GetForegroundWindow();
                if (foreground == IntPtr.Zero)
                    return Application.isFocused;

                uint foregroundPid;
                GetWindowThreadProcessId(foreground, out foregroundPid);
                // Both sides are widened to long, so the unsigned pid compares correctly with the
                // int process id.
                return (long)foregroundPid == currentProcessId;
            }
            catch (Exception)
            {
                return Application.isFocused;
            }
        }

        private static void RequestPauseForApplicationUnfocus()
        {
            // Does nothing while the feature is off, so focus events received before it is enabled
            // leave nothing pending.
            if (!pauseOnUnfocusEnabled)
                return;

            pendingUnfocusPause = true;
            PauseForApplicationUnfocus();
        }

        private static void PauseForApplicationUnfocus()
        {
            // Pauses only when a world, player camera and pause handler exist and the game is not
            // already paused. Otherwise the pending flag stays set for a retry.
            if (!pauseOnUnfocusEnabled || PauseHandler.main == null || PauseHandler.paused || PlayerCamera.main == null || WorldGeneration.world == null)
                return;

            PauseHandler.main.isPaused = true;
            // The pending flag is cleared only if the static paused state reads true after the
            // request; otherwise it is kept.
            if (PauseHandler.paused)
                pendingUnfocusPause = false;
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPrefix]
        private static void PlayerCamera_Update_Prefix()
        {
            // Runs before every PlayerCamera.Update. If the setting is on and the window is
            // unfocused and unpaused, it sets the enabled flag directly, without touching the
            // focus snapshot, and requests a pause.
            SettingBool setting = GetPauseOnUnfocusSetting();
            if (setting == null || !setting.value || PauseHandler.paused || wasApplicationFocused)
                return;

            pauseOnUnfocusEnabled = true;
            RequestPauseForApplicationUnfocus();
        }

        public static void SetFpsCounterEnabledStatic(bool enabled)
        {
            // Creation is skipped if the overlay exists, and destruction does nothing if there is
            // none.
            if (enabled)
                CreateFpsCounter();
            else
                DestroyFpsCounter();
        }

        public void OpenMenu()
        {
            Logger?.LogInfo("OpenMenu called");
            // Looks the canvas up by its hierarchy path and logs a warning if it is absent.
            Transform canvas = GameObject.Find("Main Camera/Canvas")?.transform;
            if (canvas != null)
            {
                Logger?.LogInfo("Canvas found, opening SettingsMenu");
                SettingsMenu.OpenMenu(canvas);
            }
            else
            {
                Logger?.LogWarning("Canvas not found");
            }
        }

        private static void RefreshCanvasScalerCache(bool forceRefresh = false)
        {
            // Uses unscaled time, so throttling still advances while timeScale is 0 during a
            // pause.
            float now = Time.unscaledTime;
            if (!forceRefresh && now < nextCanvasScalerRefreshTime)
                return;

            nextCanvasScalerRefreshTime = now + CanvasScalerCacheRefreshInterval;
            cachedCanvasScalers.Clear();

            // FindObjectsOfTypeAll also returns assets and inactive objects. The scene check below
            // drops assets, but inactive objects in loaded scenes are kept.
            CanvasScaler[] allScalers = Resources.FindObjectsOfTypeAll<CanvasScaler>();
            for (int i = 0; i < allScalers.Length; i++)
            {
                CanvasScaler scaler = allScalers[i];
                if (scaler == null || scaler.gameObject == null)
                    continue;

                // Ignore prefab assets/scenes that are not actively loaded.
                if (!scaler.gameObject.scene.IsValid())
                    continue;

                cachedCanvasScalers.Add(scaler);
            }
        }

        private static void ApplyUIScale(float uiScale, bool forceRefresh = false)
        {
            float clampedScale = NormalizeUiScale(uiScale);
            // A small tolerance treats float noise around 1 as the default.
            bool useCustomScale = Mathf.Abs(clampedScale - UiScaleDefault) > 0.0005f;

            if (!useCustomScale && !hasAppliedCustomUiScale)
            {
                // Defaults stay vanilla and avoid scanning UI every scene load.
                return;
            }

            RefreshCanvasScalerCache(forceRefresh);
            // Iterates backwards so RemoveAt skips no entries. Destroyed scalers compare equal to
            // null through Unity's overloaded equality.
            for (int i = cachedCanvasScalers.Count - 1; i >= 0; i--)
            {
                CanvasScaler scaler = cachedCanvasScalers[i];
                if (scaler == null || scaler.gameObject == null || !scaler.gameObject.scene.IsValid())
                {
                    cachedCanvasScalers.RemoveAt(i);
                    continue;
                }

                int key = scaler.GetInstanceID();
                if (scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize)
                {
                    if (!baseReferenceResolutions.TryGetValue(key, out Vector2 baseReferenceResolution))
                    {
                        baseReferenceResolution = scaler.referenceResolution;
                        baseReferenceResolutions[key] = baseReferenceResolution;
                    }

                    // A zero or negative base resolution is left untouched.
                    if (baseReferenceResolution.x > 0 && baseReferenceResolution.y > 0)
                    {
                        // Dividing shrinks the reference resolution, so the UI renders larger. At
                        // 1.2, 1920x1080 becomes 1600x900; at 0.75 it becomes 2560x1440.
                        Vector2 desiredReferenceResolution = useCustomScale
                            ? baseReferenceResolution / clampedScale
                            : baseReferenceResolution;

                        // Writes only when the value differs, so an unchanged scaler is not
                        // assigned again.
                        if ((scaler.referenceResolution - desiredReferenceResolution).sqrMagnitude > 0.0001f)
                            scaler.referenceResolution = desiredReferenceResolution;
                    }
                }
                else
                {
                    if (!baseScaleFactors.TryGetValue(key, out float baseScaleFactor))
                    {
                        baseScaleFactor = scaler.scaleFactor;
                        baseScaleFactors[key] = baseScaleFactor;
                    }

                    // Non-screen-size modes multiply the scale factor instead; a base of 1 at 1.25
                    // becomes 1.25.
                    float desiredScaleFactor = useCustomScale ? baseScaleFactor * clampedScale : baseScaleFactor;
                    if (Mathf.Abs(scaler.scaleFactor - desiredScaleFactor) > 0.0001f)
                        scaler.scaleFactor = desiredScaleFactor;
                }
            }

            // The player camera's main canvas is also scaled through its transform's localScale,
            // from its own stored base.
            Canvas playerCanvas = PlayerCamera.main?.mainCanvas;
            if (playerCanvas != null)
            {
                int key = playerCanvas.GetInstanceID();
                if (!baseCanvasScales.TryGetValue(key, out Vector3 baseScale))
                {
                    baseScale = playerCanvas.transform.localScale;
                    baseCanvasScales[key] = baseScale;
                }

                Vector3 desiredScale = useCustomScale ? (baseScale * clampedScale) : baseScale;
                if ((playerCanvas.transform.localScale - desiredScale).sqrMagnitude > 0.000001f)
                    playerCanvas.transform.localScale = desiredScale;
            }

            // Records whether a custom scale is now in effect, so a later default call can restore
            // the base values.
            hasAppliedCustomUiScale = useCustomScale;
        }

        /// <summary>
        /// Lives on the overlay object and measures FPS by counting frames over intervals of at
        /// least half a second of unscaled time.
        /// </summary>
        private sealed class FpsCounterTicker : MonoBehaviour
        {
            private float timer = 0f;
            private int frameCount = 0;
            private const float UpdateInterval = 0.5f;

            private void Update()
            {
                if (fpsCounterText == null) return;

                frameCount++;
                timer += Time.unscaledDeltaTime;

                if (timer >= UpdateInterval)
                {
                    // For example, 30 frames in 0.5 s gives 60 (green), and 20 frames in 0.52 s
                    // gives about 38 (yellow).
                    float fps = frameCount / timer;
                    fpsCounterText.text = $"FPS: {fps:F0}";
                    
                    // Color code based on performance
                    if (fps >= 50f) fpsCounterText.color = Color.green;
                    else if (fps >= 29f) fpsCounterText.color = Color.yellow;
                    else fpsCounterText.color = Color.red;

                    frameCount = 0;
                    timer = 0f;
                }
            }
        }

        private static void CreateFpsCounter()
        {
            // Returns if the overlay already exists, so repeated enables build it only once.
            if (fpsCounterObject != null) return;

            fpsCounterObject = new GameObject("QoL_FPSCounter");
            UnityEngine.Object.DontDestroyOnLoad(fpsCounterObject);

            var canvas = fpsCounterObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 10000;

            var canvasScaler = fpsCounterObject.AddComponent<CanvasScaler>();
            canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Uses the same screen-size scaling as other canvases, so ApplyUIScale below resizes
            // the counter too.
            canvasScaler.referenceResolution = new Vector2(1920f, 1080f);

            fpsCounterObject.AddComponent<GraphicRaycaster>();
            fpsCounterObject.AddComponent<FpsCounterTicker>();

            GameObject textObj = new GameObject("FPSText");
            textObj.transform.SetParent(fpsCounterObject.transform, false);

            var rectTransform = textObj.AddComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(1f, 1f);
            rectTransform.anchorMax = new Vector2(1f, 1f);
            rectTransform.pivot = new Vector2(1f, 1f);
            // Pinned 18 units left and 10 units down from the top-right corner, measured against
            // the 1920x1080 reference.
            rectTransform.anchoredPosition = new Vector2(-18f, -10f);
            rectTransform.sizeDelta = new Vector2(150f, 30f);

            fpsCounterText = textObj.AddComponent<TextMeshProUGUI>();
            fpsCounterText.text = "FPS: --";
            fpsCounterText.fontSize = 18;
            fpsCounterText.alignment = TextAlignmentOptions.TopRight;
            fpsCounterText.color = Color.white;
            fpsCounterText.raycastTarget = false;
            fpsCounterText.font = FontPatcher.GetRetroGamingFont();
            fpsCounterText.outlineWidth = 0.2f;
            fpsCounterText.outlineColor = Color.black;

            var uiScaleSetting = Settings.Get<SettingFloat>("qol.video.uiscale");
            // Forces a refresh so the new scaler enters the cache and immediately gets the current
            // scale.
            ApplyUIScale(uiScaleSetting?.value ?? GetSavedUiScale(), true);
        }

        private static void DestroyFpsCounter()
        {
            if (fpsCounterObject != null)
            {
                // Destroy is deferred to the end of the frame. Clearing the references now lets
                // CreateFpsCounter build a new overlay right away.
                UnityEngine.Object.Destroy(fpsCounterObject);
                fpsCounterObject = null;
                fpsCounterText = null;
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
        [HarmonyPostfix]
        private static void FinishWorldGeneration_Postfix()
        {
            // Reapplies everything once generation finishes, when the world-only branches can run.
            ApplyAllSettings();
        }

        [HarmonyPatch(typeof(WorldGeneration), "Start")]
        [HarmonyPostfix]
        private static void WorldGeneration_Start_Postfix()
        {
            // Also runs at WorldGeneration.Start, when the world may still be null and those
            // branches are skipped.
            ApplyAllSettings();
        }
    }
}
