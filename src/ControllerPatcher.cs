using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Starts the gamepad input path: makes the ControllerInputManager and adds the pad's buttons
    /// to the game's key and mouse queries through ControllerActionBridge.
    /// </summary>
    internal static class ControllerPatcher
    {
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            ControllerInputManager.Create(logger);

            var harmony = new Harmony("org.bepinex.plugins.qol.controller");
            // Patches only the attributed methods in this class.
            harmony.PatchAll(typeof(ControllerPatcher));
        }

        // Postfixes, so they also run after KeybindsPatcher's prefixes have answered a combo key.
        // The pad only adds presses: a key already reported down stays down.
        [HarmonyPatch(typeof(Input), "GetKey", new System.Type[] { typeof(KeyCode) })]
        [HarmonyPostfix]
        private static void GetKey_Postfix(KeyCode key, ref bool __result)
        {
            if (!__result) __result = ControllerActionBridge.GetKey(ControllerInputManager.CurrentState, key);
        }

        [HarmonyPatch(typeof(Input), "GetKeyDown", new System.Type[] { typeof(KeyCode) })]
        [HarmonyPostfix]
        private static void GetKeyDown_Postfix(KeyCode key, ref bool __result)
        {
            if (!__result) __result = ControllerActionBridge.GetKeyDown(ControllerInputManager.CurrentState, key);
        }

        [HarmonyPatch(typeof(Input), "GetKeyUp", new System.Type[] { typeof(KeyCode) })]
        [HarmonyPostfix]
        private static void GetKeyUp_Postfix(KeyCode key, ref bool __result)
        {
            if (!__result) __result = ControllerActionBridge.GetKeyUp(ControllerInputManager.CurrentState, key);
        }

        [HarmonyPatch(typeof(Input), "GetMouseButton", new System.Type[] { typeof(int) })]
        [HarmonyPostfix]
        private static void GetMouseButton_Postfix(int button, ref bool __result)
        {
            if (!__result) __result = ControllerActionBridge.GetMouseButton(ControllerInputManager.CurrentState, button);
        }

        [HarmonyPatch(typeof(Input), "GetMouseButtonDown", new System.Type[] { typeof(int) })]
        [HarmonyPostfix]
        private static void GetMouseButtonDown_Postfix(int button, ref bool __result)
        {
            if (!__result) __result = ControllerActionBridge.GetMouseButtonDown(ControllerInputManager.CurrentState, button);
        }

        [HarmonyPatch(typeof(Input), "GetMouseButtonUp", new System.Type[] { typeof(int) })]
        [HarmonyPostfix]
        private static void GetMouseButtonUp_Postfix(int button, ref bool __result)
        {
            if (!__result) __result = ControllerActionBridge.GetMouseButtonUp(ControllerInputManager.CurrentState, button);
        }
    }
}
