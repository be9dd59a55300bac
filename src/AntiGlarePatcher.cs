using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace QoL_Unknown
{
    /// <summary>
    /// Makes visual feedback less glaring.
    ///
    /// The screen-effect intensity setting scales the damage and status screen shaders (pain, frost,
    /// blur, water droplets and so on) toward their neutral values.
    ///
    /// The anti-epilepsy setting clamps jump pad light flashes, the brain flash overlay and the
    /// aberration spike of a spent sound cannon. MasterLightScale scales every 2D light.
    /// </summary>
    class AntiGlarePatcher
    {
        /// <summary>
        /// Set in Initialize before anything else runs.
        /// </summary>
        static ManualLogSource Logger;

        // light brightness settings
        public static float MasterLightScale = 100f;   // 0-100, overall light scale. 100 = no change.
        /// <summary>
        /// Only read by GetUnscaledLightValue. A recovered intensity above this, plus a small
        /// tolerance, is taken as a fresh vanilla value and not as a scaled one.
        /// </summary>
        public static float MaxLightIntensity = 1.1f;  // upper bound used when recovering a raw intensity from a scaled one
        private static float EffectsIntensity = 1f;
        /// <summary>
        /// Derived from EffectsIntensity in RecalculateFromSettings. Do not set it anywhere else.
        /// </summary>
        private static float ScreenEffectMultiplier = 1f; // 0-1, how strongly the screen shader effects show
        private const string EffectsPrefKey = "qol_video_effects";
        private const string AntiEpilepsyPrefKey = "qol_video_antiepilepsy";
        private static bool AntiEpilepsyEnabled;

        // jump pad lights are clamped to this intensity while anti-epilepsy is on
        private const float JumpPadFlashIntensity = 0.1f;

        // the brain flash overlay's alpha is clamped to this while anti-epilepsy is on
        private const float BrainFlashMaxAlpha = 0.25f;

        // once a sound cannon is spent, the camera's bonus aberration is scaled by this
        private const float SoundCannonShaderMultiplier = 0.25f;

        // opacities this close to 1 skip the shader work
        private const float FullOpacityEpsilon = 0.0005f;

        /// <summary>
        /// True only inside SweepAllLights. While it is set, the intensity prefix treats incoming
        /// values as already raw and only applies the scale.
        /// </summary>
        private static bool applyingStoredIntensity;

        #region Initialization
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            LoadSavedSettings();
            RecalculateFromSettings();

            // Patches only the static methods of this class. CameraZoomPatcher registers under its
            // own id.
            Harmony harmony = new Harmony("org.bepinex.plugins.qol.antiglare");
            harmony.PatchAll(typeof(AntiGlarePatcher));

            // Every scene load, clear the per-scene light and cannon ids and re-read the settings,
            // so the pause-menu sliders take effect the next time a level loads.
            SceneManager.sceneLoaded += (Scene s, LoadSceneMode m) =>
            {
                // Instance ids are only good for one scene, so the jump pad, raw-write and cannon
                // sets start empty for each level.
                JumpPadLightIds.Clear();
                RawNextLightSetIds.Clear();
                ProcessedSoundCannons.Clear();
                RefreshSettingsFromPrefs();
                // Lights loaded with the scene hold their serialized, unscaled intensity.
                appliedLightScale = 100f;
                // Lights already in the new scene get the current MasterLightScale. Jump pad
                // lights are registered later, after world generation.
                SweepAllLights();
            };
        }

        private static void LoadSavedSettings()
        {
            // With no key saved, effects start at full strength (1) and anti-epilepsy starts off.
            EffectsIntensity = NormalizeSliderValue(PlayerPrefs.GetFloat(EffectsPrefKey, 1f));
            AntiEpilepsyEnabled = PlayerPrefs.GetInt(AntiEpilepsyPrefKey, 0) == 1;
        }

        private static void SaveSettings()
        {
            PlayerPrefs.SetFloat(EffectsPrefKey, EffectsIntensity);
            PlayerPrefs.SetInt(AntiEpilepsyPrefKey, AntiEpilepsyEnabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        private static float NormalizeSliderValue(float raw)
        {
            // Values above 1 are read as percentages, so 75 becomes 0.75. Exactly 1 stays 1
            // (full), and negative values clamp to 0.
            if (raw > 1f) raw *= 0.01f;
            return Mathf.Clamp01(raw);
        }

        /// <summary>
        /// Pull prefs changes that happened since last check.
        /// </summary>
        private static void RefreshSettingsFromPrefs()
        {
            // If neither key was ever saved, the current in-memory values are kept.
            if (!PlayerPrefs.HasKey(EffectsPrefKey) && !PlayerPrefs.HasKey(AntiEpilepsyPrefKey))
                return;

            // Each missing key falls back to the current value, so only keys that are present can
            // change a setting.
            float newEffects = NormalizeSliderValue(PlayerPrefs.GetFloat(EffectsPrefKey, EffectsIntensity));
            bool newAntiEpilepsy = PlayerPrefs.GetInt(AntiEpilepsyPrefKey, AntiEpilepsyEnabled ? 1 : 0) == 1;

            // RecalculateFromSettings only runs when something actually changed.
            if (!Mathf.Approximately(newEffects, EffectsIntensity) || newAntiEpilepsy != AntiEpilepsyEnabled)
            {
                EffectsIntensity = newEffects;
                AntiEpilepsyEnabled = newAntiEpilepsy;
                RecalculateFromSettings();
            }
        }

        /// <summary>
        /// Both settings are independent.
        /// - Screen effects: how strongly the camera's damage and status shaders should show.
        /// - Anti-epilepsy: jump pad flashes and the brain flash get clamped.
        /// </summary>
        private static void RecalculateFromSettings()
        {
            ScreenEffectMultiplier = Mathf.Clamp01(EffectsIntensity);
        }

        // --- public api the pause menu wires its settings through ---

        public static float GetScreenEffectsIntensity() { return EffectsIntensity; }

        public static void SetScreenEffectsIntensity(float normalizedValue, bool persist = true)
        {
            // Takes either a 0-1 fraction or a 0-100 percentage.
            EffectsIntensity = NormalizeSliderValue(normalizedValue);
            RecalculateFromSettings();
            // With persist false the value applies for this session only and PlayerPrefs is left
            // untouched.
            if (persist)
            {
                PlayerPrefs.SetFloat(EffectsPrefKey, EffectsIntensity);
                PlayerPrefs.Save();
            }
        }

        public static bool GetAntiEpilepsyEnabled() { return AntiEpilepsyEnabled; }

        public static void SetAntiEpilepsyEnabled(bool enabled, bool persist = true)
        {
            AntiEpilepsyEnabled = enabled;
            RecalculateFromSettings();
            // Walks the scene's jump pads again so an enabled clamp takes hold at once, without
            // waiting for the next collision.
            RegisterJumpPadLights();
            if (persist)
            {
                PlayerPrefs.SetInt(AntiEpilepsyPrefKey, AntiEpilepsyEnabled ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        #endregion

        #region Helpers
        /// <summary>
        /// The share of the game's own screen-shader effects that should still apply.
        /// </summary>
        private static float GetScreenFxOpacity()
        {
            return Mathf.Clamp01(ScreenEffectMultiplier);
        }

        /// <summary>
        /// No post processing scaling is done here.
        /// </summary>
        private static void ApplyPostProcessingScale()
        {
        }
        #endregion

        #region screen-effect opacity (accessibility setting)

        [HarmonyPatch(typeof(PlayerCamera), "LateUpdate")]
        [HarmonyPostfix]
        static void PlayerCamera_LateUpdate_Postfix()
        {
            ApplyPostProcessingScale();
            ApplyBrainFlashOpacity(PlayerCamera.main);
        }

        /// <summary>
        /// Scales the shader values the game has just written toward their neutral values.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "HandleScreenShaders")]
        [HarmonyPostfix]
        static void PlayerCamera_HandleScreenShaders_Postfix(PlayerCamera __instance)
        {
            // This is a postfix, so it scales whatever the game wrote to the materials in this
            // call.
            ApplyPlayerCameraShaderScale(__instance);
        }

        private static void ApplyPlayerCameraShaderScale(PlayerCamera cam)
        {
            if (cam == null) return;
            float opacity = GetScreenFxOpacity();
            // At full opacity the blend would leave every value as it is, so the material reads
            // and writes are skipped.
            if (opacity >= 1f - FullOpacityEpsilon) return; // full opacity, nothing to scale

            BlendFloatToNeutralIfExists(cam.mainScreenPass, PainProperty, 0f, opacity);
            // Blood's neutral value is 1, not 0. At opacity 0.25 a value of 0.2 becomes 1 + (0.2 -
            // 1) * 0.25 = 0.8.
            BlendFloatToNeutralIfExists(cam.mainScreenPass, BloodAmountProperty, 1f, opacity);
            BlendFloatToNeutralIfExists(cam.mainScreenPass, LowOxyAmtProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.mainScreenPass, FrostAmountProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.mainScreenPass, OverheatAmountProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.mainScreenPass, BadFocusAmountProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.mainScreenPass, InsanityFxProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.mainScreenPass, DirtynessProperty, 0f, opacity);

            BlendFloatToNeutralIfExists(cam.blurPass, BlurIntensityProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.blurPass, HungerIntensityProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.blurPass, WaterAmountProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.blurPass, DropletAmountProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.blurPass, SicknessAmountProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.blurPass, InsanityProperty, 0f, opacity);

            BlendFloatToNeutralIfExists(cam.damagePass, EyeDamageProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.damagePass, BrainDamageProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.damagePass, BloodlossProperty, 0f, opacity);
            BlendFloatToNeutralIfExists(cam.damagePass, RadAmountProperty, 0f, opacity);
        }

        /// <summary>
        /// Moves a material's float property toward its neutral value by the given opacity.
        /// </summary>
        private static void BlendFloatToNeutralIfExists(Material mat, int property, float neutral, float opacity)
        {
            if (mat == null || !mat.HasProperty(property)) return;
            float value = mat.GetFloat(property);
            // Linear blend toward neutral. With neutral 0, value 0.8 and opacity 0.25, the result
            // is 0.2. Opacity 0 writes the neutral value exactly.
            mat.SetFloat(property, neutral + (value - neutral) * opacity);
        }

        /// <summary>
        /// Clamps the brain flash overlay's alpha while anti-epilepsy is on.
        /// </summary>
        private static void ApplyBrainFlashOpacity(PlayerCamera cam)
        {
            // Runs every LateUpdate, so the clamp holds even if the game raises the alpha again.
            if (!AntiEpilepsyEnabled) return;
            if (cam == null || cam.brainFlash == null) return;

            // this only ever pulls the alpha DOWN
            Color c = cam.brainFlash.color;
            if (c.a > BrainFlashMaxAlpha)
            {
                c.a = BrainFlashMaxAlpha;
                cam.brainFlash.color = c;
            }
        }
        #endregion

        #region light scaling and dimming

        /// <summary>
        /// Every Light2D goes through the intensity setter, so this is where the master light
        /// scale (0-100) applies. The raw value is recovered on write and every write is scaled
        /// from that. Jump pad lights are not scaled, only clamped while anti-epilepsy is on.
        /// </summary>
        [HarmonyPatch(typeof(Light2D), "intensity", MethodType.Setter)]
        [HarmonyPrefix]
        static void Intensity_Setter_Prefix(Light2D __instance, ref float value)
        {
            // The early out also needs appliedLightScale at 100 and no pending raw writes.
            // Otherwise a light still carrying an old scale, or a flagged jump pad write, would
            // skip its handling.
            if (!applyingStoredIntensity
                && !AntiEpilepsyEnabled
                && RawNextLightSetIds.Count == 0
                && Mathf.Approximately(MasterLightScale, 100f)
                && Mathf.Approximately(appliedLightScale, 100f))
                return; // nothing to do, leave vanilla values untouched

            int id = __instance.GetInstanceID();
            bool isJumpPadLight = JumpPadLightIds.Contains(id);

            // During a sweep the value is already raw, so it is neither recovered nor stored
            // again.
            if (!applyingStoredIntensity)
            {
                if (isJumpPadLight)
                {
                    RawNextLightSetIds.Remove(id);
                }
                else
                {
                    // Recover raw; ids flagged for a raw write take the value unchanged.
                    float raw = RawNextLightSetIds.Remove(id) ? value : GetUnscaledLightValue(id, value);
                    // Stored before scaling so later writes and sweeps can start from the vanilla
                    // value.
                    BaseIntensities[id] = raw;
                    value = raw;
                }
            }

            // jump pad flashes get clamped so the anti-epilepsy preference can dim them
            if (AntiEpilepsyEnabled && isJumpPadLight)
                value = Mathf.Min(value, JumpPadFlashIntensity);

            // Jump pad lights never get the master scale. They keep their raw value, or the clamp
            // when anti-epilepsy is on.
            if (isJumpPadLight) return;
            // With MasterLightScale 50, a raw 0.8 is written as 0.4. At 0 every non jump pad light
            // is written as 0.
            value = value * (MasterLightScale * 0.01f);
        }

        /// <summary>
        /// Undoes the master scale for a value the game may have read back from a scaled light. At
        /// scale 50, 0.4 gives 0.8. Lights with no stored base are returned unchanged.
        /// </summary>
        private static float GetUnscaledLightValue(int id, float value)
        {
            if (Mathf.Approximately(MasterLightScale, 100f) || !BaseIntensities.ContainsKey(id))
                return value;

            float scale = MasterLightScale * 0.01f;
            // Dividing by a zero scale is avoided. At scale 0 the raw value is taken as 0.
            if (Mathf.Approximately(scale, 0f))
                return 0f;

            float raw = value / scale;
            // If dividing would push the value past MaxLightIntensity, the value is kept as it is.
            // At scale 50, 0.9 would give 1.8 > 1.1, so 0.9 is treated as raw.
            if (value >= 0f && raw <= MaxLightIntensity + 0.0001f)
                return raw;

            return value;
        }

        /// <summary>
        /// Re-writes every live light to the current scale. Stored raw values are reused;
        /// otherwise the previously applied scale is divided back out.
        /// </summary>
        public static void SweepAllLights()
        {
            Light2D[] lights = Object.FindObjectsOfType<Light2D>();
            // The scale the lights carry right now. It is needed to divide it back out of lights
            // with no stored raw value.
            float oldScale = appliedLightScale * 0.01f;
            // Makes the setter prefix skip raw recovery. Each write below then only gets
            // MasterLightScale applied.
            applyingStoredIntensity = true;
            try
            {
                foreach (Light2D light in lights)
                {
                    int id = light.GetInstanceID();
                    // Jump pad lights are never scaled, so they have no raw value to restore.
                    if (JumpPadLightIds.Contains(id)) continue;
                    float raw;
                    if (BaseIntensities.ContainsKey(id))
                    {
                        raw = BaseIntensities[id];
                    }
                    else
                    {
                        // First sweep of this component; divide the applied scale back out.
                        if (Mathf.Approximately(oldScale, 0f))
                            raw = light.intensity;
                        else
                            raw = light.intensity / oldScale;
                        BaseIntensities[id] = raw;
                    }
                    // Goes through the patched setter, which multiplies by the new
                    // MasterLightScale.
                    light.intensity = raw;
                }
                // Updated only after every light is rewritten, so the divisions above all use the
                // old scale.
                appliedLightScale = MasterLightScale;
                if (Mathf.Approximately(appliedLightScale, 100f))
                    BaseIntensities.Clear(); // back at vanilla, nothing to remember
            }
            finally
            {
                // Cleared in finally so a throw partway through cannot leave every later write
                // treated as raw.
                applyingStoredIntensity = false;
            }
        }

        /// <summary>
        /// Flags the jump pad light for a raw write when the collision will flash it,
        /// and clamps the light while anti-epilepsy is on.
        /// </summary>
        [HarmonyPatch(typeof(JumpPadScript), "OnCollisionEnter2D")]
        [HarmonyPrefix]
        static void JumpPadScript_OnCollisionEnter2D_Prefix(JumpPadScript __instance, Collision2D collision)
        {
            // This runs as a prefix so the flag exists before the original method writes the flash
            // intensity. That write then skips raw recovery.
            if (WillJumpPadSetFlashLight(__instance, collision))
                RegisterRawNextJumpPadLightSet(__instance);

            // The clamp runs both before and after the original method, so the light is capped
            // whichever way the collision changes it.
            if (!AntiEpilepsyEnabled || __instance == null) return;
            ClampJumpPadLight(__instance);
        }

        [HarmonyPatch(typeof(JumpPadScript), "Start")]
        [HarmonyPostfix]
        static void JumpPadScript_Start_Postfix(JumpPadScript __instance)
        {
            RegisterJumpPadLight(__instance);
        }

        [HarmonyPatch(typeof(JumpPadScript), "OnCollisionEnter2D")]
        [HarmonyPostfix]
        static void JumpPadScript_OnCollisionEnter2D_Postfix(JumpPadScript __instance)
        {
            if (!AntiEpilepsyEnabled || __instance == null) return;
            ClampJumpPadLight(__instance);
        }

        [HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
        [HarmonyPostfix]
        static void WorldGeneration_FinishWorldGeneration_Postfix()
        {
            RegisterJumpPadLights();
        }
        #endregion

        #region sound cannon aberration
        /// <summary>
        /// Tones down the chromatic aberration spike once a sound cannon is spent,
        /// once per cannon, while anti-epilepsy is on.
        /// </summary>
        [HarmonyPatch(typeof(SoundCannon), "Update")]
        [HarmonyPostfix]
        static void SoundCannon_Update_Postfix(SoundCannon __instance)
        {
            if (!AntiEpilepsyEnabled || __instance == null) return;
            int id = __instance.GetInstanceID();
            // Only once per cannon. Otherwise the aberration would be multiplied by 0.25 again
            // every frame the cannon stays spent.
            if (ProcessedSoundCannons.Contains(id)) return;

            // If the field is missing or not a bool, the cannon is left alone.
            if (SoundCannonSpentField == null || !(SoundCannonSpentField.GetValue(__instance) is bool spent))
                return;
            if (!spent) return;

            // Marked before the camera check, so a cannon seen with no main camera is still never
            // handled again.
            ProcessedSoundCannons.Add(id); // every later frame of this cannon does nothing
            PlayerCamera cam = PlayerCamera.main;
            if (cam == null) return;

            // Example: bonus aberration 2 becomes 0.5.
            cam.bonusAbber *= SoundCannonShaderMultiplier;
        }
        #endregion

        #region helpers
        /// <summary>
        /// AccessTools.Field returns null if the field is missing. Every use checks for null first.
        /// </summary>
        private static readonly FieldInfo JumpPadLightField = AccessTools.Field(typeof(JumpPadScript), "light");
        private static readonly FieldInfo JumpPadCooldownField = AccessTools.Field(typeof(JumpPadScript), "cooldown");
        private static readonly FieldInfo SoundCannonSpentField = AccessTools.Field(typeof(SoundCannon), "spent");

        private static readonly int PainProperty = Shader.PropertyToID("_Pain");
        private static readonly int BloodAmountProperty = Shader.PropertyToID("_BloodAmount");
        private static readonly int LowOxyAmtProperty = Shader.PropertyToID("_LowOxyAmt");
        private static readonly int FrostAmountProperty = Shader.PropertyToID("_FrostAmount");
        private static readonly int OverheatAmountProperty = Shader.PropertyToID("_OverheatAmount");
        private static readonly int BadFocusAmountProperty = Shader.PropertyToID("_BadFocusAmount");
        private static readonly int InsanityFxProperty = Shader.PropertyToID("_InsanityFX");
        private static readonly int DirtynessProperty = Shader.PropertyToID("_Dirtyness");
        private static readonly int BlurIntensityProperty = Shader.PropertyToID("_BlurIntensity");
        private static readonly int HungerIntensityProperty = Shader.PropertyToID("_HungerIntensity");
        private static readonly int WaterAmountProperty = Shader.PropertyToID("_WaterAmount");
        private static readonly int DropletAmountProperty = Shader.PropertyToID("_DropletAmount");
        private static readonly int SicknessAmountProperty = Shader.PropertyToID("_SicknessAmount");
        private static readonly int InsanityProperty = Shader.PropertyToID("_Insanity");
        private static readonly int EyeDamageProperty = Shader.PropertyToID("_EyeDamage");
        private static readonly int BrainDamageProperty = Shader.PropertyToID("_BrainDamage");
        private static readonly int BloodlossProperty = Shader.PropertyToID("_Bloodloss");
        private static readonly int RadAmountProperty = Shader.PropertyToID("_RadAmount");

        // raw (vanilla) intensity per light, remembered on write
        private static readonly Dictionary<int, float> BaseIntensities = new Dictionary<int, float>();
        private static readonly HashSet<int> JumpPadLightIds = new HashSet<int>();
        private static readonly HashSet<int> RawNextLightSetIds = new HashSet<int>();
        private static readonly HashSet<int> ProcessedSoundCannons = new HashSet<int>();
        private static float appliedLightScale = 100f;

        [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
        [HarmonyPostfix]
        static void RegisterCommands_Postfix()
        {
        }

        /// <summary>
        /// Whether this collision will make the jump pad launch and flash its light.
        /// </summary>
        private static bool WillJumpPadSetFlashLight(JumpPadScript jumpPad, Collision2D collision)
        {
            // A disabled pad, a missing or kinematic rigidbody, an active cooldown or a Body on
            // the colliding object all mean no flash is expected.
            if (jumpPad == null || collision == null || jumpPad.disabled
                || collision.rigidbody == null || collision.rigidbody.isKinematic)
                return false;
            if (JumpPadCooldownField != null
                && JumpPadCooldownField.GetValue(jumpPad) is float cooldown
                && cooldown > 0f)
                return false;
            return collision.gameObject.GetComponent<Body>() == null;
        }

        private static void RegisterJumpPadLights()
        {
            JumpPadScript[] jumpPads = Object.FindObjectsOfType<JumpPadScript>();
            foreach (JumpPadScript jumpPad in jumpPads)
            {
                if (jumpPad == null) continue;
                RegisterJumpPadLight(jumpPad);
            }
        }

        private static void RegisterJumpPadLight(JumpPadScript jumpPad)
        {
            if (jumpPad == null) return;
            // Uses the pad's light field first, then a Light2D on the pad itself.
            Light2D light = JumpPadLightField != null ? JumpPadLightField.GetValue(jumpPad) as Light2D : null;
            if (light == null) light = jumpPad.GetComponent<Light2D>();
            if (light == null) return;

            // Registered even with anti-epilepsy off, so the master scale skips this light from
            // now on.
            JumpPadLightIds.Add(light.GetInstanceID());
            if (AntiEpilepsyEnabled)
                light.intensity = Mathf.Min(light.intensity, JumpPadFlashIntensity);
        }

        private static void ClampJumpPadLight(JumpPadScript jumpPad)
        {
            if (jumpPad == null) return;
            Light2D light = JumpPadLightField != null ? JumpPadLightField.GetValue(jumpPad) as Light2D : null;
            if (light == null) light = jumpPad.GetComponent<Light2D>();
            if (light == null) return;

            JumpPadLightIds.Add(light.GetInstanceID());
            // Clamps whatever the anti-epilepsy setting is. The callers check it first.
            light.intensity = Mathf.Min(light.intensity, JumpPadFlashIntensity);
        }

        private static void RegisterRawNextJumpPadLightSet(JumpPadScript jumpPad)
        {
            if (jumpPad == null) return;
            Light2D light = JumpPadLightField != null ? JumpPadLightField.GetValue(jumpPad) as Light2D : null;
            if (light == null) light = jumpPad.GetComponent<Light2D>();
            if (light == null) return;

            int id = light.GetInstanceID();
            JumpPadLightIds.Add(id);
            // Also registers the light, so the flagged write is treated as a jump pad write and
            // never scaled.
            RawNextLightSetIds.Add(id);
        }

        #endregion
    }
}
