// Stand-in for small game classes (Assembly-CSharp) the inventory code reaches: only the members it uses.
using System.Collections.Generic;
using UnityEngine;

public partial class KeyBinds
{
    private static readonly Dictionary<string, KeyCode> binds = new Dictionary<string, KeyCode>
    {
        { "altview", KeyCode.LeftControl },
        { "expanddesc", KeyCode.LeftShift },
    };

    public static KeyCode GetBind(string action)
        => binds.TryGetValue(action, out KeyCode key) ? key : KeyCode.None;
}

public partial class Utils
{
    public static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
