using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Switches the line-of-sight overlay off in unchipped runs while the setting is on. While the
    /// qol_vis_los module is on, the overlay's shader is also set not to outline blocks in the dark.
    /// </summary>
    internal static class LineOfSightPatcher
    {
        internal const string DisableLineOfSightPrefKey = "DisableLineOfSight";
        private const string ModuleId = "qol_vis_los";
        private const string LineOfSightObjectName = "LineOfSight";
        private static readonly int OutlineBlocksProperty = Shader.PropertyToID("_OutlineBlocks");

        private static ManualLogSource Logger;
        private static bool initialized;
        /// <summary>
        /// Kept once found, because GameObject.Find cannot find the overlay again after it was
        /// switched off.
        /// </summary>
        private static GameObject lineOfSight;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            // The logger is refreshed on every call, but patches are applied only once.
            if (initialized)
                return;

            initialized = true;
            var harmony = new Harmony("org.bepinex.plugins.qol.lineofsight");
            harmony.PatchAll(typeof(LineOfSightPatcher));
        }

        internal static bool IsDisabled()
        {
            return PlayerPrefs.GetInt(DisableLineOfSightPrefKey, 0) == 1;
        }

        internal static void SetLineOfSightDisabled(bool disabled)
        {
            PlayerPrefs.SetInt(DisableLineOfSightPrefKey, disabled ? 1 : 0);
            PlayerPrefs.Save();
            ApplyCurrentState();
        }

        internal static void ApplyCurrentState()
        {
            // A destroyed overlay from an earlier level reads as null, so the new level's one is
            // looked up.
            if (lineOfSight == null)
                lineOfSight = GameObject.Find(LineOfSightObjectName);
            if (lineOfSight == null)
                return;

            // Only unchipped runs are changed. Turning the setting off shows the overlay again.
            if (WorldGeneration.world != null && WorldGeneration.unchipped)
                lineOfSight.SetActive(!IsDisabled());

            if (!QoLModuleManager.IsEnabled(ModuleId))
                return;

            SpriteRenderer overlay = lineOfSight.GetComponent<SpriteRenderer>();
            Material material = overlay != null ? overlay.material : null;
            // Blocks in the dark are no longer outlined; everything else the shader draws stays.
            if (material != null && material.HasProperty(OutlineBlocksProperty))
                material.SetFloat(OutlineBlocksProperty, 0f);
        }

        [HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
        [HarmonyPostfix]
        private static void WorldGeneration_FinishWorldGeneration_Postfix()
        {
            ApplyCurrentState();
        }
    }
}
