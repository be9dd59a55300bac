/*
 * Keeps the plugin logger and applies every Harmony patch declared on SavePanelPatcher under its
 * own id.
 */
using BepInEx.Logging;
using HarmonyLib;

namespace QoL_Unknown
{
    internal class SavePanelPatcher
    {
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.savepanel");
            harmony.PatchAll(typeof(SavePanelPatcher));
        }
    }
}
