using System;
using System.Collections;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Carries the player across a drill-pod layer transition. SaveAndExit with a pod writes a
    /// save marked "qolDrillPod"; resuming it is the transition. Its cargo and CuCoreLib body
    /// state go through that save, vanilla's new-run FinishWorldGeneration is skipped, and save.sv
    /// is put back in its vanilla form once vanilla has read it.
    /// </summary>
    internal static class LayerTransitionPatcher
    {
        private static ManualLogSource Logger;
        private const string DrillPodSaveKey = "qolDrillPod";

        /// <summary>
        /// The body's pod state, taken before SaveAndExit's CreatePod consumes the cargo.
        /// </summary>
        internal sealed class DrillPodState
        {
            public bool HasCargo;
        }

        /// <summary>
        /// Set by PrepareDrillPodSave for the SaveGame that SaveAndExit runs. Cleared on the way
        /// back to the main menu.
        /// </summary>
        internal static DrillPodState PendingDrillPod;

        // The drill-pod save being resumed, from TryLoadGame until its generation finishes.
        private static JObject transitionSave;
        // Set when a transition's generation finished, until the layer's intro panel is handled.
        private static bool drillPodArrival;

        private static string DefaultSavePath =>
            Path.Combine(Application.persistentDataPath, "save.sv");

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.layertransition");
            harmony.PatchAll(typeof(LayerTransitionPatcher));
        }

        /// <summary>
        /// Only a world that leaves by pod and has a body keeps a pod state; anything else clears it.
        /// </summary>
        public static void PrepareDrillPodSave(WorldGeneration world)
        {
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            PendingDrillPod = world != null && world.doPod && body != null
                ? new DrillPodState { HasCargo = body.hasCargo }
                : null;
        }

        /// <summary>
        /// True on the one frame it closes the intro panel of a layer reached by pod, so the
        /// caller skips its own panel check that frame.
        /// </summary>
        public static bool TickDrillPodPanel(WorldGeneration world)
        {
            if (!drillPodArrival || world == null)
                return false;

            drillPodArrival = false;
            if (world.savePanel != null && world.savePanel.activeSelf)
                world.savePanel.SetActive(false);
            return true;
        }

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyPrefix]
        static void SaveGame_Prefix()
        {
            // The pod has taken the cargo by now. The body gets it back for this save, so the
            // SaveSystemPatcher postfix writes hasCargo.
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (PendingDrillPod != null && PendingDrillPod.HasCargo && body != null)
                body.hasCargo = true;
        }

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyPostfix]
        static void SaveGame_Postfix()
        {
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (PendingDrillPod == null || body == null || !File.Exists(DefaultSavePath))
                return;

            try
            {
                var root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(DefaultSavePath)));
                CuCoreLibTransitionCompat.CaptureBodyState(body, root);
                // Without CuCoreLib nothing was captured, and the file stays as written.
                if (root["CUCoreLib"] == null)
                    return;
                File.WriteAllBytes(DefaultSavePath,
                    SaveSystem.Zip(JsonConvert.SerializeObject(root, Formatting.None)));
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to store body state for the drill pod: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after SaveSystemPatcher has staged the slot as save.sv. A resumed save marked
        /// "qolDrillPod" is a transition: it is kept for the end of generation, and a copy without
        /// the mark is left for RestorePendingVanillaSave to put back after vanilla read it.
        /// </summary>
        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
        [HarmonyPrefix]
        static void TryLoadGame_Prefix()
        {
            transitionSave = null;
            drillPodArrival = false;
            if (!SaveSystem.loadedRun || !File.Exists(DefaultSavePath))
                return;

            try
            {
                var save = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(DefaultSavePath)));
                if (save[DrillPodSaveKey]?.Value<bool>() != true)
                    return;

                transitionSave = (JObject)save.DeepClone();
                save.Remove(DrillPodSaveKey);
                save.Remove("CUCoreLib");
                string recoveryPath = DefaultSavePath + ".qol-transition-" + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(recoveryPath,
                    SaveSystem.Zip(JsonConvert.SerializeObject(save, Formatting.None)));
                SaveSystemPatcher.PendingVanillaSaveRestorePath = recoveryPath;
            }
            catch (Exception ex)
            {
                transitionSave = null;
                Logger?.LogWarning("Failed to read the drill pod transition save: " + ex.Message);
            }
        }

        /// <summary>
        /// On a transition, vanilla FinishWorldGeneration is replaced with a no-op that returns
        /// null, since its new-run intro does not apply to a layer reached by pod. The layer is
        /// marked ready here instead, and the body state is restored.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.FinishWorldGeneration))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static bool FinishWorldGeneration_Prefix(WorldGeneration __instance, ref IEnumerator __result)
        {
            JObject save = transitionSave;
            if (save == null)
                return true;

            transitionSave = null;
            __instance.generatingWorld = false;
            __instance.worldExists = true;
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body != null)
                CuCoreLibTransitionCompat.RestoreBodyState(body, save);
            drillPodArrival = true;
            __result = null;
            return false;
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Start))]
        [HarmonyPostfix]
        static void WorldGeneration_Start_Postfix()
        {
            // A fresh start is never a transition.
            if (!SaveSystem.loadedRun)
            {
                transitionSave = null;
                drillPodArrival = false;
            }
        }

        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ToMainMenu))]
        [HarmonyPrefix]
        static void ToMainMenu_Prefix()
        {
            transitionSave = null;
            drillPodArrival = false;
        }
    }
}
