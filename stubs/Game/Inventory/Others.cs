// Stand-in for small game classes (Assembly-CSharp) the inventory code reaches: only the members it uses.
using System.Collections.Generic;
using UnityEngine;

public partial class KeyBinds
{
    private static readonly Dictionary<string, KeyCode> binds = new Dictionary<string, KeyCode>
    {
        { "altview", KeyCode.LeftControl },
        { "expanddesc", KeyCode.LeftShift },
        { "jump", KeyCode.Space }, { "throw", KeyCode.G }, { "toggleinventory", KeyCode.Tab }, { "woundview", KeyCode.H },
        { "pause", KeyCode.Escape }, { "itemuse", KeyCode.E }, { "craft", KeyCode.C }, { "switchhands", KeyCode.Q },
        { "attack", KeyCode.Mouse0 }, { "iteminteract", KeyCode.Mouse1 },
    };

    /// <summary>The key of the keybind setting named after the action, else the action's default key.</summary>
    public static KeyCode GetBind(string action)
    {
        SettingKeybind setting = Settings.Get<SettingKeybind>(action);
        if (setting != null) return setting.value;
        return binds.TryGetValue(action, out KeyCode key) ? key : KeyCode.None;
    }
}

public partial class Utils
{
    public static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
