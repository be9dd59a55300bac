using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Skips the fullscreen intro lore on every run start while the always-skip toggle is on. The
    /// toggle is kept in PlayerPrefs, so it survives restarts.
    /// </summary>
    internal class PreRunScriptPatcher
    {
        internal const string AlwaysSkipLorePrefKey = "qol.game.alwaysskiplore";
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.prerun", typeof(PreRunScriptPatcher), logger);
        }

        internal static bool AlwaysSkipLore => PlayerPrefs.GetInt(AlwaysSkipLorePrefKey, 0) == 1;

        /// <summary>
        /// Flips the toggle and returns its new state.
        /// </summary>
        public static bool ToggleAlwaysSkipLore()
        {
            bool enabled = !AlwaysSkipLore;
            PlayerPrefs.SetInt(AlwaysSkipLorePrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            return enabled;
        }

        /// <summary>
        /// The lore is a coroutine, so the postfix swaps it for an empty one before any of its
        /// body has run: the lore screen never shows and the run starts at once.
        /// </summary>
        [HarmonyPatch(typeof(PreRunScript), "ShowLore")]
        [HarmonyPostfix]
        private static void ShowLore_Postfix(ref IEnumerator __result)
        {
            if (!AlwaysSkipLore)
                return;

            Logger?.LogInfo("Skipping the intro lore.");
            __result = NoLore();
        }

        private static IEnumerator NoLore()
        {
            yield break;
        }
    }
}
