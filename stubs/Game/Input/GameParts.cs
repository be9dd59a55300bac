// Stand-in for small game classes (Assembly-CSharp) that the input, presence, pause and menu files reach: only the members
// they use that the other parts lack. Drop any member another area's stand-in already has.
using System.Collections.Generic;
using UnityEngine;

public partial class UsableObject : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public string toggleString = string.Empty;
}

public partial class BuildingEntity : MonoBehaviour
{
    public string fullNameDisplay = string.Empty;
}

public partial class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;

    private void Awake()
    {
        main = this;
        if (tooltipRect == null)
            BuildTooltip();
    }

    /// <summary>Shows the tip this frame.</summary>
    public void SetTooltip((string, string) tip)
    {
        tooltipText = tip;
        showTooltip = true;
    }
}

public partial class Talker : MonoBehaviour
{
    private string currentString = string.Empty;

    /// <summary>Says the lines one after another; the first is on screen at once.</summary>
    public void Talk(List<string> lines, Limb limb, bool force, bool important)
    {
        if (lines != null && lines.Count > 0)
            currentString = lines[0];
    }
}

public partial class PauseHandler : MonoBehaviour
{
    private bool quitPressed;

    /// <summary>Setting it opens or closes the pause menu at once.</summary>
    public bool isPaused
    {
        get => paused;
        set => paused = value;
    }

    /// <summary>The first press asks for confirmation; a second one goes to the main menu.</summary>
    public void TryQuit()
    {
        if (!quitPressed)
        {
            quitPressed = true;
            return;
        }
        ResetQuitPressed();
        PlayerCamera.main?.ToMainMenu();
    }

    public void ResetQuitPressed()
    {
        quitPressed = false;
    }
}

public partial class KeyBinds
{
    public static string GetBindName(string action)
    {
        KeyCode key = GetBind(action);
        return key != KeyCode.None ? InputDisplayHelper.GetFriendlyName(key) : Locale.GetOther("keybindnotset");
    }

    /// <summary>Stand-in only: the game's keybind settings (Keybinds tab), one per action, at their default keys.</summary>
    public static List<Setting> DefaultKeybinds()
    {
        var list = new List<Setting>();
        foreach (KeyValuePair<string, KeyCode> bind in binds)
            list.Add(new SettingKeybind { name = bind.Key, category = Setting.SettingCategory.Keybinds, value = bind.Value });
        return list;
    }
}

public static partial class Locale
{
    public static string currentLangName = string.Empty;
    public static Language currentLang = new Language();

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
    private Dictionary<string, List<string>> pauseQuotes = new Dictionary<string, List<string>>
    {
        ["pause"] = new List<string> { "Catch your breath.", "The dark will wait for you." },
    };

    /// <summary>Stand-in only: the quotes of one type, as GetPauseQuote draws from them.</summary>
    internal List<string> GetPauseQuotes(string type)
        => pauseQuotes.TryGetValue(type, out List<string> quotes) ? quotes : null;
}
