// Stand-in for the game's ConsoleScript (Assembly-CSharp): the in-game console with its registered
// commands; a typed line runs the command named by its first word. Only what the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

public partial class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static List<Command> Commands = new List<Command>();
    public static string configPath;

    public Dictionary<KeyCode, string> customBinds = new Dictionary<KeyCode, string>();
    public ConsoleSettings settings = new ConsoleSettings();
    public bool active;
    public GameObject consoleWindow;
    public TMP_InputField input;
    public GameObject descriptionBack;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI consoleText;
    // Every line the console printed, oldest first (the host program prints them).
    public List<string> printed = new List<string>();

    private string lastInput = "";

    private void Awake()
    {
        instance = this;
        configPath = Path.Combine(Application.persistentDataPath, "console.json");
        // The binds and custom commands kept in console.json come back at start.
        if (File.Exists(configPath))
            settings = JsonConvert.DeserializeObject<ConsoleSettings>(File.ReadAllText(configPath));
        foreach (var bind in settings.customBinds)
            if (Enum.TryParse(bind.Key, out KeyCode key))
                customBinds[key] = bind.Value;
        RegisterAllCommands();
    }

    private void Start()
    {
        RegisterSpawnEntities();
    }

    private void Update()
    {
        HandleConsoleActiveState();
        if (!active)
        {
            foreach (var bind in customBinds.ToList())
            {
                if (Input.GetKeyDown(bind.Key))
                    RunCommandString(bind.Value);
            }
            return;
        }

        if (input.text != lastInput)
        {
            lastInput = input.text;
            HandleDescriptionText(input.text.Split(' '));
            descriptionBack.SetActive(descriptionText.text.Length > 0);
        }
        if (Input.GetKeyDown(KeyCode.Tab))
            TryFinishCommandPart(input.text.Split(' '));
    }

    public void HandleConsoleActiveState()
    {
        if (Input.GetKeyDown(KeyCode.BackQuote))
        {
            active = !active;
            if (consoleWindow != null)
                consoleWindow.SetActive(active);
        }
    }

    /// <summary>The input line's onSubmit: runs the typed line (the host program submits each stdin line).</summary>
    public void EnterCommand(string line)
    {
        LogToConsole("> " + line);
        input.text = "";
        TryExecuteCommand(line.Trim().Split(' '));
    }

    public void TryExecuteCommand(string[] args)
    {
        if (args == null || args.Length == 0 || string.IsNullOrEmpty(args[0]))
            return;
        var command = SearchExact(args[0]);
        if (command == null)
        {
            LogToConsole("<color=red>Invalid command \"" + args[0] + "\"</color>");
            return;
        }
        // Any command run turns achievements off for the session.
        SteamManager.disableAchievements = true;
        try
        {
            command.action(args);
        }
        catch (Exception e)
        {
            LogToConsole("<color=red>" + (e.InnerException ?? e).Message + "</color>");
        }
    }

    /// <summary>Commands split by ';', spaces inside one written as '_'.</summary>
    public void RunCommandString(string commandString)
    {
        foreach (var part in commandString.Split(';'))
        {
            var line = part.Trim().Replace('_', ' ');
            if (line.Length > 0)
                TryExecuteCommand(line.Split(' '));
        }
    }

    public void LogToConsole(string message)
    {
        printed.Add(message);
        if (consoleText != null)
            consoleText.text += message + "\n";
        Debug.Log("[Console] " + message);
    }

    public void CheckForWorld()
    {
        if (WorldGeneration.world == null)
            throw new Exception("No world exists!");
    }

    public void HandleDescriptionText(string[] args)
    {
        var command = args.Length > 0 ? SearchExact(args[0]) : null;
        descriptionText.text = command != null ? command.GetShortDescription(true) : "";
    }

    public void TryFinishCommandPart(string[] args)
    {
        if (args.Length == 1)
        {
            var found = Search(args[0]);
            if (found.Count > 0)
                input.text = found[0].name + " ";
        }
        else
        {
            var command = SearchExact(args[0]);
            if (command?.argAutofill != null && command.argAutofill.TryGetValue(args.Length - 2, out var list))
            {
                var found = SearchArgumentAutofill(args[args.Length - 1], list);
                if (found.Count > 0)
                    input.text = string.Join(" ", args.Take(args.Length - 1)) + " " + found[0] + " ";
            }
        }
        SetCaretToEnd();
    }

    public void SetCaretToEnd()
    {
        input.caretPosition = input.text.Length;
    }

    public static Command SearchExact(string name)
    {
        return Commands.FirstOrDefault(c => c != null && c.name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static List<Command> Search(string partial)
    {
        return Commands.Where(c => c != null && c.name.StartsWith(partial, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static List<string> SearchArgumentAutofill(string partial, List<string> autofill)
    {
        return autofill.Where(a => a.StartsWith(partial, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public void RegisterAllCommands()
    {
        Commands.Clear();

        Commands.Add(new Command("bind", "Binds a key to a command.", args =>
        {
            if (args.Length < 3)
                throw new Exception("Expected 2 arguments, but got " + (args.Length - 1) + ".");
            if (!Enum.TryParse(args[1], out KeyCode key))
                throw new Exception("\"" + args[1] + "\" is not a valid keycode!");
            customBinds[key] = args[2];
            settings.customBinds[key.ToString()] = args[2];
            LogToConsole("Bound \"" + args[1] + "\" to \"" + args[2] + "\".");
        }, null, ("keycode", "Keyboard button to bind"), ("string command", "Commands to run")));

        Commands.Add(new Command("repeat", "Runs a command a number of times.", args =>
        {
            if (args.Length < 4)
                throw new Exception("Expected 3 arguments, but got " + (args.Length - 1) + ".");
            int times = int.Parse(args[1], CultureInfo.InvariantCulture);
            float delay = float.Parse(args[2], CultureInfo.InvariantCulture);
            StartCoroutine(Repeat(times, delay, args[3]));
        }, null, ("int times", ""), ("float delay", ""), ("string command", "")));

        Commands.Add(new Command("fucklore", "Skips the intro lore next time.", args =>
        {
            PreRunScript.skipLore = true;
            LogToConsole("Skipping the lore next time.");
        }));

        Commands.Add(new Command("saveandquit", "Saves the game and exits to the main menu.", args =>
        {
            CheckForWorld();
            LogToConsole("Saved the game.");
        }));

        Commands.Add(new Command("spawn", "Spawns an entity.", args =>
        {
            CheckForWorld();
            if (args.Length < 2)
                throw new Exception("Expected at least 1 argument, but got 0.");
            Vector2 position = ParsePosition(args.Length > 2 ? args[2] : "cursor");
            int amount = args.Length > 4 ? int.Parse(args[4], CultureInfo.InvariantCulture) : 1;
            // An item of the item database is made as the world makes it.
            for (int i = 0; i < amount; i++)
            {
                if (Item.GlobalItems.ContainsKey(args[1]))
                    CraftingAreaObjects.SpawnItem(args[1], position);
                else
                    Utils.Create(args[1], position, 0f);
            }
            LogToConsole("Spawned " + amount + " " + args[1] + ".");
        }, new Dictionary<int, List<string>> { { 1, new List<string> { "cursor", "player", "random" } } },
            ("string entity", ""), ("vector2 position", ""), ("float condition", ""), ("int amount", "")));

        Commands.Add(new Command("heal", "Heals the player.", args =>
        {
            CheckForWorld();
            LogToConsole("Healed.");
        }));

        Commands.Add(new Command("locate", "Prints where the nearest object of a name is.", args =>
        {
            CheckForWorld();
            if (args.Length < 2)
                throw new Exception("Expected 1 argument, but got 0.");
            var found = FindObjectsOfType<Transform>().FirstOrDefault(t => t.name.StartsWith(args[1], StringComparison.OrdinalIgnoreCase));
            LogToConsole(found == null ? "Nothing named \"" + args[1] + "\"." : args[1] + " at " + found.position);
        }, null, ("string name", "")));

        Commands.Add(new Command("skiplayer", "Skips to a layer.", args =>
        {
            CheckForWorld();
            if (args.Length < 2)
                throw new Exception("Expected 1 argument, but got 0.");
            int layer = int.Parse(args[1], CultureInfo.InvariantCulture);
            WorldGeneration.world.biomeDepth = layer;
            LogToConsole("Skipping to layer " + layer + ".");
        }, null, ("int layer", "")));

        Commands.Add(new Command("explode", "Makes an explosion.", args =>
        {
            CheckForWorld();
            if (args.Length < 2)
                throw new Exception("Expected 1 argument, but got 0.");
            LogToConsole("Boom at " + ParsePosition(args[1]) + ".");
        }, null, ("vector2 position", "")));

        Commands.Add(new Command("addcustomcommand", "Adds a command that runs other commands.", args =>
        {
            if (args.Length < 4)
                throw new Exception("Expected 3 arguments, but got " + (args.Length - 1) + ".");
            settings.customCommands.Add(args[1] + " " + args[2] + " " + args[3]);
            AddCustomCommand(args[1], args[2], args[3]);
            LogToConsole("Added command \"" + args[1] + "\".");
        }, null, ("string name", ""), ("string description", ""), ("string command", "")));

        foreach (var entry in settings.customCommands)
        {
            var parts = entry.Split(' ');
            if (parts.Length > 2)
                AddCustomCommand(parts[0], parts[1], parts[2]);
        }
    }

    /// <summary>Gives spawn's first argument the names it can create (its positions come with the command).</summary>
    public void RegisterSpawnEntities()
    {
        var spawn = SearchExact("spawn");
        if (spawn == null)
            return;
        spawn.argAutofill[0] = Item.GlobalItems.Keys.OrderBy(k => k).ToList();
    }

    private void AddCustomCommand(string name, string description, string commands)
    {
        Commands.Add(new Command(name, description.Replace('_', ' '), _ => RunCommandString(commands)));
    }

    private IEnumerator Repeat(int times, float delay, string commands)
    {
        for (int i = 0; i < times; i++)
        {
            RunCommandString(commands);
            yield return new WaitForSeconds(delay);
        }
    }

    private Vector2 ParsePosition(string text)
    {
        switch (text.ToLowerInvariant())
        {
            case "cursor":
                return Camera.main != null ? (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition) : Vector2.zero;
            case "player":
                return PlayerCamera.main != null && PlayerCamera.main.body != null ? (Vector2)PlayerCamera.main.body.transform.position : Vector2.zero;
            case "random":
                return new Vector2(UnityEngine.Random.Range(-50f, 50f), UnityEngine.Random.Range(-50f, 50f));
        }
        var parts = text.Split(',');
        if (parts.Length != 2)
            throw new Exception("\"" + text + "\" is not a valid position!");
        return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
    }
}

// Stand-in for the console's saved settings (console.json).
public class ConsoleSettings
{
    public Dictionary<string, string> customBinds = new Dictionary<string, string>();
    public List<string> customCommands = new List<string>();
    [NonSerialized] public Color textColor = Color.white;
    [NonSerialized] public Color backgroundColor = Color.black;
    public string hexTextColor = "#FFFFFF";
    public string hexBackgroundColor = "#000000";
}
