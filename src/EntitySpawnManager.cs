/*
 * Stores per-entity spawn multipliers in a case-insensitive dictionary, backed by PlayerPrefs keys
 * made of "SpawnMult_" plus the entity name. LoadMultipliers preloads the built-in names, and
 * GetMultiplier fills in any other name on first request. SetMultiplier and ResetMultipliers
 * update both the dictionary and PlayerPrefs. Stored values are kept finite and between 0 and 10,
 * where 1 means unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    public static class EntitySpawnManager
    {
        /// <summary>
        /// Lookups ignore case, so "CaveTicks" and "caveticks" share one entry.
        /// </summary>
        public static readonly Dictionary<string, float> Multipliers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names are used as the spawn code receives them, with mixed case and "Special/" prefixes
        /// kept.
        /// </summary>
        public static readonly List<string> KnownEntities = new List<string>
        {
            "glowplant", "stoneplant", "ceilingrye", "medcrate", "containercrate", "foodbox",
            "spikestabber", "shadecrawler", "corpse", "animalcorpse", "drillpod", "barbedwirefence",
            "beartrap", "CaveTicks", "geyser", "jumppad", "bandage", "droppings", "fleshchunk",
            "geotree", "mushplant", "leadbush", "cactus", "sandrose", "drybush",
            "brownshroom", "stalagmite", "landmine", "spentfuel", "soundcannon", "plantiation",
            "coil", "wallbiter", "oilpipe", "turret", "stalactite",
            "Special/sandvinehook", "Special/sandvinerope",
            "rag", "thornbackyoung", "overgrowntick", "caveticks", "thornbackelder", "browncap",
            "bananaplant", "grabberplant", "skullcrusher", "wallflower", "LifepodStart",
            "Special/wallholes", "minibarrel", "experimentflesh", "internalorgans", "lifepodchest",
            "LoreNote", "dropcapsule", "drillpodbroken", "BloodCrystal", "SoothingCrystal",
            "ReliefCrystal", "TurbulentCrystal", "OxygenCrystal", "EmissiveCrystal",
            "DigestionCrystal", "hydreed", "fan", "pop", "heatfern", "frigiant", "spaceheater",
            "icestalagmite", "snowstrider", "gunmine", "mushroomtree", "glowshroom",
            "mushroomdropper", "bouncecap", "fungalibungali", "mushroomplatform", "sidestabber",
            "sidestabberflip", "sawblade", "grabbershroom", "corecrystal", "piston", "pistonright",
            "pistonleft", "bloodsuckerden", "laserdrone", "lavalamp", "coldpuff", "spicevine",
            "spicevineceiling", "stalagmitedark", "lavageyser", "ceilingturret", "mushlight",
            "crimsonbush", "crimsontree", "pussack", "radbarrel", "antirad"
        };

        /// <summary>
        /// Checks the dictionary first, then PlayerPrefs, and caches a found value. A missing pref
        /// returns 1 without caching, so a value saved later is still seen.
        /// </summary>
        public static float GetMultiplier(string entityName)
        {
            if (string.IsNullOrWhiteSpace(entityName))
                return 1f;

            if (Multipliers.TryGetValue(entityName, out float stored))
                return stored;

            string key = "SpawnMult_" + entityName;
            if (!PlayerPrefs.HasKey(key))
                return 1f;

            stored = NormalizeMultiplier(PlayerPrefs.GetFloat(key));
            Multipliers[entityName] = stored;
            return stored;
        }

        /// <summary>
        /// Combines the built-in names with the compat ids; duplicates are not removed.
        /// </summary>
        public static List<string> GetAllEntities()
        {
            return KnownEntities
                .Concat(CuCoreLibSpawnCompat.GetBuildingEntityIds())
                .ToList();
        }

        public static void SetMultiplier(string entityName, float multiplier)
        {
            if (string.IsNullOrWhiteSpace(entityName))
                return;

            float normalized = NormalizeMultiplier(multiplier);
            Multipliers[entityName] = normalized;
            // The normalized value is both cached and saved, so 15 is stored as 10.
            PlayerPrefs.SetFloat("SpawnMult_" + entityName, normalized);
        }

        public static void ResetMultipliers()
        {
            Multipliers.Clear();
            // Clears the whole dictionary but deletes prefs only for built-in and compat names.
            foreach (string entity in GetAllEntities())
            {
                PlayerPrefs.DeleteKey("SpawnMult_" + entity);
            }
        }

        public static void LoadMultipliers()
        {
            Multipliers.Clear();
            // Preloads only built-in names. Compat ids are resolved on first use by GetMultiplier.
            foreach (string entity in KnownEntities)
            {
                string key = "SpawnMult_" + entity;
                if (!PlayerPrefs.HasKey(key))
                    continue;

                Multipliers[entity] = NormalizeMultiplier(PlayerPrefs.GetFloat(key));
            }
        }

        private static float NormalizeMultiplier(float value)
        {
            // NaN or infinity becomes 1. Other values are clamped, so -2 becomes 0 and 12 becomes
            // 10.
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 1f;

            return Mathf.Clamp(value, 0f, 10f);
        }
    }
}
