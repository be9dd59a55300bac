using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Per-layer-modifier frequency multipliers, clamped to 0–5 and persisted under "LayerModMult_"
    /// plus the name. They scale each modifier's chance while the game picks a layer's modifiers,
    /// as long as the "qol_game_modifiers" module is on. Also adds the applylayermodifier command.
    /// </summary>
    internal static class LayerModifierPatcher
    {
        private const string ModuleId = "qol_game_modifiers";
        private const string PrefPrefix = "LayerModMult_";
        private const string CommandName = "applylayermodifier";

        /// <summary>
        /// The vanilla modifier names, as WorldGeneration.layerModifiers names them. The order is
        /// the index the applylayermodifier command and its autofill use.
        /// </summary>
        public static readonly List<string> ModifierNames = new List<string>
        {
            "flooded", "darkness", "infested", "unstable"
        };

        private static readonly Dictionary<string, float> Multipliers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            LoadMultipliers();
            new Harmony("org.bepinex.plugins.qol.layermodifiers").PatchAll(typeof(LayerModifierPatcher));
        }

        /// <summary>
        /// A name with no entry and no pref is picked at 1×.
        /// </summary>
        public static float GetMultiplier(string modifier)
        {
            if (string.IsNullOrWhiteSpace(modifier))
                return 1f;

            if (Multipliers.TryGetValue(modifier, out float stored))
                return stored;

            string key = PrefPrefix + modifier;
            if (!PlayerPrefs.HasKey(key))
                return 1f;

            stored = NormalizeMultiplier(PlayerPrefs.GetFloat(key));
            Multipliers[modifier] = stored;
            return stored;
        }

        public static void SetMultiplier(string modifier, float value)
        {
            if (string.IsNullOrWhiteSpace(modifier))
                return;

            float normalized = NormalizeMultiplier(value);
            Multipliers[modifier] = normalized;
            PlayerPrefs.SetFloat(PrefPrefix + modifier, normalized);
        }

        public static void ResetMultipliers()
        {
            Multipliers.Clear();
            foreach (string modifier in ModifierNames)
            {
                PlayerPrefs.DeleteKey(PrefPrefix + modifier);
            }
        }

        private static void LoadMultipliers()
        {
            Multipliers.Clear();
            foreach (string modifier in ModifierNames)
            {
                string key = PrefPrefix + modifier;
                if (PlayerPrefs.HasKey(key))
                    Multipliers[modifier] = NormalizeMultiplier(PlayerPrefs.GetFloat(key));
            }
        }

        private static float NormalizeMultiplier(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 1f;

            return Mathf.Clamp(value, 0f, 5f);
        }

        /// <summary>
        /// Scales each modifier's chance for this pick only; the finalizer puts the chances back,
        /// so the multipliers never compound from layer to layer. Example: chance 0.2 at ×2 is
        /// picked with 0.4, and ×0 never picks it. A chance never goes above 1.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "ApplyLayerModifiers")]
        [HarmonyPrefix]
        private static void ApplyLayerModifiers_Prefix(WorldGeneration __instance, out float[] __state)
        {
            __state = null;
            if (__instance == null || __instance.layerModifiers == null || !QoLModuleManager.IsEnabled(ModuleId))
                return;

            __state = new float[__instance.layerModifiers.Length];
            for (int i = 0; i < __instance.layerModifiers.Length; i++)
            {
                var modifier = __instance.layerModifiers[i];
                if (modifier == null)
                    continue;

                __state[i] = modifier.chance;
                modifier.chance = Mathf.Min(1f, modifier.chance * GetMultiplier(modifier.name));
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), "ApplyLayerModifiers")]
        [HarmonyFinalizer]
        private static void ApplyLayerModifiers_Finalizer(WorldGeneration __instance, float[] __state)
        {
            if (__state == null)
                return;

            for (int i = 0; i < __state.Length && i < __instance.layerModifiers.Length; i++)
            {
                if (__instance.layerModifiers[i] != null)
                    __instance.layerModifiers[i].chance = __state[i];
            }
        }

        [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
        [HarmonyPostfix]
        private static void RegisterAllCommands_Postfix()
        {
            if (ConsoleScript.SearchExact(CommandName) == null)
            {
                ConsoleScript.Commands.Add(new Command(
                    CommandName,
                    "Applies a layer modifier to the current layer.",
                    ApplyCommand,
                    null,
                    ("int modifier", "Index or name of the modifier")
                ));
            }

            // ConsoleScriptPatcher's own postfix may have run before the command existed.
            ConsoleScriptPatcher.RefreshApplyLayerModifierCommandAutofill();
        }

        /// <summary>
        /// args[1] is an index into ModifierNames or a modifier name. A modifier already active on
        /// the layer is not added twice.
        /// </summary>
        private static void ApplyCommand(string[] args)
        {
            if (args.Length <= 1)
                throw new Exception($"Expected at least {1} argument, but got {args.Length - 1}.");

            ConsoleHelper.CheckForWorld(ConsoleScript.instance);
            var world = WorldGeneration.world;
            if (world == null)
                return;

            string name = int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                && index >= 0 && index < ModifierNames.Count
                ? ModifierNames[index]
                : args[1];

            var modifier = Array.Find(world.layerModifiers, m => m != null && m.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (modifier == null)
                throw new Exception($"\"{args[1]}\" is not a valid layer modifier!");

            if (world.activeModifiers.Contains(modifier))
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=orange>{modifier.name} is already active on this layer.</color>");
                return;
            }

            world.activeModifiers.Add(modifier);
            Logger?.LogInfo($"Applied layer modifier {modifier.name}.");
            ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=green>Applied layer modifier {modifier.name}.</color>");
        }
    }
}
