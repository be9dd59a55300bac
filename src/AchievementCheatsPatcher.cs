using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// While the setting is on, running a console command leaves the game's achievement flag as it
    /// was before the command, so achievements keep unlocking for the rest of the session.
    /// </summary>
    internal static class AchievementCheatsPatcher
    {
        /// <summary>
        /// Stored in PlayerPrefs. Only 1 enables it, and it defaults to off.
        /// </summary>
        private const string EnabledPrefKey = "KeepAchievementsWithCheats";
        private static ManualLogSource Logger;
        private static bool initialized;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            if (initialized)
                return;

            initialized = true;
            var harmony = new Harmony("org.bepinex.plugins.qol.achievementcheats");
            harmony.PatchAll(typeof(AchievementCheatsPatcher));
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

        [HarmonyPatch(typeof(ConsoleScript), "TryExecuteCommand")]
        [HarmonyPrefix]
        private static void TryExecuteCommand_Prefix(out bool __state)
        {
            __state = SteamManager.disableAchievements;
        }

        /// <summary>
        /// Achievements that were already off before the command stay off; the command itself
        /// no longer turns them off.
        /// </summary>
        [HarmonyPatch(typeof(ConsoleScript), "TryExecuteCommand")]
        [HarmonyPostfix]
        private static void TryExecuteCommand_Postfix(bool __state)
        {
            if (IsEnabled())
                SteamManager.disableAchievements = __state;
        }
    }
}
