using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Adds custom pause menu quotes as extra chances alongside the game's own quotes.
    /// </summary>
    internal static class PauseMenuDialoguePatcher
    {
        private const string HarmonyId = "org.bepinex.plugins.qol_unknown.pause_menu_dialogue";
        private static ManualLogSource Logger;
        private static bool initialized;

        /// <summary>
        /// Private field read by reflection. If it is missing, Prepare keeps the patch from being
        /// applied.
        /// </summary>
        private static readonly FieldInfo PauseQuotesField = AccessTools.Field(typeof(Language), "pauseQuotes");

        private static readonly List<string> customQuotes = new List<string>
{
"There's really no hard limit to how long these pause menu names can be and to be quite honest I'm rather curious to see how far we can go. Adolphus W. Green (1844–1917) started as the Principal of the Groton School in 1864. By 1865, he became second assistant librarian - oh wait nevermind there' a limit.",
"Everything will be okay.",
"Pause and hydrate. It'll help.",
"You're almost there. Just a couple more steps."
};

        public static void Initialize(ManualLogSource logger)
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            Logger = logger;

            var harmony = new Harmony(HarmonyId);
            harmony.PatchAll(typeof(PauseMenuDialoguePatcher));
        }

        /// <summary>
        /// Harmony calls Prepare before patching this class and skips it on false, so the postfix
        /// can rely on the method and the field existing.
        /// </summary>
        private static bool Prepare()
        {
            if (AccessTools.Method(typeof(Locale), nameof(Locale.GetPauseQuote), new Type[] { typeof(string) }) == null) return false;
            if (PauseQuotesField == null) return false;
            return true;
        }

        // The original GetPauseQuote resolves its quote first; this only adds the
        // custom quotes as extra chances of being drawn, weighted against the
        // number of listed quotes for the requested type.
        [HarmonyPatch(typeof(Locale), nameof(Locale.GetPauseQuote), new Type[] { typeof(string) })]
        [HarmonyPostfix]
        private static void GetPauseQuote_Postfix(string type, ref string __result)
        {
            if (customQuotes.Count == 0 || Locale.currentLang == null) return;

            int listed = 0;
            var quotes = (Dictionary<string, List<string>>)PauseQuotesField.GetValue(Locale.currentLang);
            if (quotes.TryGetValue(type, out var list) && list != null)
            {
                listed = list.Count;
            }

            int total = listed + customQuotes.Count;
            if (total <= 0) return;

            // The upper bound is exclusive. With 20 listed quotes and 4 custom ones the roll is
            // 0..23, and 20..23 pick a custom quote, so each has a 1 in 24 chance. A type with no
            // list gives listed 0, and a custom quote is always returned.
            int roll = UnityEngine.Random.Range(0, total);

            // Rolls that land on a listed index keep the original result.
            if (roll < listed) return;

            __result = customQuotes[roll - listed];
        }
    }
}
