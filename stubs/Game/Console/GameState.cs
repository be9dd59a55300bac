// Stand-in for the game's Settings, SaveSystem, Recipes and Locale (Assembly-CSharp): only the members the console and run patches use.
using System.Collections.Generic;
using UnityEngine;

public partial class Settings : MonoBehaviour
{
    // Setting id -> the setting.
    public static Dictionary<string, Setting> all = new Dictionary<string, Setting>();

    public static T Get<T>(string id) where T : Setting
    {
        return all.TryGetValue(id, out var setting) ? setting as T : null;
    }
}

public partial class Setting : MonoBehaviour
{
    public string id;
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

    public static string GetOther(string key)
    {
        return texts.TryGetValue(key, out var text) ? text : key;
    }

    public static string GetItem(string key)
    {
        return texts.TryGetValue(key, out var text) ? text : key;
    }
}
