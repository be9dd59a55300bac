using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Autofill for spawn's first argument: every item id and every known entity and structure
    /// that resolves to something spawnable. Once slot 0 is filled, ConsoleScriptPatcher skips the
    /// game's own RegisterSpawnEntities rebuild.
    /// </summary>
    internal static class SpawnAutofill
    {
        private const string SpawnCommandName = "spawn";
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            new Harmony("org.bepinex.plugins.qol.spawnautofill").PatchAll(typeof(SpawnAutofill));
        }

        [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
        [HarmonyPostfix]
        private static void RegisterAllCommands_Postfix()
        {
            RefreshSpawnCommandAutofill();
        }

        internal static void RefreshSpawnCommandAutofill()
        {
            var command = ConsoleScript.SearchExact(SpawnCommandName);
            if (command == null)
                return;

            if (command.argAutofill == null)
                command.argAutofill = new Dictionary<int, List<string>>();

            // Only slot 0 is replaced; autofill for the other arguments is kept.
            command.argAutofill[0] = BuildSpawnAutofill();
        }

        /// <summary>
        /// Item ids come from the item database; entity and structure names count only when a
        /// prefab loads under that name, so nothing offered fails to spawn. Sorted without regard
        /// to case, each name once.
        /// </summary>
        private static List<string> BuildSpawnAutofill()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Item.GlobalItems != null)
                names.UnionWith(Item.GlobalItems.Keys);

            foreach (string name in EntitySpawnManager.GetAllEntities().Concat(StructureSpawnManager.GetAllStructures()))
            {
                if (!string.IsNullOrEmpty(name) && !names.Contains(name) && Resources.Load<GameObject>(name) != null)
                    names.Add(name);
            }

            var autofill = names.ToList();
            autofill.Sort(StringComparer.OrdinalIgnoreCase);
            Logger?.LogDebug($"Spawn autofill has {autofill.Count} names.");
            return autofill;
        }
    }
}
