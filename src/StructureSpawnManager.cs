/*
 * Stores per-structure spawn multipliers in a case-insensitive dictionary, backed by PlayerPrefs
 * keys made of "StructMult_" plus the structure name, with values kept between 0 and 3. Lookups
 * accept names as spawned: they strip the "(Clone)" suffix and match a bare name against stored
 * names that carry a path prefix such as "Structures/". Resolved values are cached, and names with
 * no stored value resolve to 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Logging;
using HarmonyLib;

namespace QoL_Unknown
{
    public static class StructureSpawnManager
    {
        /// <summary>
        /// Case-insensitive, so spawned names match stored ones regardless of letter case.
        /// </summary>
        public static readonly Dictionary<string, float> Multipliers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // Vanilla structure objectNames from WorldStatic structureList and WorldPlaceEntities
        public static readonly List<string> KnownStructures = new List<string>
        {
            // Core structures
            "LifepodStart", "Lifepod", "LifepodCollapsed", "dropcapsule",

            // Vanilla named structures
            "BioContainer",
            "Special/TutorialStructure",
            "Structures/SteelBridge",
            "Structures/CratePod",
            "Structures/MiniPod",
            "Structures/SteelThing",
            "Structures/WoodCross",
            "Structures/WoodHorizontal",
            "Structures/MedicalBuilding",
            "Structures/BrickLoot"
        };

        /// <summary>
        /// Example: "SteelBridge(Clone)" becomes "SteelBridge". With no direct entry, it matches
        /// "Structures/SteelBridge" through the suffix checks below.
        /// </summary>
        public static float GetMultiplier(string spawnedObjectName)
        {
            if (string.IsNullOrWhiteSpace(spawnedObjectName))
                return 1f;

            // Strip "(Clone)" suffix Unity appends to instantiated objects
            string cleanName = spawnedObjectName.Replace("(Clone)", "").Trim();

            // Check in-memory cache first
            if (Multipliers.TryGetValue(cleanName, out float stored))
                return stored;

            // Also try prefixed names (Structures/, Special/)
            foreach (var kvp in Multipliers)
            {
                // The first matching entry in dictionary order is the one returned.
                if (kvp.Key.EndsWith("/" + cleanName, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            }

            // The pref lookup uses the stripped name, then any known name ending in "/" plus it.
            string key = "StructMult_" + cleanName;
            // A value found under a prefixed name is cached under that prefixed name, so later
            // calls reach it through the suffix loop above.
            if (!PlayerPrefs.HasKey(key))
            {
                string prefixed = GetAllStructures().FirstOrDefault(s =>
                    s.EndsWith("/" + cleanName, StringComparison.OrdinalIgnoreCase) &&
                    PlayerPrefs.HasKey("StructMult_" + s));
                // No stored value anywhere returns 1 without caching it.
                if (prefixed == null)
                    return 1f;

                cleanName = prefixed;
                key = "StructMult_" + prefixed;
            }

            stored = NormalizeMultiplier(PlayerPrefs.GetFloat(key));
            Multipliers[cleanName] = stored;
            return stored;
        }

        /// <summary>
        /// Combines the built-in names with the compat ids; duplicates are not removed.
        /// </summary>
        public static List<string> GetAllStructures()
        {
            return KnownStructures
                .Concat(CuCoreLibSpawnCompat.GetStructureIds())
                .ToList();
        }

        public static void SetMultiplier(string name, float val)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            float normalized = NormalizeMultiplier(val);
            Multipliers[name] = normalized;
            // The normalized value is both cached and saved, so 5 is stored as 3.
            PlayerPrefs.SetFloat("StructMult_" + name, normalized);
        }

        public static void ResetMultipliers()
        {
            Multipliers.Clear();
            // Clears the whole dictionary but deletes prefs only for built-in and compat names.
            foreach (string structure in GetAllStructures())
            {
                PlayerPrefs.DeleteKey("StructMult_" + structure);
            }
        }

        public static void LoadMultipliers()
        {
            Multipliers.Clear();
            // Preloads only built-in names; other structures are resolved when first looked up.
            foreach (string structure in KnownStructures)
            {
                string key = "StructMult_" + structure;
                if (!PlayerPrefs.HasKey(key))
                    continue;

                Multipliers[structure] = NormalizeMultiplier(PlayerPrefs.GetFloat(key));
            }
        }

        private static float NormalizeMultiplier(float value)
        {
            // NaN or infinity becomes 1. Other values are clamped, so -1 becomes 0 and 5 becomes
            // 3.
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 1f;

            return Mathf.Clamp(value, 0f, 3f);
        }
    }
}
