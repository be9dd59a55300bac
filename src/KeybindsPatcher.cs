/*
 * Sets up Harmony patches that let a keybind hold a key combination instead of a single key.
 * Initialize must run first: it stores the logger, initializes ModKeybinds, and only then applies
 * the patches. After that, Unity key-state queries, keybind labels and bind names for combo codes
 * go through KeybindCombos, while ordinary keys fall through to the game. Rebinding is always
 * handled by KeybindCombos.Capture.
 */
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QoL_Unknown
{
    internal class KeybindsPatcher
    {
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            // ModKeybinds is initialized before PatchAll, so the LoadSettings postfix cannot call
            // it before it is set up.
            ModKeybinds.Initialize(logger);

            var harmony = new Harmony("org.bepinex.plugins.qol.keybinds");
            // Passing this type applies only the patch methods declared in this class.
            harmony.PatchAll(typeof(KeybindsPatcher));
        }

        [HarmonyPatch(typeof(Settings), "LoadSettings")]
        [HarmonyPostfix]
        private static void LoadSettings_Postfix()
        {
            // This runs after every settings load, so whatever LoadSettings read is already in
            // place when defaults are checked.
            ModKeybinds.EnsureDefaultsPresent();
        }

        // Route polling of combo keys through the combo handler.
        [HarmonyPatch(typeof(Input), "GetKey", new System.Type[] { typeof(KeyCode) })]
        [HarmonyPrefix]
        private static bool GetKey_Prefix(KeyCode key, ref bool __result)
        {
            // Returning true lets Unity's own GetKey run for ordinary keys. Returning false skips
            // it and keeps the combo result.
            if (!KeybindCombos.IsCombo(key)) return true;
            __result = KeybindCombos.GetKey(key);
            return false;
        }

        [HarmonyPatch(typeof(Input), "GetKeyDown", new System.Type[] { typeof(KeyCode) })]
        [HarmonyPrefix]
        private static bool GetKeyDown_Prefix(KeyCode key, ref bool __result)
        {
            if (!KeybindCombos.IsCombo(key)) return true;
            __result = KeybindCombos.GetKeyDown(key);
            return false;
        }

        [HarmonyPatch(typeof(Input), "GetKeyUp", new System.Type[] { typeof(KeyCode) })]
        [HarmonyPrefix]
        private static bool GetKeyUp_Prefix(KeyCode key, ref bool __result)
        {
            if (!KeybindCombos.IsCombo(key)) return true;
            __result = KeybindCombos.GetKeyUp(key);
            return false;
        }

        // Keybind setting label.
        [HarmonyPatch(typeof(SettingKeybind), "GetDisplayString")]
        [HarmonyPostfix]
        private static void GetDisplayString_Postfix(SettingKeybind __instance, ref string __result)
        {
            // Only combo values get a new label. Ordinary keys keep the game's string.
            if (KeybindCombos.IsCombo(__instance.value))
                __result = KeybindCombos.Format(__instance.value);
        }

        // Keybind name for an action.
        [HarmonyPatch(typeof(KeyBinds), "GetBindName")]
        [HarmonyPrefix]
        private static bool GetBindName_Prefix(string action, ref string __result)
        {
            // The prefix receives only the action name, so it looks up the bound key to decide.
            KeyCode bind = KeyBinds.GetBind(action);
            if (!KeybindCombos.IsCombo(bind)) return true;
            __result = KeybindCombos.Format(bind);
            return false;
        }

        // Capture the new binding when rebinding.
        [HarmonyPatch(typeof(SettingsMenu), "WaitForKeyPress", new System.Type[] { typeof(SettingKeybind), typeof(TextMeshProUGUI) })]
        [HarmonyPrefix]
        private static bool WaitForKeyPress_Prefix(SettingKeybind keybind, TextMeshProUGUI txt, ref System.Collections.IEnumerator __result)
        {
            // Returning false replaces the game's coroutine for every rebind, plain keys included.
            __result = KeybindCombos.Capture(keybind, txt);
            return false;
        }
    }
}
