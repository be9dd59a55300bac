// Stand-in for the game's Settings (Assembly-CSharp): the settings list, its defaults and settings.json; only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Settings
{
    private static readonly Regex SaveEntry = new Regex("\\{\\s*\"name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*\"value\"\\s*:\\s*([^,}\\s]+)\\s*\\}");

    private static string SavePath => Path.Combine(Application.persistentDataPath, "settings.json");

    /// <summary>The game's own settings (those the plug-in reads by name), at their defaults.</summary>
    public static List<Setting> DefaultSettings()
    {
        var vsync = new SettingBool { name = "vsync", category = Setting.SettingCategory.Video, value = true };
        vsync.apply = () => QualitySettings.vSyncCount = vsync.value ? 1 : 0;
        var defaults = new List<Setting>
        {
            new SettingInt { name = "framerate", category = Setting.SettingCategory.Video, value = 60, min = 30, max = 240 },
            vsync,
            new SettingBool { name = "pixelate", category = Setting.SettingCategory.Video, value = false },
            new SettingFloat { name = "brightness", category = Setting.SettingCategory.Video, value = 1f, min = 0f, max = 2f },
            new SettingFloat { name = "screenshake", category = Setting.SettingCategory.Video, value = 1f, min = 0f, max = 1f },
            new SettingInt { name = "lineofsightcount", category = Setting.SettingCategory.Video, value = 64, min = 8, max = 256 },
        };
        defaults.AddRange(KeyBinds.DefaultKeybinds());
        return defaults;
    }

    /// <summary>Fresh defaults, then every saved value whose name matches, then all applied.</summary>
    public static void LoadSettings()
    {
        settings = DefaultSettings();
        if (File.Exists(SavePath))
        {
            foreach (Match match in SaveEntry.Matches(File.ReadAllText(SavePath)))
            {
                Setting setting = settings.Find(candidate => candidate != null && candidate.name == Regex.Unescape(match.Groups[1].Value));
                string raw = match.Groups[2].Value;
                if (setting is SettingBool)
                    setting.SetValue(raw == "true");
                else if (setting is SettingFloat)
                    setting.SetValue(float.Parse(raw, CultureInfo.InvariantCulture));
                else if (setting is SettingInt || setting is SettingDropdown)
                    setting.SetValue((int)double.Parse(raw, CultureInfo.InvariantCulture));
                else if (setting is SettingKeybind)
                    setting.SetValue((KeyCode)(int)double.Parse(raw, CultureInfo.InvariantCulture));
            }
        }
        ApplyAll();
    }

    public static void SaveSettings()
    {
        if (settings == null)
            return;

        var json = new StringBuilder("[");
        foreach (Setting setting in settings)
        {
            if (setting == null || setting.name == null)
                continue;
            object value = setting.SaveValue;
            string text = value is bool flag ? (flag ? "true" : "false")
                : value is float number ? number.ToString("R", CultureInfo.InvariantCulture)
                : value is int whole ? whole.ToString(CultureInfo.InvariantCulture)
                : "null";
            if (json.Length > 1)
                json.Append(',');
            json.Append("{\"name\":\"").Append(setting.name.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\",\"value\":").Append(text).Append('}');
        }
        json.Append(']');
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        File.WriteAllText(SavePath, json.ToString());
    }

    public static void ApplyAll()
    {
        if (settings == null)
            return;
        foreach (Setting setting in settings.ToArray())
            setting?.Apply();
    }

    public static List<Setting> GetAllSettings()
    {
        return settings ?? new List<Setting>();
    }
}
