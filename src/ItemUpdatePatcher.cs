using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Harmony patches that keep Item.Update from running without a world, and swallow its
    /// exceptions.
    /// </summary>
    internal class ItemUpdatePatcher
    {
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            
            var harmony = new Harmony("org.bepinex.plugins.qol.itemupdate");
            // Applies the prefix and finalizer declared in this class.
            harmony.PatchAll(typeof(ItemUpdatePatcher));
            
            Logger.LogInfo("ItemUpdatePatcher initialized");
        }

        // Patch Item.Update to validate before execution
        [HarmonyPatch(typeof(Item), "Update")]
        [HarmonyPrefix]
        static bool Update_Prefix(Item __instance)
        {
            // A false return skips Item.Update only for this call; the checks run again on the
            // next frame.
            try
            {
                // Skip if item is null
                if (__instance == null)
                {
                    return false; // Skip original method
                }

                // Skip if item has no transform
                if (__instance.transform == null)
                {
                    return false; // Skip original method
                }

                // Skip if world is being destroyed
                if (WorldGeneration.world == null)
                {
                    return false; // Skip original method
                }

                return true; // Allow original method to run
            }
            catch (Exception)
            {
                return false; // Skip original method on error
            }
        }

        // Additional safety patch for when Update() throws unhandled exceptions
        [HarmonyPatch(typeof(Item), "Update")]
        [HarmonyFinalizer]
        static Exception Update_Finalizer(Exception __exception)
        {
            // If there was an exception, don't re-throw it
            // This prevents the game from crashing due to unhandled exceptions in Update()
            if (__exception != null)
            {
                // The exception is discarded here and is not logged.
                return null; // Suppress the exception
            }
            // __exception is null at this point, so the finalizer always returns null.
            return __exception;
        }
    }
}
