/*
 * Caps the frame rate while the pre-run menu is shown and puts the player's frame-rate setting
 * back when world generation starts, through two Harmony patches. The postfix on
 * PreRunScript.Start turns off Unity vsync and calls ApplyMenuFrameRateLimit. The prefix on
 * WorldGeneration.Start then sets the target frame rate from the "framerate" setting. Both read
 * the game's Settings store rather than keeping state of their own.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Caps the frame rate on the pre-run menu and restores the configured
    /// frame rate when world generation starts.
    /// </summary>
    internal class PreGenPatcher
    {
        private const int MenuFrameRateCap = 120;
        private const int MenuVSyncFrameRateCap = 60;
        private static ManualLogSource Logger;
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            RuntimePatchRegistry.PatchAllOnce(
                "org.bepinex.plugins.qol.pregen_ui",
                typeof(PreGenPatcher),
                logger);
        }

        [HarmonyPatch(typeof(PreRunScript), "Start")]
        [HarmonyPostfix]
        private static void Start_Postfix(PreRunScript __instance)
        {
            // vSyncCount is zeroed first because Unity ignores targetFrameRate while vsync is on;
            // with the "vsync" setting true, the 60 cap below stands in for it.
            QualitySettings.vSyncCount = 0;
            ApplyMenuFrameRateLimit();
        }

        [HarmonyPatch(typeof(WorldGeneration), "Start")]
        [HarmonyPrefix]
        private static void WorldGen_Start_Prefix()
        {
            var settingInt = Settings.Get<SettingInt>("framerate");
            if (settingInt != null)
            {
                // A setting of 0 maps to -1, Unity's default uncapped target; anything else is
                // raised to at least 10, so 5 becomes 10 and 144 stays 144.
                Application.targetFrameRate = settingInt.value == 0
                    ? -1
                    : Mathf.Max(10, settingInt.value);
            }
        }

        internal static void ApplyMenuFrameRateLimit()
        {
            var vsync = Settings.Get<SettingBool>("vsync");
            if (vsync != null && vsync.value)
            {
                Application.targetFrameRate = MenuVSyncFrameRateCap;
                return;
            }

            var frameRate = Settings.Get<SettingInt>("framerate");
            if (frameRate == null)
            {
                Application.targetFrameRate = MenuFrameRateCap;
                return;
            }

            // Worked cases: vsync on gives 60; framerate 0 or no setting gives 120; 240 clamps to
            // 120; 30 stays 30; 5 rises to 10.
            if (frameRate.value == 0)
            {
                Application.targetFrameRate = MenuFrameRateCap;
                return;
            }

            Application.targetFrameRate = Mathf.Clamp(
                frameRate.value,
                10,
                MenuFrameRateCap);
        }
    }
}
