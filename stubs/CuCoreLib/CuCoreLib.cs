// Stand-in for the content library plug-in (GUID net.cucorelib): its heal event, its registries of modded
// tiles, liquids, prefabs and item data, and its per-body save state. Only the members looked up by name;
// the registries start empty and hold what a content plug-in (or a test) registers.
using System;
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib
{
    [BepInPlugin("net.cucorelib", "CUCoreLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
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
