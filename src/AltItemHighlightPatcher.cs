/*
 * Gated by one read-only flag, Harmony patching makes the camera's per-frame update tick an
 * item-highlight manager created at startup; with the flag false, Initialize only stores the
 * logger.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    internal static class AltItemHighlightPatcher
    {
        private static readonly bool FeatureEnabled = false;

        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            if (!FeatureEnabled)
            {
                return;
            }

            AltItemHighlightManager.EnsureInstance("startup");

            var harmony = new Harmony("org.bepinex.plugins.qol.altitemhighlight");
            // PatchAll scans this class for Harmony attributes, so the postfix below is the patch
            // it applies.
            harmony.PatchAll(typeof(AltItemHighlightPatcher));
            Logger.LogInfo("AltItemHighlightPatcher initialized");
        }

        public static void DebugLog(string message)
        {
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        private static void PlayerCamera_Update_Postfix()
        {
            if (!FeatureEnabled)
            {
                return;
            }

            // The null-conditional skips Tick whenever EnsureInstance yields no instance.
            AltItemHighlightManager.EnsureInstance("PlayerCamera.Update postfix")?.Tick();
        }
    }
}
