using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QoL_Unknown
{
    /// <summary>
    /// While the setting is on, the nano-tech scanner arrow is pointed at the chip again every
    /// frame from the player's current position, so it flips once the player passes the chip.
    /// </summary>
    internal static class NanoTechScannerPatcher
    {
        /// <summary>
        /// Stored in PlayerPrefs. Only 1 enables it, and it defaults to off.
        /// </summary>
        private const string EnabledPrefKey = "NanoTechScannerRealtime";
        private static ManualLogSource Logger;
        private static bool initialized;
        /// <summary>
        /// The last position the game gave the chip indicator; null when it shows nothing.
        /// </summary>
        private static Vector2? chipPosition;
        /// <summary>
        /// True while this class re-points the indicator, so its own calls are not taken as a new
        /// position from the game.
        /// </summary>
        private static bool repointing;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            if (initialized)
                return;

            initialized = true;
            var harmony = new Harmony("org.bepinex.plugins.qol.nanotechscanner");
            harmony.PatchAll(typeof(NanoTechScannerPatcher));
            // A position from the last level must not be pointed at in the next one.
            SceneManager.sceneLoaded += (Scene s, LoadSceneMode m) => chipPosition = null;
        }

        public static bool IsEnabled()
        {
            return PlayerPrefs.GetInt(EnabledPrefKey, 0) == 1;
        }

        public static void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(EnabledPrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        [HarmonyPatch(typeof(PlayerCamera), "SetChipIndicatorPos")]
        [HarmonyPostfix]
        private static void SetChipIndicatorPos_Postfix([HarmonyArgument(0)] Vector2? position)
        {
            if (!repointing)
                chipPosition = position;
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        private static void PlayerCamera_Update_Postfix(PlayerCamera __instance)
        {
            if (chipPosition == null || !IsEnabled() || __instance == null || __instance != PlayerCamera.main || __instance.body == null)
                return;

            // The game's own call points the arrow from wherever the player is when it runs, so
            // calling it again each frame keeps the arrow current.
            repointing = true;
            try
            {
                __instance.SetChipIndicatorPos(chipPosition);
            }
            finally
            {
                repointing = false;
            }
        }
    }
}
