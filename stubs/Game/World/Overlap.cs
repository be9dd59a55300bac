// Stand-in for game members (Assembly-CSharp) that the world patches use and that other areas' stand-ins also declare
// (area-inventory: PlayerCamera, Body, Item, Container, WorldGeneration, PauseHandler, UITooltip; console and menus areas:
// ConsoleScript, Command, PreRunScript, RunSettings, Utils, Settings). Drop whichever copy is redundant at merge.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;

    private void Update()
    {
        main = this;
        HandleCameraPosition();
        HandleScreenShaders();
        HandleDeathScreen();
    }

    private void LateUpdate()
    {
    }
}

public partial class Body : MonoBehaviour
{
    public bool alive = true;
    public Transform[] slots = new Transform[0];

    public Item GetItem(int slot)
    {
        if (slot < 0 || slot >= slots.Length || slots[slot] == null) return null;
        foreach (Transform child in slots[slot])
        {
            Item item = child.GetComponent<Item>();
            if (item != null) return item;
        }
        return null;
    }

    public List<Item> GetAllWearables() => new List<Item>();
}

public partial class Item : MonoBehaviour
{
    public string id;
    public float condition = 1f;
}

public partial class Container : MonoBehaviour
{
}

public partial class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;

    public Vector2Int WorldToBlockPos(Vector2 pos) => new Vector2Int(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y));
}

public partial class PauseHandler : MonoBehaviour
{
    public static bool paused;
}

public partial class UITooltip : MonoBehaviour
{
    public string tipName;
    public string tipDesc;
    public bool skipLocale;
}

public partial class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static List<Command> Commands = new List<Command>();
    public bool active;

    public void RegisterAllCommands()
    {
    }
}

public partial class Command
{
    public string name;
    public string desc;
    public Action<string[]> action;
    public Dictionary<int, List<string>> argAutofill;
    public (string, string)[] argDescription;

    public Command(string name, string desc, Action<string[]> action, Dictionary<int, List<string>> argAutofill, params (string, string)[] argDescription)
    {
        this.name = name;
        this.desc = desc;
        this.action = action;
        this.argAutofill = argAutofill;
        this.argDescription = argDescription;
    }
}

public partial class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public Canvas mainCanvas;
    public RectTransform customSettingContent;

    private void Start()
    {
        instance = this;
    }

    public void CopyToClipboard()
    {
    }

    public void PasteFromClipboard()
    {
    }

    public static string CompressString(string text) => text;

    public static string DecompressString(string text) => text;
}

public partial class RunSettings
{
    public static RunSetting[] settingTypes = new RunSetting[0];
}

public partial class RunSetting
{
    public string divider;
}

public partial class RunSettingDisplay : MonoBehaviour
{
}

public partial class Utils
{
    public static GameObject Create(string path, Transform parent)
        => UnityEngine.Object.Instantiate(Resources.Load<GameObject>(path), parent);
}

public partial class Setting
{
    public string id;
}

public partial class SettingBool : Setting
{
    public bool value;
}

public partial class Settings
{
    public static List<Setting> settings = new List<Setting>();

    public static T Get<T>(string id) where T : Setting
        => settings.Find(s => s.id == id) as T;
}
