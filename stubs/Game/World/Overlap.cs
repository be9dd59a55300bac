// Stand-in for game members (Assembly-CSharp) that the world patches use and that other areas' stand-ins also declare
// (inventory, input, console and saving areas: PlayerCamera, Body, Item, Container, WorldGeneration,
// RadiationLine, FluidManager, SteamManager, TutorialHandler, TutorialCourse, PauseHandler, UITooltip, ConsoleScript, Command, PreRunScript, RunSettings, Utils, Settings). Drop whichever copy is redundant at merge.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class PlayerCamera : MonoBehaviour
{
    public enum SpeedType { NORMAL, SPRINT, SUPERSPRINT, passOut }

    public static PlayerCamera main;
    public Body body;
    public bool didDeathScreen;
    /// <summary>The nano-tech scanner arrow; it points from the body toward the chip.</summary>
    public Transform chipIndicator;

    private void Awake()
    {
        main = this;
    }

    private void Update()
    {
        HandleCameraPosition();
        HandleScreenShaders();
        if (body != null && !body.alive)
            HandleDeathScreen();
    }

    private void LateUpdate()
    {
    }

    /// <summary>Runs every frame while the body is dead; the first frame shows the death screen.</summary>
    public void HandleDeathScreen()
    {
        if (!didDeathScreen && deathStats != null) deathStats.gameObject.SetActive(true);
        didDeathScreen = true;
    }

    /// <summary>Points the arrow from where the body is now toward the position; null hides it.</summary>
    public void SetChipIndicatorPos(Vector2? position)
    {
        if (chipIndicator == null) return;
        chipIndicator.gameObject.SetActive(position != null);
        if (position == null || body == null) return;
        Vector2 toChip = position.Value - (Vector2)body.transform.position;
        chipIndicator.rotation = Quaternion.Euler(0f, 0f, Vector2.SignedAngle(Vector2.up, toChip));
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
    public const int CHUNKSIZE = 64;
    public static WorldGeneration world;
    public static bool unchipped;
    public static Dictionary<string, object> runSettings = new Dictionary<string, object>();

    public uint chunkWidth = 6;
    public uint chunkHeight = 6;
    public uint width;
    public uint height;
    public int biomeDepth;
    public GameObject savePanel;
    public GameObject entityPrefab;
    public List<string> placedEntities = new List<string>();
    private ushort[,] worldBlocks;

    public static float GetRunSettingFloat(string id)
        => runSettings.TryGetValue(id, out var value) ? Convert.ToSingle(value) : 1f;

    private void Awake()
    {
        world = this;
        width = chunkWidth * CHUNKSIZE;
        height = chunkHeight * CHUNKSIZE;
        worldBlocks = new ushort[width, height];
    }

    public Vector2Int WorldToBlockPos(Vector2 pos)
        => new Vector2Int(Mathf.FloorToInt(pos.x) + (int)width / 2, Mathf.FloorToInt(pos.y) + (int)height / 2);

    public Vector2 BlockToWorldPos(Vector2Int pos)
        => new Vector2(pos.x - (int)width / 2, pos.y - (int)height / 2);

    private IEnumerator WorldPlacePlayer()
    {
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body != null)
            body.transform.position = BlockToWorldPos(new Vector2Int((int)width / 2, 2));
        yield return null;
    }

    private IEnumerator WorldPlaceEntities()
    {
        if (entityPrefab != null) DistributeEntities(entityPrefab, 1f, 3f);
        yield return null;
        string objectName = "thornbackelder";
        // At most three elders per layer. Written as a conditional so that this unoptimised build
        // still compiles the limit as "ldc.i4.3; blt", as an optimised build does for a plain loop.
        int elders = 0;
        while (elders < 3 ? true : false)
            placedEntities.Add(objectName + " " + elders++);
    }

    public IEnumerator FinishWorldGeneration()
    {
        if (savePanel != null) savePanel.SetActive(true);
        yield return null;
    }

    private void DistributeEntities(GameObject basObj, float minPerChunk, float maxPerChunk)
    {
        int count = Mathf.RoundToInt(Random.Range(minPerChunk, maxPerChunk) * chunkWidth * chunkHeight);
        for (int i = 0; i < count; i++)
            GenerateEntityAtPos(basObj, new Vector2Int(Random.Range(0, (int)width), Random.Range(0, (int)height)));
    }

    private void GenerateLifePods(float amt)
    {
        for (int i = 0; i < amt; i++) GeneratePod();
    }

    private void GenerateDropCapsules(float amt)
    {
        for (int i = 0; i < amt; i++) GeneratePod();
    }

    private void GenerateCollapsedPods(float amt)
    {
        for (int i = 0; i < amt; i++) GeneratePod();
    }

    /// <summary>A few ore blocks (30) in place of solid blocks.</summary>
    public void GenerateOres()
    {
        for (int i = 0; i < 10; i++)
        {
            int x = Random.Range(0, (int)width), y = Random.Range(0, (int)height);
            if (worldBlocks[x, y] > 0) worldBlocks[x, y] = 30;
        }
    }
}

public partial class RadiationLine : MonoBehaviour
{
    public static RadiationLine line;
    public bool active;

    private void Awake()
    {
        line = this;
    }

    public void Activate()
    {
        active = true;
    }

    public void Deactivate()
    {
        active = false;
    }
}

public partial class FluidManager : MonoBehaviour
{
    public static FluidManager main;

    public bool HasLiquid(Vector2Int pos) => false;
}

public partial class SteamManager : MonoBehaviour
{
    public static bool disableAchievements;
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

    /// <summary>Runs the command named by the first word; running one turns achievements off.</summary>
    public void TryExecuteCommand(string[] args)
    {
        Command command = Commands.Find(c => c.name == args[0]);
        if (command == null) return;
        SteamManager.disableAchievements = true;
        command.action(args);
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
    public GameObject tutorialWarning;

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
    public string name;
}

public partial class SettingBool : Setting
{
    public bool value;
}

public partial class Settings
{
    public static List<Setting> settings = new List<Setting>();

    public static T Get<T>(string id) where T : Setting
        => settings.Find(s => s.name == id) as T;
}

public partial class TutorialHandler : MonoBehaviour
{
    public static TutorialHandler main;
    public TutorialCourse activeCourse;

    private void Awake()
    {
        main = this;
    }
}

public partial class TutorialCourse : ScriptableObject
{
    public string courseName = string.Empty;

    public string LocaleName() => courseName;
}
