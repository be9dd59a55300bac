/*
 * Lets the player turn the radiation line off. The setting is one flag mirrored under two
 * PlayerPrefs keys, and either key set to 1 counts as disabled. A Harmony prefix skips
 * RadiationLine.Activate while disabled, deactivating the line if it is active. ApplyCurrentState
 * also gives the world a positive per-layer time limit when it has none: the "timelimit" run
 * setting in minutes times 60, or 3600 seconds if that is not positive. For example, 45 gives
 * 2700.
 */
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    internal static class RadlinePatcher
    {
        internal const string DisableRadlinePrefKey = "DisableRadline";
        private const string VanillaDisableRadlinePrefKey = "radlinedisable";
        private const float DefaultMaxTimePerLayerSeconds = 60f * 60f;

        private static BepInEx.Logging.ManualLogSource Logger;
        private static bool initialized;

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            // The logger is replaced on every call, but patching happens only once.
            if (initialized)
                return;

            initialized = true;
            var harmony = new HarmonyLib.Harmony("org.bepinex.plugins.qol.radline");
            harmony.PatchAll(typeof(RadlinePatcher));
        }

        internal static bool IsDisabled()
        {
            return PlayerPrefs.GetInt(DisableRadlinePrefKey, 0) == 1 ||
                   PlayerPrefs.GetInt(VanillaDisableRadlinePrefKey, 0) == 1;
        }

        internal static void SetDisabled(bool disabled)
        {
            int value = disabled ? 1 : 0;
            // Both keys are written so that they stay in agreement.
            PlayerPrefs.SetInt(DisableRadlinePrefKey, value);
            PlayerPrefs.SetInt(VanillaDisableRadlinePrefKey, value);
            PlayerPrefs.Save();
            ApplyCurrentState();
        }

        internal static void ApplyCurrentState()
        {
            bool disabled = IsDisabled();
            if (WorldGeneration.world != null && WorldGeneration.world.maxTimePerLayer <= 0f)
            {
                float configuredMaxTime = WorldGeneration.GetRunSettingFloat("timelimit") * 60f;
                WorldGeneration.world.maxTimePerLayer = configuredMaxTime > 0f ? configuredMaxTime : DefaultMaxTimePerLayerSeconds;
            }

            if (disabled && RadiationLine.line != null)
                RadiationLine.line.Deactivate();
        }

        [HarmonyPatch(typeof(RadiationLine), "Activate")]
        [HarmonyPrefix]
        private static bool RadiationLine_Activate_Prefix(RadiationLine __instance)
        {
            if (!IsDisabled())
                return true;

            if (__instance != null && __instance.active)
                __instance.Deactivate();

            // Returning false skips the original Activate.
            return false;
        }
    }
}
