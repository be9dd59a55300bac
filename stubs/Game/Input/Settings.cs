// Stand-in for the game's settings (Assembly-CSharp): Settings, Setting and its kinds, KeyBinds and SettingsMenu, only the members the keybind, menu and pause code use.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class Settings
{
    public static List<Setting> settings = KeyBinds.DefaultKeybinds();

    /// <summary>The setting with that name if it is a T, else null.</summary>
    public static T Get<T>(string name) where T : Setting
    {
        if (settings == null) return null;
        foreach (Setting setting in settings)
            if (setting != null && setting.name == name)
                return setting as T;
        return null;
    }

    public static void LoadSettings()
    {
    }

    public static void SaveSettings()
    {
    }
}

public abstract partial class Setting
{
    public enum SettingCategory
    {
        Keybinds
    }

    public string name;
    public SettingCategory category;

    public abstract void Apply();
}

public partial class SettingKeybind : Setting
{
    public KeyCode value;

    public void SetValue(KeyCode key)
    {
        value = key;
    }

    public override void Apply()
    {
    }

    public string GetDisplayString() => InputDisplayHelper.GetFriendlyName(value);
}

public partial class SettingBool : Setting
{
    public bool value;

    public override void Apply()
    {
    }
}

public partial class SettingInt : Setting
{
    public int value;

    public override void Apply()
    {
    }
}

public partial class SettingFloat : Setting
{
    public float value;

    public override void Apply()
    {
    }
}

public partial class KeyBinds
{
    /// <summary>Stand-in only: the game's keybind settings, one per action id the plug-in asks for, at their default keys.</summary>
    internal static List<Setting> DefaultKeybinds()
    {
        var defaults = new (string, KeyCode)[]
        {
            ("jump", KeyCode.Space), ("throw", KeyCode.G), ("toggleinventory", KeyCode.Tab), ("woundview", KeyCode.H),
            ("pause", KeyCode.Escape), ("itemuse", KeyCode.E), ("craft", KeyCode.C), ("switchhands", KeyCode.Q),
            ("attack", KeyCode.Mouse0), ("iteminteract", KeyCode.Mouse1), ("expanddesc", KeyCode.LeftShift)
        };
        var list = new List<Setting>();
        foreach (var (action, key) in defaults)
            list.Add(new SettingKeybind { name = action, category = Setting.SettingCategory.Keybinds, value = key });
        return list;
    }

    /// <summary>The key of the keybind setting named after the action.</summary>
    public static KeyCode GetBind(string action)
    {
        SettingKeybind bind = Settings.Get<SettingKeybind>(action);
        return bind != null ? bind.value : KeyCode.None;
    }

    public static string GetBindName(string action)
    {
        SettingKeybind bind = Settings.Get<SettingKeybind>(action);
        return bind != null ? bind.GetDisplayString() : Locale.GetOther("keybindnotset");
    }
}

public partial class SettingsMenu : MonoBehaviour
{
    public static void OpenMenu(Transform parent)
    {
    }

    /// <summary>Waits for the next key press and binds it.</summary>
    public IEnumerator WaitForKeyPress(SettingKeybind keybind, TextMeshProUGUI txt)
    {
        while (true)
        {
            foreach (KeyCode key in (KeyCode[])System.Enum.GetValues(typeof(KeyCode)))
            {
                if (!Input.GetKeyDown(key)) continue;
                keybind.SetValue(key);
                keybind.Apply();
                if (txt != null) txt.text = keybind.GetDisplayString();
                yield break;
            }
            yield return null;
        }
    }
}

public partial class Locale
{
    public static string currentLangName = string.Empty;
    public static Language currentLang;

    public static string GetOther(string str) => str;

    /// <summary>A random quote of the given type from the current language.</summary>
    public static string GetPauseQuote(string type)
    {
        List<string> quotes = currentLang != null ? currentLang.GetPauseQuotes(type) : null;
        if (quotes == null || quotes.Count == 0) return string.Empty;
        return quotes[Random.Range(0, quotes.Count)];
    }
}

public partial class Language
{
    private Dictionary<string, List<string>> pauseQuotes = new Dictionary<string, List<string>>();

    internal List<string> GetPauseQuotes(string type)
        => pauseQuotes.TryGetValue(type, out List<string> quotes) ? quotes : null;
}
