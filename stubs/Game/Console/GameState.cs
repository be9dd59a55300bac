// Stand-in for the game's Settings, SaveSystem, Recipes and Locale (Assembly-CSharp): only the members the console and run patches use.
using System.Collections.Generic;
using UnityEngine;

public partial class Settings
{
    public static List<Setting> settings;

    public static T Get<T>(string name) where T : Setting
    {
        return settings?.Find(setting => setting != null && setting.name == name) as T;
    }
}

public partial class Setting
{
    public string name;
}

public partial class SettingInt : Setting
{
    public int value;
}

public partial class SettingBool : Setting
{
    public bool value;
}

public static partial class SaveSystem
{
    public static bool loadedRun;
}

public static partial class Recipes
{
    public static List<Recipe> recipes = new List<Recipe>();
}

public partial class Recipe
{
    public string simpleName;
    public List<RecipeItem> items = new List<RecipeItem>();
    public int INT;
    public bool isRepair;
    public RecipeResult result;
}

public partial class RecipeResult
{
    public string id;
    public bool isLiquid;
}

public partial class RecipeItem
{
    public bool specific;
    public string specificId;
    public bool isLiquid;
    public CraftingQuality quality;
}

public partial class CraftingQuality
{
    public string id;
    public string LocaleName => Locale.GetOther(id);
}

public static partial class Locale
{
    // Key -> text; a missing key reads as the key itself.
    public static Dictionary<string, string> texts = new Dictionary<string, string>();

    public static string GetOther(string str)
    {
        return texts.TryGetValue(str, out var text) ? text : str;
    }

    public static string GetItem(string key)
    {
        return texts.TryGetValue(key, out var text) ? text : key;
    }
}
