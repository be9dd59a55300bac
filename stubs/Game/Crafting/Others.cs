// Stand-in for the game's UITooltip, TraderScript and Utils.Create(path, parent) (Assembly-CSharp): the members the crafting and trader code uses.
using System.Collections.Generic;
using UnityEngine;

public partial class UITooltip : MonoBehaviour
{
    public string tipName;
    public string tipDesc;
    public bool skipLocale;
}

public partial class TraderScript : MonoBehaviour
{
    public class TradeItem
    {
        public ItemInfo info;
    }

    public List<TradeItem> items = new List<TradeItem>();
}

public static partial class Utils
{
    public static GameObject Create(string path, Transform parent)
        => Object.Instantiate(Resources.Load<GameObject>(path), parent);
}
