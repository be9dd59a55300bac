// Stand-in for the game's SaveSystem (Assembly-CSharp): save.sv in persistentDataPath, GZip-compressed JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public static partial class SaveSystem
{
    static string SavePath => Path.Combine(Application.persistentDataPath, "save.sv");

    public static void SaveGame()
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null) return;

        var settings = new List<(string, string)>();
        foreach (KeyValuePair<string, object> pair in WorldGeneration.runSettings)
            settings.Add((pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));

        var save = new JObject
        {
            ["biomeDepth"] = world.biomeDepth,
            ["totalTraveled"] = world.totalTraveled,
            ["character"] = PreRunScript.characterSelected,
            ["runTime"] = Time.time,
            ["runSettings"] = JArray.FromObject(settings),
            // The body's cargo is not kept by the game's own save.
            ["body"] = new JObject { ["hasCargo"] = false },
            ["items"] = SaveBodyItems(PlayerCamera.main != null ? PlayerCamera.main.body : null)
        };
        File.WriteAllBytes(SavePath, Zip(save.ToString(Formatting.None)));
    }

    // Reads save.sv back into the run that is starting.
    public static bool TryLoadGame()
    {
        if (!File.Exists(SavePath)) return false;
        JObject save = JObject.Parse(Unzip(File.ReadAllBytes(SavePath)));

        WorldGeneration world = WorldGeneration.world;
        if (world != null)
        {
            world.biomeDepth = (int?)save["biomeDepth"] ?? 0;
            world.totalTraveled = (int?)save["totalTraveled"] ?? 0;
        }
        PreRunScript.characterSelected = (int?)save["character"] ?? 0;
        var settings = save["runSettings"]?.ToObject<List<(string, string)>>();
        if (settings != null)
            WorldGeneration.runSettings = TupleListToDic(settings);
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body != null)
        {
            body.hasCargo = (bool?)save["body"]?["hasCargo"] ?? false;
            LoadBodyItems(body, save["items"] as JArray);
        }
        return true;
    }

    // The items the body holds ("slot") and wears ("wearSlot").
    static JArray SaveBodyItems(Body body)
    {
        var items = new JArray();
        if (body == null) return items;
        for (int i = 0; i < body.slots.Length; i++)
        {
            Item item = body.slots[i].item;
            if (item != null)
                items.Add(new JObject { ["id"] = item.id, ["c"] = item.condition, ["slot"] = i });
        }
        foreach (Item worn in body.GetAllWearables())
        {
            if (worn != null && worn.Stats != null)
                items.Add(new JObject { ["id"] = worn.id, ["c"] = worn.condition, ["wearSlot"] = Convert.ToString(worn.Stats.wearSlotId, CultureInfo.InvariantCulture) });
        }
        return items;
    }

    // Each item made as the world makes it, then held or worn.
    static void LoadBodyItems(Body body, JArray items)
    {
        if (items == null) return;
        foreach (JObject entry in items.OfType<JObject>())
        {
            string id = (string)entry["id"];
            if (string.IsNullOrEmpty(id)) continue;
            Item item = CraftingAreaObjects.SpawnItem(id, body.transform.position);
            if (item == null) continue;
            item.condition = (float?)entry["c"] ?? 1f;
            int slot = (int?)entry["slot"] ?? -1;
            if (slot >= 0 && slot < body.slots.Length)
                body.PickUpItem(item, slot, false);
            else
                body.WearWearable(item);
        }
    }

    // Turns saved (name, text) pairs back into run-setting values of the kind the setting has.
    public static Dictionary<string, object> TupleListToDic(List<(string, string)> list)
    {
        Dictionary<string, object> defaults = RunSettings.GetPreset("normal").presetValues;
        var result = new Dictionary<string, object>();
        foreach ((string key, string value) in list)
        {
            if (key == null) continue;
            RunSetting setting = RunSettings.GetSetting(key);
            defaults.TryGetValue(key, out object preset);
            if (setting is RunSettingFloat || preset is float) result[key] = float.Parse(value, CultureInfo.InvariantCulture);
            else if (setting is RunSettingBool || preset is bool) result[key] = bool.Parse(value);
            else if (setting is RunSettingDropdown || preset is int) result[key] = int.Parse(value, CultureInfo.InvariantCulture);
            else result[key] = value;
        }
        return result;
    }

    public static byte[] Zip(string text)
    {
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }
    }

    public static string Unzip(byte[] data)
    {
        using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var reader = new StreamReader(input, Encoding.UTF8))
            return reader.ReadToEnd();
    }
}
