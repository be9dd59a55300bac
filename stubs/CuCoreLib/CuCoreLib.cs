// Stand-in for the content library plug-in (GUID net.cucorelib): its heal event, its registries of modded
// tiles, liquids, prefabs, item data, building entities and structures, and its per-body save state. Only the
// members looked up by name; the registries start empty and hold what a content plug-in (or a test) registers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib
{
    [BepInPlugin("net.cucorelib", "CUCoreLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>The registered structures and building entities join each world the game generates.</summary>
        private void Awake()
        {
            var harmony = new Harmony("net.cucorelib");
            harmony.Patch(AccessTools.Method(typeof(WorldGeneration), "WorldGenerateStructures"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(WorldGenerateStructures_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(WorldGeneration), "WorldPlaceEntities"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(WorldPlaceEntities_Postfix)));
        }

        private static void WorldGenerateStructures_Postfix(WorldGeneration __instance, ref IEnumerator __result)
        {
            __result = Then(__result, StructureRegistry.GenerateRegisteredStructures(__instance));
        }

        private static void WorldPlaceEntities_Postfix(WorldGeneration __instance, ref IEnumerator __result)
        {
            __result = Then(__result, DistributeBuildings(__instance));
        }

        private static IEnumerator Then(IEnumerator game, IEnumerator library)
        {
            yield return game;
            yield return library;
        }

        private static IEnumerator DistributeBuildings(WorldGeneration world)
        {
            foreach (var id in BuildingEntityRegistry.GetRegisteredIds())
            {
                if (BuildingEntityRegistry.TryGetDefinition(id, out var definition) && definition.GenerationStyle != GenerationStyle.None)
                    BuildingEntityRegistry.DistributeInWorld(id, world);
            }
            yield return null;
        }

        /// <summary>Records count copies of id at random blocks, as the game records what it places.</summary>
        internal static void Place(WorldGeneration world, string id, int count)
        {
            for (int i = 0; i < count; i++)
                world.placedEntities.Add(id + " " + new Vector2Int(UnityEngine.Random.Range(0, (int)world.width), UnityEngine.Random.Range(0, (int)world.height)));
        }
    }
}

namespace CUCoreLib.Data
{
    public enum GenerationStyle { None, PerChunk }

    /// <summary>A modded building entity; unless its style is None, each world gets min to max of it per chunk.</summary>
    public class CustomBuildingEntityDefinition
    {
        public float SpawnMinPerChunk;
        public float SpawnMaxPerChunk;
        public GenerationStyle GenerationStyle;
    }
}

namespace CUCoreLib.Helpers
{
    public static class CUCoreUtils
    {
        public static event Action<Body> OnHeal;

        public static void RaiseOnHeal(Body body)
        {
            OnHeal?.Invoke(body);
        }
    }

    public static class CustomInstantiate
    {
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static GameObject ResolvePrefab(string id)
        {
            return id != null && Prefabs.TryGetValue(id, out var prefab) ? prefab : null;
        }
    }

    /// <summary>Marks a building the library placed.</summary>
    public class CustomBuildingRuntime : MonoBehaviour
    {
    }
}

namespace CUCoreLib.Registries
{
    public class TileDefinition
    {
        public string ID;
    }

    public static class TileRegistry
    {
        private static readonly List<TileDefinition> tiles = new List<TileDefinition>();
        /// <summary>Modded tiles take the indexes after the game's own.</summary>
        public static ushort FirstIndex = 1000;

        public static ushort Register(string id)
        {
            tiles.Add(new TileDefinition { ID = id });
            return (ushort)(FirstIndex + tiles.Count - 1);
        }

        public static bool TryGetDefinition(ushort index, out TileDefinition definition)
        {
            int slot = index - FirstIndex;
            definition = slot >= 0 && slot < tiles.Count ? tiles[slot] : null;
            return definition != null;
        }

        public static bool TryGetIndex(string id, out ushort index)
        {
            int slot = tiles.FindIndex(t => t.ID == id);
            index = slot >= 0 ? (ushort)(FirstIndex + slot) : (ushort)0;
            return slot >= 0;
        }
    }

    public static class LiquidTileRegistry
    {
        private static readonly Dictionary<byte, string> liquids = new Dictionary<byte, string>();

        public static void Register(byte worldByte, string id)
        {
            liquids[worldByte] = id;
        }

        public static bool TryGetTileId(byte worldByte, out string id)
        {
            return liquids.TryGetValue(worldByte, out id);
        }

        public static bool TryGetWorldByte(string id, out byte worldByte)
        {
            foreach (var pair in liquids)
            {
                if (pair.Value == id)
                {
                    worldByte = pair.Key;
                    return true;
                }
            }
            worldByte = 0;
            return false;
        }
    }

    public static class BuildingEntityRegistry
    {
        public static readonly Dictionary<string, CustomBuildingEntityDefinition> Definitions = new Dictionary<string, CustomBuildingEntityDefinition>();

        public static IEnumerable<string> GetRegisteredIds()
        {
            return Definitions.Keys.ToList();
        }

        public static bool TryGetDefinition(string id, out CustomBuildingEntityDefinition definition)
        {
            return Definitions.TryGetValue(id, out definition);
        }

        /// <summary>Places min to max per chunk of the building over the world.</summary>
        public static void DistributeInWorld(string id, WorldGeneration world)
        {
            var definition = Definitions[id];
            float perChunk = UnityEngine.Random.Range(definition.SpawnMinPerChunk, definition.SpawnMaxPerChunk);
            Plugin.Place(world, id, Mathf.RoundToInt(perChunk * world.chunkWidth * world.chunkHeight));
        }
    }

    /// <summary>Modded structures, each with how many to place on each layer (the last count holds below).</summary>
    public static class StructureRegistry
    {
        public static readonly Dictionary<string, int[]> SpawnCounts = new Dictionary<string, int[]>();

        public static IEnumerable<string> GetRegisteredIds()
        {
            return SpawnCounts.Keys.ToList();
        }

        public static bool TryGetSpawnCounts(string id, out int[] counts)
        {
            return SpawnCounts.TryGetValue(id, out counts);
        }

        public static bool TrySetSpawnCounts(string id, int[] counts)
        {
            if (!SpawnCounts.ContainsKey(id)) return false;
            SpawnCounts[id] = counts;
            return true;
        }

        /// <summary>Places each structure its count for the world's layer, one structure a frame.</summary>
        public static IEnumerator GenerateRegisteredStructures(WorldGeneration world)
        {
            foreach (var id in GetRegisteredIds())
            {
                int[] counts = SpawnCounts[id];
                Plugin.Place(world, id, counts[Mathf.Min(world.biomeDepth, counts.Length - 1)]);
                yield return null;
            }
        }
    }

    public static class ItemRegistry
    {
        private static readonly Dictionary<Item, Dictionary<string, object>> data = new Dictionary<Item, Dictionary<string, object>>();

        public static IEnumerable<KeyValuePair<string, object>> GetAllCustomData(Item item)
        {
            return data.TryGetValue(item, out var entries) ? entries : new Dictionary<string, object>();
        }

        public static void SetCustomData(Item item, string key, object value)
        {
            if (!data.TryGetValue(item, out var entries)) data[item] = entries = new Dictionary<string, object>();
            entries[key] = value;
        }
    }
}

namespace CUCoreLib.Saving
{
    /// <summary>What the library keeps on a body across a save (e.g. a content plug-in's stats).</summary>
    public static class SaveCoordinator
    {
        public static readonly Dictionary<Body, JObject> BodyState = new Dictionary<Body, JObject>();

        public static JObject CaptureBodyState(Body body)
        {
            return BodyState.TryGetValue(body, out var state) ? (JObject)state.DeepClone() : new JObject();
        }

        public static void RestoreBodyState(Body body, JObject state)
        {
            BodyState[body] = (JObject)state.DeepClone();
        }
    }
}
