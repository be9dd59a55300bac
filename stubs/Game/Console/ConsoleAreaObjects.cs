// Stand-in for the console area's scene objects as the game's scenes carry them (the console, the world generator,
// the fluid manager, the run screen's lore and its custom-settings list): builders GameHost calls.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class ConsoleAreaObjects
{
    /// <summary>The console with its window, input line, description box and output, kept across scenes.</summary>
    public static ConsoleScript BuildConsole()
    {
        LoadItems();
        // An entity prefab that spawn can create.
        Resources.Register("Special/sandvinehook", Resources.NewPrefab("sandvinehook"));
        var root = new GameObject("Console");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var console = root.AddComponent<ConsoleScript>();

        var window = new GameObject("ConsoleWindow");
        window.transform.SetParent(root.transform);
        console.consoleWindow = window;

        var inputObject = new GameObject("Input");
        inputObject.transform.SetParent(window.transform);
        var inputText = new GameObject("Text");
        inputText.transform.SetParent(inputObject.transform);
        console.input = inputObject.AddComponent<TMP_InputField>();
        console.input.textComponent = inputText.AddComponent<TextMeshProUGUI>();
        console.input.onSubmit.AddPersistentListener(console.EnterCommand);

        console.descriptionBack = new GameObject("DescriptionBack");
        console.descriptionBack.transform.SetParent(window.transform);
        var description = new GameObject("DescriptionText");
        description.transform.SetParent(console.descriptionBack.transform);
        console.descriptionText = description.AddComponent<TextMeshProUGUI>();
        console.descriptionBack.SetActive(false);

        var output = new GameObject("Output");
        output.transform.SetParent(window.transform);
        console.consoleText = output.AddComponent<TextMeshProUGUI>();

        window.SetActive(false);
        root.SetActive(true);
        return console;
    }

    /// <summary>
    /// The game scene's world generator and fluid manager. Generation starts on the next frame (Start);
    /// a PlayerCamera with its body should exist by then so the player is placed.
    /// </summary>
    public static WorldGeneration BuildWorld()
    {
        new GameObject("FluidManager").AddComponent<FluidManager>();
        return new GameObject("World").AddComponent<WorldGeneration>();
    }

    /// <summary>Gives the run screen its fullscreen intro lore, hidden until a run starts.</summary>
    public static void AddLoreScreen(PreRunScript runScreen)
    {
        var lore = new GameObject("Lore");
        lore.transform.SetParent(runScreen.transform);
        lore.SetActive(false);
        runScreen.loreScreen = lore;
    }

    /// <summary>
    /// The run screen's scrolling list of run settings (its content holds the rows) and the row prefabs that
    /// Utils.Create(path, parent) clones: child 0 the label, child 1 the control, the float row's child 2 its value.
    /// </summary>
    public static void AddRunSettings(PreRunScript runScreen)
    {
        var list = new GameObject("CustomSettings", typeof(RectTransform));
        list.transform.SetParent(runScreen.transform, false);
        var content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(list.transform, false);
        runScreen.customSettingContent = (RectTransform)content.transform;

        var divider = Row("RunSettingDivider");
        Resources.Register("Special/RunSettingDivider", divider);
        var row = Row("RunSettingBool");
        Control(row, "Toggle").AddComponent<Toggle>();
        Resources.Register("Special/RunSettingBool", row);
        row = Row("RunSettingFloat");
        Control(row, "Slider").AddComponent<Slider>();
        Control(row, "Value").AddComponent<TextMeshProUGUI>();
        Resources.Register("Special/RunSettingFloat", row);
        row = Row("RunSettingDropdown");
        var dropdown = Control(row, "Dropdown").AddComponent<TMP_Dropdown>();
        var template = Control(dropdown.gameObject, "Template");
        var viewport = Control(template, "Viewport");
        template.AddComponent<ScrollRect>().viewport = (RectTransform)viewport.transform;
        template.SetActive(false);
        dropdown.template = (RectTransform)template.transform;
        Resources.Register("Special/RunSettingDropdown", row);

        // The game's own settings, a divider row heading each section.
        if (RunSettings.settingTypes.Length == 0)
        {
            RunSettings.settingTypes = new RunSetting[]
            {
                new RunSettingFloat { id = "timelimit", divider = "runwide" },
                new RunSettingFloat { id = "lootmultiplier" },
                new RunSettingFloat { id = "oreamount", divider = "layer" },
                new RunSettingBool { id = "mindwiped", divider = "player" },
            };
        }
        foreach (var setting in RunSettings.settingTypes)
        {
            if (!string.IsNullOrEmpty(setting.divider))
                Object.Instantiate(divider, content.transform).name = "Divider " + setting.divider;
            var display = Object.Instantiate(setting is RunSettingBool ? Resources.Load<GameObject>("Special/RunSettingBool") : Resources.Load<GameObject>("Special/RunSettingFloat"), content.transform);
            display.name = setting.id;
            display.AddComponent<RunSettingDisplay>();
        }
    }

    private static GameObject Row(string name)
    {
        var row = new GameObject(name, typeof(RectTransform));
        ((RectTransform)row.transform).sizeDelta = new Vector2(600f, 40f);
        Control(row, "Label").AddComponent<TextMeshProUGUI>();
        return row;
    }

    private static GameObject Control(GameObject parent, string name)
    {
        var part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent.transform, false);
        ((RectTransform)part.transform).sizeDelta = new Vector2(200f, 36f);
        return part;
    }

    /// <summary>
    /// A few entries of the item database the game loads at start (before the console lists spawnables), each also
    /// a Resources prefab at its id.
    /// </summary>
    private static void LoadItems()
    {
        void Add(string id, string category, string wearSlot = null)
        {
            if (Item.GlobalItems.ContainsKey(id))
                return;
            Item.GlobalItems[id] = new ItemInfo { category = category, wearable = wearSlot != null, wearSlotId = wearSlot };
            CraftingAreaObjects.RegisterItemPrefab(id);
        }
        Add("flimsyknife", "weapon");
        Add("machete", "weapon");
        Add("pickaxe", "tool");
        Add("wrench", "tool");
        Add("flashlight", "utility");
        Add("smallbattery", "utility");
        Add("makeshifthelmet", "armor", "head");
        Add("bigpack", "container", "back");
        Add("saline", "water");
    }
}
