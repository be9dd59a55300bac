/*
 * Harmony patches on the game's ConsoleScript register extra console commands, replace the stock
 * bind, repeat and fucklore commands, and take over suggestion drawing and Tab completion.
 * RegisterAllCommands_Postfix fills ConsoleScript.Commands. HandleDescriptionText_Prefix then
 * draws a scrolling window of command or argument suggestions and records how many it found.
 * Update_Prefix moves a shared selected index through that list with the arrow keys, and
 * TryFinishCommandPart_Prefix uses the same index to choose the completion. Argument lists for
 * locate, skiplayer, applylayermodifier and nexus are rebuilt from the live scene, world or mod
 * list. On multiplayer clients, heal and spawn are sent to the host instead of running the
 * original command, and a freshly generated world runs the commands saved by runatstart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QoL_Unknown;

/// <summary>
/// Patches ConsoleScript to add and replace console commands and to extend
/// suggestion browsing and argument autofill.
/// </summary>
internal class ConsoleScriptPatcher
{
    /// <summary>
    /// Most suggestions drawn at once; with more matches, the description shows a window of this
    /// size that starts 10 entries above the selection.
    /// </summary>
    private const int MaxVisibleSuggestions = 20;
    /// <summary>
    /// Minimum real-time seconds between rebuilds of the locate list while typing, unless a scene
    /// load has marked it dirty.
    /// </summary>
    private const float LocateAutofillRefreshSeconds = 1f;
    /// <summary>
    /// Joins an index to its label in skiplayer and applylayermodifier entries;
    /// GetAutofillCompletion splits on the same text to keep only the index, so both sides depend
    /// on this one constant.
    /// </summary>
    private const string LayerAutofillSeparator = " - ";
    private const string LayerIndexCommandName = "skiplayer";
    private const string LayerModifierCommandName = "applylayermodifier";

    // Internal object names the locate command shouldn't offer.
    private static readonly HashSet<string> LocateBlacklist = new(StringComparer.OrdinalIgnoreCase)
    {
        "algaeparticle", "anim", "arrowguide", "audio", "back",
        "blocker1", "blocker2", "chunk", "chunkback", "chutegrabpoint",
        "circle", "copygrid", "dirtwaterparticle", "doorspawn", "maindoor",
        "experiment", "fog", "floor", "fireparticle",
        "gameobject", "grid", "laser",
        "lineofsight", "magmaparticle", "tutorialspawn", "processvolume",
        "testtilemap", "securityguardbody", "securityguardarms",
        "rockbackground", "sandback", "tileback", "square",

        "head", "uptorso", "downtorso",
        "uparmf", "downarmf", "handf", "uparmb", "downarmb", "handb",
        "thighf", "crusf", "footf", "thighb", "crusb", "footb",
        "arml", "armr", "footl", "footr", "thighl", "thighr", "leg1", "torso",

        "ambientlight", "blindlight", "imbouttablow",
        "liquidfill", "rain",
        "rotpoint", "scarfline", "world",
        "eventsystem", "lighting", "sprite",
        "shuttlestarter", "musicmanager", "light",
        "criticalheartbeat", "criticalheartbeatunconcious"
    };

    /// <summary>
    /// Read-only view of the current suggestion selection for other classes.
    /// </summary>
    internal static int SelectedAutofillIndex => selectedAutofillIndex;

    /// <summary>
    /// Index into whichever suggestion list was drawn last; Update_Prefix moves it,
    /// HandleDescriptionText_Prefix clamps it to the list, and TryFinishCommandPart_Prefix clamps
    /// it again before using it.
    /// </summary>
    private static int selectedAutofillIndex = 0;
    /// <summary>
    /// How many suggestions the last description redraw found; zero turns off arrow-key browsing in
    /// Update_Prefix.
    /// </summary>
    private static int lastSuggestionCount = 0;
    /// <summary>
    /// Input text seen on the previous frame; any change resets the selection to the first
    /// suggestion.
    /// </summary>
    private static string lastInputBuffer = "";
    /// <summary>
    /// Names already added during the current locate rebuild, so each normalized name appears once
    /// across all scene roots.
    /// </summary>
    private static readonly HashSet<string> locateAutofillSeen = new();
    /// <summary>
    /// Reused work list for the breadth-first walk in CollectLocateNames; cleared at the start of
    /// each root.
    /// </summary>
    private static readonly List<Transform> locateTransformStack = new();
    /// <summary>
    /// Starts at the lowest float so the first time check can never block a rebuild.
    /// </summary>
    private static float locateAutofillLastRefresh = float.MinValue;
    /// <summary>
    /// Set on each scene load; forces the next locate refresh to rebuild regardless of the
    /// throttle.
    /// </summary>
    private static bool locateAutofillDirty = true;

    /// <summary>
    /// Needs to run once before the console is used: applies every Harmony attribute patch declared
    /// in this class and subscribes to scene loads.
    /// </summary>
    public static void Initialize(ManualLogSource logger)
    {
        var harmony = new Harmony("org.bepinex.plugins.qol.consolepatch");
        harmony.PatchAll(typeof(ConsoleScriptPatcher));

        // A new scene has different objects, so the cached locate names are only marked stale
        // here; the rebuild happens the next time a locate argument is typed.
        SceneManager.sceneLoaded += (_, _) => locateAutofillDirty = true;
    }
    /// <summary>
    /// Returning false skips the original registration when the spawn command already has a
    /// first-argument list, so that list is left as it is; otherwise the original runs.
    /// </summary>
    [HarmonyPatch(typeof(ConsoleScript), "RegisterSpawnEntities")]
    [HarmonyPrefix]
    private static bool RegisterSpawnEntities_Prefix()
    {
        var spawnCmd = ConsoleScript.SearchExact("spawn");
        if (spawnCmd != null && spawnCmd.argAutofill != null && spawnCmd.argAutofill.ContainsKey(0))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs after the game registers its own commands. Most additions are guarded by SearchExact so
    /// an existing name is not added a second time, while bind and repeat are always removed and
    /// added again.
    /// </summary>
    [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
    [HarmonyPostfix]
    private static void RegisterAllCommands_Postfix()
    {
        if (ConsoleScript.SearchExact("worldrates") == null)
        {
            ConsoleScript.Commands.Add(new Command(
                "worldrates",
                "Shows current loot% and traps% multipliers.",
                (_) =>
                {
                    if (WorldGeneration.world == null)
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>No active world! :p</color>");
                        return;
                    }
                    // Totals and per-layer multipliers are fractions; multiplied by 100 and
                    // formatted with 0.#, a value of 1.25 prints as 125% and 0.333 as 33.3%.
                    var totalLoot = WorldGeneration.world.totalLootRarity;
                    var totalTrap = WorldGeneration.world.totalTrapRarity;
                    var layerLoot = WorldGeneration.world.lootRarityMultiplier;
                    var layerTrap = WorldGeneration.world.trapRarityMultiplier;

                    ConsoleHelper.LogToConsole(ConsoleScript.instance,
                        $"<color=green>Loot: {totalLoot * 100f:0.#}% | Traps: {totalTrap * 100f:0.#}%</color> " +
                        $"<color=grey>(layer: {layerLoot * 100f:0.#}%/{layerTrap * 100f:0.#}%)</color>");
                })
            );
        }

        // Remove the vanilla fucklore command if it exists so we can always add our version
        if (ConsoleScript.SearchExact("fucklore") != null)
        {
            // RemoveAll compares names case-insensitively, so every casing variant is dropped
            // before the replacement below is added.
            ConsoleScript.Commands.RemoveAll(cmd =>
                cmd != null && cmd.name.Equals("fucklore", StringComparison.OrdinalIgnoreCase));
        }

        if (ConsoleScript.SearchExact("fucklore") == null)
        {
            ConsoleScript.Commands.Add(new Command(
                "fucklore",
                "Toggles always skipping the fullscreen intro lore.",
                (_) =>
                {
                    // The toggle returns the new state, which picks the message shown.
                    var enabled = PreRunScriptPatcher.ToggleAlwaysSkipLore();
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, enabled
                        ? "Always skipping the lore now..."
                        : "Always showing the lore now.");
                })
            );
        }

        if (ConsoleScript.SearchExact("toggleExperimentalFeatures") == null)
        {
            ConsoleScript.Commands.Add(new Command(
                "toggleExperimentalFeatures",
                "Toggles experimental QoL features.",
                (_) =>
                {
                    var enabled = QoLModSettings.ToggleExperimentalFeatures();
                    ConsoleHelper.LogToConsole(
                        ConsoleScript.instance,
                        "Experimental features " + (enabled ? "enabled" : "disabled") + ". Reopen the settings menu to refresh experimental options."
                    );
                })
            );
        }

        // The autofill lists come from BodyFieldReader, and HandleDescriptionText_Prefix calls
        // BodyFieldReader.RefreshAutofill on every redraw.
        if (ConsoleScript.SearchExact("getbodyfield") == null)
        {
            ConsoleScript.Commands.Add(new Command(
                "getbodyfield",
                "Reads a field from the player's Body without changing it.",
                BodyFieldReader.GetBodyField,
                BodyFieldReader.BodyAutofill(),
                new("string field", "The field you want to read"),
                new("string player", "(multiplayer) Name of the player to read from")
            ));
        }

        if (ConsoleScript.SearchExact("getlimbfield") == null)
        {
            ConsoleScript.Commands.Add(new Command(
                "getlimbfield",
                "Reads a field from one of the player's limbs without changing it.",
                BodyFieldReader.GetLimbField,
                BodyFieldReader.LimbAutofill(),
                new("string limb", "Name of your desired limb"),
                new("string field", "The field you want to read"),
                new("string player", "(multiplayer) Name of the player to read from")
            ));
        }

        // Argument 0 completes from CharacterSwapManager's race list, built once when the command
        // is registered.
        if (ConsoleScript.SearchExact("switchcharacter") == null) {
            ConsoleScript.Commands.Add(new Command(
                "switchcharacter",
                "Switch your character type mid-game.",
                CharacterSwapManager.SwapCommand,
                new Dictionary<int, List<string>>
                {
                    { 0, CharacterSwapManager.RaceAutofill() }
                },
                new("string character", "experiment, milky or dune"),
                new("bool changeSkillRatio", "(optional, default true) Convert skill progress.")
            ));
        }

        if (ConsoleScript.SearchExact("nexus") == null)
        {
            ConsoleScript.Commands.Add(new Command(
                "nexus",
                "Open the Nexus Mods page for an installed mod. Usage: nexus <name or guid>",
                args =>
                {
                    // args[0] is the command name itself, so fewer than two elements means no
                    // query was typed.
                    if (args == null || args.Length < 2)
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>Usage: nexus &lt;name or guid&gt;</color>");
                        return;
                    }

                    // Rejoining the remaining words lets names containing spaces be looked up:
                    // nexus My Mod queries "My Mod".
                    var query = string.Join(" ", args.Skip(1)).Trim();
                    if (string.IsNullOrWhiteSpace(query))
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>Usage: nexus &lt;name or guid&gt;</color>");
                        return;
                    }

                    // Looks the mod up by name or plugin GUID; on a miss the query is echoed back
                    // and nothing is opened.
                    if (!ModManagementSettings.TryGetNexusPageUrl(query, out var url))
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=orange>No mod matches \"{query}\". Try the mod name or its BepInEx plugin GUID.</color>");
                        return;
                    }

                    // Application.OpenURL hands the link to the operating system, which normally
                    // opens it in the default browser.
                    Application.OpenURL(url);
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=green>Opened Nexus page: {url}</color>");
                },
                BuildNexusCommandAutofill(),
                ("name or guid", "Mod name or BepInEx plugin GUID")
            ));
        }

        // Remove the vanilla bind command if it exists so we can always add our version
        ConsoleScript.Commands.RemoveAll(cmd =>
            cmd != null && cmd.name.Equals("bind", StringComparison.OrdinalIgnoreCase));

        // Binds are stored twice: in the live customBinds keyed by KeyCode and in
        // settings.customBinds keyed by the KeyCode's name, and every change rewrites the settings
        // file through WriteConsoleSettings.
        ConsoleScript.Commands.Add(new Command("bind", "Manages custom command binds, by either adding/removing/listing them.",
            static (args) =>
            {
                // Needs at least an action word after the command name.
                if (args.Length <= 1)
                    throw new Exception($"Expected at least {1} argument{'s'}, but got {args.Length - 1}.");

                var bindAction = args[1];
                switch (bindAction)
                {
                    case "add":
                        {
                            // add needs a key and a command string, so at least four elements, as
                            // in bind add F5 heal;spawn_crate.
                            if (args.Length <= 3)
                                throw new Exception($"Expected at least {3} argument{'s'}, but got {args.Length - 1}.");

                            // Enum.TryParse is called without ignoreCase, so the KeyCode name must
                            // match its exact casing, such as F5 or Space; numeric strings parse
                            // as well.
                            if (!Enum.TryParse(args[2], out KeyCode keyCode))
                                throw new Exception($"\"{args[2]}\" is not a valid keycode!");

                            var bind = new KeyValuePair<KeyCode, string>(keyCode, args[3]);

                            // Both stores receive the same pair so the running console and the
                            // saved settings agree.
                            ConsoleScript.instance.customBinds.Add(bind.Key, bind.Value);
                            ConsoleScript.instance.settings.customBinds.Add(bind.Key.ToString(), bind.Value);

                            ConsoleHelper.LogToConsole(ConsoleScript.instance, $"Bound \"{args[2]}\" to \"{args[3]}\".");
                            WriteConsoleSettings();
                            break;
                        }
                    case "remove":
                        {
                            if (args.Length <= 2)
                                throw new Exception($"Expected at least {2} argument{'s'}, but got {args.Length - 1}.");

                            if (!Enum.TryParse(args[2], out KeyCode keyCode))
                                throw new Exception($"\"{args[2]}\" is not a valid keycode!");

                            // The settings copy is updated and the file rewritten only when the
                            // live dictionary actually held the key.
                            if (ConsoleScript.instance.customBinds.Remove(keyCode))
                            {
                                ConsoleScript.instance.settings.customBinds.Remove(keyCode.ToString());
                                ConsoleHelper.LogToConsole(ConsoleScript.instance, $"Removed bind for \"{args[2]}\".");
                                WriteConsoleSettings();
                            }
                            else
                            {
                                ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=orange>No bind found for \"{args[2]}\".</color>");
                            }
                            break;
                        }
                    case "clear":
                        {
                            // Empties both stores and saves, which leaves an empty bind list on
                            // disk.
                            ConsoleScript.instance.customBinds.Clear();
                            ConsoleScript.instance.settings.customBinds.Clear();
                            ConsoleHelper.LogToConsole(ConsoleScript.instance, "Cleared all custom binds.");
                            WriteConsoleSettings();
                            break;
                        }
                    case "list":
                        {
                            // An empty live dictionary gets a single message instead of an empty
                            // join.
                            if (ConsoleScript.instance.customBinds.Count == 0)
                            {
                                ConsoleHelper.LogToConsole(ConsoleScript.instance, "No command binds active.");
                                break;
                            }

                            var binds = new List<string>();
                            foreach (var bind in ConsoleScript.instance.customBinds)
                            {
                                binds.Add($"\"{bind.Key}\" bound to \"{bind.Value}\"");
                            }

                            ConsoleHelper.LogToConsole(ConsoleScript.instance, string.Join("\n", binds));
                            break;
                        }
                    default:
                        throw new Exception($"\"{args[1]}\" is not a valid bind action!");
                }
            },
            (
                new Dictionary<int, List<string>>
                {
                    { 0, ["add", "remove", "clear", "list"] },
                    { 1, Enum.GetNames(typeof(KeyCode)).ToList() }
                }
            ),
            [new("string action", "add to add new binds, remove to remove a bind, clear to clear all binds and list to list all binds"),
                new("keycode", "(if adding/removing) Keyboard button to bind"),
                new("string action", "(if adding) Commands to run, separated by ; and spaces replaced by _")]
        ));

        // Remove the vanilla repeat command if it exists so we can always add our version
        ConsoleScript.Commands.RemoveAll(cmd =>
            cmd != null && cmd.name.Equals("repeat", StringComparison.OrdinalIgnoreCase));
        // Always replaced. Parsing, timing and the optional name used by controlrepeat are all
        // handled by RepeatCommandManager.StartRepeat; no autofill lists are given.
        ConsoleScript.Commands.Add(new Command(
            "repeat",
            "Runs a specified series of commands a specified amount of times with a delay. Optional name allows control via controlrepeat.",
            RepeatCommandManager.StartRepeat,
            null,
            new("int times", "How many times to repeat the command"),
            new("float delay", "How long to wait between each repeat, in seconds"),
            new("string command", "Commands to run, separated by ; and spaces replaced by _"),
            new("string name", "(optional) Name for this repeat command, used by controlrepeat")
        ));

        if (ConsoleScript.SearchExact("controlrepeat") == null)
        {
            // Argument 1 starts as an empty list here; HandleDescriptionText_Prefix calls
            // RepeatCommandManager.RefreshAutofill on every redraw.
            ConsoleScript.Commands.Add(new Command(
                "controlrepeat",
                "Pauses, unpauses, stops or lists active repeat commands by name.",
                RepeatCommandManager.Control,
                new Dictionary<int, List<string>>
                {
                    { 0, new List<string> { "pause", "unpause", "stop", "list" } },
                    { 1, new List<string>() }
                },
                new("string action", "pause, unpause, stop or list"),
                new("string name", "(if not listing) Name of the repeat command")
            ));
        }

        // Fills the layer lists now in case a world already exists; skiplayer is refreshed again
        // after each world generation.
        RefreshSkipLayerCommandAutofill();
        RefreshApplyLayerModifierCommandAutofill();

        // Returns when controllerbind already exists, which also skips the runatstart and
        // listcustomcommands registrations further down.
        if (ConsoleScript.SearchExact("controllerbind") != null) return;

        // --- Controller binding command ---
        var buttonAutofill = new List<string>
        {
            "A", "B", "X", "Y",
            "DpadUp", "DpadDown", "DpadLeft", "DpadRight",
            "Start", "Back", "RT", "LT",
            "reset", "actions", "info"
        };

        var actionAutofill = new List<string>
        {
            "jump", "itemuse", "throw", "attack",
            "iteminteract", "toggleinventory", "woundview", "craft",
            "switchhands", "pause", "console", "autopick", "none"
        };

        // Position 0 completes button names plus the keywords reset, actions and info; position 1
        // completes action names.
        var autofillDict = new Dictionary<int, List<string>>
        {
            { 0, buttonAutofill },
            { 1, actionAutofill }
        };

        ConsoleScript.Commands.Add(new Command(
            "controllerbind",
            "Set or view controller button bindings",
            (args) =>
            {
                // With no arguments, the current bindings are listed.
                if (args.Length <= 1)
                {
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, ControllerBindings.ListBindings());
                    return;
                }

                // A single argument is only meaningful as reset, actions or info, matched in any
                // casing; anything else prints the usage line.
                if (args.Length == 2)
                {
                    // Check for special keywords
                    if (args[1].Equals("reset", StringComparison.OrdinalIgnoreCase))
                    {
                        ControllerBindings.ResetBindings();
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=green>Controller bindings reset to defaults</color>");
                        return;
                    }

                    if (args[1].Equals("actions", StringComparison.OrdinalIgnoreCase))
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, ControllerBindings.ListActions());
                        return;
                    }

                    if (args[1].Equals("info", StringComparison.OrdinalIgnoreCase))
                    {
                        // The controller manager may not exist yet, so it is checked before asking
                        // for debug text.
                        if (ControllerInputManager.Instance == null)
                        {
                            ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>Controller manager not initialized</color>");
                            return;
                        }
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=green>{ControllerInputManager.Instance.GetDebugInfo()}</color>");
                        return;
                    }

                    // Single argument - show usage
                    ConsoleHelper.LogToConsole(ConsoleScript.instance,
                        "<color=orange>Usage: controllerbind <button> <action> OR controllerbind reset/actions/info</color>");
                    return;
                }

                // Exactly a button and an action: SetBinding reports success, and on failure the
                // valid action names are printed to help correct the input.
                if (args.Length == 3)
                {
                    var button = args[1];
                    var action = args[2];

                    if (ControllerBindings.SetBinding(button, action))
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=green>Bound {button} to {action}</color>");
                    }
                    else
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=red>Failed to bind {button} to {action}</color>");
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, ControllerBindings.ListActions());
                    }
                }
                else
                {
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>Too many arguments</color>");
                }
            },
            autofillDict,
            new("button", "Button name (A, B, X, Y, DpadUp, etc.)"),
            new("action", "Action to bind (jump, attack, craft, etc.)")
        ));

        // Commands are saved in PlayerPrefs under RunAtStart and executed by
        // FinishWorldGeneration_RunStartCommands when a fresh run's world has been generated.
        if (ConsoleScript.SearchExact("runatstart") == null) {
                    ConsoleScript.Commands.Add(new Command(
            "runatstart",
            "Sets commands to execute on a fresh run (split by ;). Usage: runatstart [commands] OR runatstart clear",
            (args) =>
            {
                // Without arguments, the stored value is shown; a missing or empty value reads as
                // none set.
                if (args.Length < 2)
                {
                    var saved = PlayerPrefs.GetString("RunAtStart", "");
                    ConsoleHelper.LogToConsole(ConsoleScript.instance,
                        string.IsNullOrEmpty(saved) ? "No start commands set." : $"Current start commands: {saved}");
                    return;
                }

                // The rest of the line is rejoined with spaces and stored as typed, including any
                // ; separators.
                var input = string.Join(" ", args.Skip(1));

                // Only a sole word clear, in any casing, deletes the key; anything else replaces
                // the stored string and saves PlayerPrefs.
                if (input.Equals("clear", StringComparison.OrdinalIgnoreCase))
                {
                    PlayerPrefs.DeleteKey("RunAtStart");
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, "Cleared start commands!");
                }
                else
                {
                    PlayerPrefs.SetString("RunAtStart", input);
                    PlayerPrefs.Save();
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, $"Saved start commands: {input}");
                }
            }));
                }

        if (ConsoleScript.SearchExact("listcustomcommands") == null) {
                    ConsoleScript.Commands.Add(new Command(
            "listcustomcommands",
            "Lists the custom commands you added with addcustomcommand.",
            (args) =>
            {
                // Null-conditional access treats a missing console or missing settings the same as
                // having no custom commands.
                var customCommands = ConsoleScript.instance?.settings?.customCommands;

                if (customCommands == null || customCommands.Count == 0)
                {
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>No custom commands found.</color>");
                    return;
                }

                var msg = $"<color=green>Custom Commands ({customCommands.Count}):</color>\n";
                foreach (var entry in customCommands)
                {
                    // Each entry is split on spaces: the first word is shown as the name, the
                    // second as a label and the third as a preview, with underscores turned back
                    // into spaces and missing parts left empty. The entry greet Say_hi say_hello
                    // prints as greet - Say hi [say hello].
                    var parts = entry.Split(' ');
                    var display = parts.Length > 1 ? parts[1].Replace('_', ' ') : "";
                    var preview = parts.Length > 2 ? parts[2].Replace('_', ' ') : "";
                    msg += $"<color=yellow>{parts[0]}</color> - {display} <color=#888888>[{preview}]</color>\n";
                }
                // TrimEnd drops the newline left after the last entry.
                ConsoleHelper.LogToConsole(ConsoleScript.instance, msg.TrimEnd());
            }
        ));
        }
    }

    /// <summary>
    /// Runs before each command executes. Returning false cancels the original, which happens when
    /// a client heal or spawn has been forwarded to the host; args is taken by ref so the rewrite
    /// of a bare explode reaches the original.
    /// </summary>
    [HarmonyPatch(typeof(ConsoleScript), "TryExecuteCommand")]
    [HarmonyPrefix]
    private static bool TryExecuteCommand_Prefix(ref string[] args, ConsoleScript __instance)
    {
        if (TryForwardClientHealCommand(ref args))
            return false;

        if (TryForwardClientSpawnCommand(ref args))
            return false;

        if (args != null && args.Length == 1 && args[0].Equals("explode", StringComparison.OrdinalIgnoreCase))
        {
            // A bare explode becomes explode cursor, and returning true lets the original run with
            // the rewritten arguments.
            args = ["explode", "cursor"];
            return true;
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the nexus argument list from the current mod list; does nothing until the command
    /// has been registered.
    /// </summary>
    internal static void RefreshNexusCommandAutofill()
    {
        var command = ConsoleScript.SearchExact("nexus");
        if (command == null)
            return;

        command.argAutofill = BuildNexusCommandAutofill();
    }

    /// <summary>
    /// Only position 0, the query, has suggestions.
    /// </summary>
    private static Dictionary<int, List<string>> BuildNexusCommandAutofill()
    {
        return new Dictionary<int, List<string>>
        {
            { 0, ModManagementSettings.GetNexusAutofillEntries() }
        };
    }

    /// <summary>
    /// Needs the command, a generated world and its biome titles; without any of them the list is
    /// left untouched. Creates the autofill dictionary when missing and replaces only position 0.
    /// </summary>
    internal static void RefreshSkipLayerCommandAutofill()
    {
        var command = ConsoleScript.SearchExact(LayerIndexCommandName);
        var world = WorldGeneration.world;
        if (command == null || world == null || world.biomeTitles == null)
        {
            return;
        }

        if (command.argAutofill == null)
        {
            command.argAutofill = new Dictionary<int, List<string>>();
        }

        command.argAutofill[0] = BuildSkipLayerCommandAutofill(world.biomeTitles, world.amountOfLayers);
    }

    private static List<string> BuildSkipLayerCommandAutofill(string[] biomeTitles, int amountOfLayers)
    {
        // Never lists more entries than there are titles, and treats the layer count as at least
        // 1: 6 titles with 4 layers gives indexes 0 to 3, and a layer count of 0 still offers
        // index 0 when that title exists.
        var count = Mathf.Min(biomeTitles.Length, Mathf.Max(amountOfLayers, 1));
        var autofill = new List<string>(count);

        for (var i = 0; i < count; i++)
        {
            // Blank titles are skipped, but i keeps counting, so each entry's number still matches
            // its layer index.
            if (!string.IsNullOrWhiteSpace(biomeTitles[i]))
            {
                // Newlines inside a title are flattened so each suggestion stays on one line:
                // index 2 with title A\nB becomes "2 - A B".
                autofill.Add(i + LayerAutofillSeparator + biomeTitles[i].Replace('\n', ' '));
            }
        }

        return autofill;
    }

    /// <summary>
    /// Lists every layer modifier name with its position, as "0 - name"; GetAutofillCompletion
    /// later inserts only the number.
    /// </summary>
    internal static void RefreshApplyLayerModifierCommandAutofill()
    {
        var command = ConsoleScript.SearchExact(LayerModifierCommandName);
        if (command == null)
        {
            return;
        }

        if (command.argAutofill == null)
        {
            command.argAutofill = new Dictionary<int, List<string>>();
        }

        var entries = new List<string>(LayerModifierPatcher.ModifierNames.Count);
        for (var i = 0; i < LayerModifierPatcher.ModifierNames.Count; i++)
        {
            entries.Add(i + LayerAutofillSeparator + LayerModifierPatcher.ModifierNames[i]);
        }

        command.argAutofill[0] = entries;
    }

    /// <summary>
    /// Acts only on a pure client with networking running; a host or a single-player game falls
    /// through to the normal heal. Every other outcome consumes the command by emptying args and
    /// returning true.
    /// </summary>
    private static bool TryForwardClientHealCommand(ref string[] args)
    {
        if (args == null || args.Length == 0 || !args[0].Equals("heal", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!MultiplayerCompat.IsNetworkRunning || !MultiplayerCompat.IsClient || MultiplayerCompat.IsServer)
            return false;

        // When the host forbids client cheats the command is still consumed, so nothing runs
        // locally.
        if (!MultiplayerCommandUtil.AreClientCheatCommandsAllowed())
        {
            ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>Host has sv_cheats or client commands disabled.</color>");
            // Empty args also make TryExecuteCommand_Postfix, which reads the same argument,
            // return early, so the local limb and mindwipe cleanup is not run on the client.
            args = [];
            return true;
        }

        if (!MultiplayerCommandUtil.SendClientHealRequest())
            ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>Failed to send heal request to host.</color>");
        else
            ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=grey>Forwarded heal request to host.</color>");

        args = [];
        return true;
    }

    /// <summary>
    /// Needs at least an entity name; a bare spawn is left to the original command. Uses the same
    /// client-only rule and consume-on-every-outcome behavior as heal forwarding.
    /// </summary>
    private static bool TryForwardClientSpawnCommand(ref string[] args)
    {
        if (args == null || args.Length < 2 || !args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!MultiplayerCompat.IsNetworkRunning || !MultiplayerCompat.IsClient || MultiplayerCompat.IsServer)
            return false;

        // A build failure with a message is shown in orange; the command is consumed either way.
        if (!TryBuildClientSpawnCommand(args, out var commandString, out var errorMessage))
        {
            if (!string.IsNullOrEmpty(errorMessage))
                ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=orange>{errorMessage}</color>");
            args = [];
            return true;
        }

        if (!MultiplayerCommandUtil.SendClientSpawnRequest(commandString))
            ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>Failed to send spawn request to host.</color>");
        else
            ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=grey>Forwarded spawn request to host.</color>");

        args = [];
        return true;
    }

    /// <summary>
    /// Turns the typed arguments into one spawn string for the host, with the position resolved to
    /// numbers on this client so cursor and player refer to this client's view. With the local body
    /// at (3, -2), spawn crate player becomes spawn crate 3,-2.
    /// </summary>
    private static bool TryBuildClientSpawnCommand(string[] args, out string commandString, out string errorMessage)
    {
        commandString = null;
        errorMessage = null;

        // At most five elements: spawn, entity, position, condition and amount.
        if (args.Length > 5)
        {
            errorMessage = "Spawn forwarding accepts at most entity, position, condition, and amount.";
            return false;
        }

        var entityArg = args[1];
        // A missing position defaults to cursor; the resolver's errorMessage is passed straight
        // through.
        if (!TryResolveClientSpawnPosition(args.Length > 2 ? args[2] : "cursor", out var resolvedPosition, out errorMessage))
            return false;

        var forwarded = new List<string>
        {
            "spawn",
            entityArg,
            FormatVector2(resolvedPosition)
        };

        // Condition and amount are copied unchanged and in their original order.
        if (args.Length > 3)
            forwarded.Add(args[3]);

        if (args.Length > 4)
            forwarded.Add(args[4]);

        commandString = string.Join(" ", forwarded);
        return true;
    }

    /// <summary>
    /// Keywords match in any casing; anything else has to be two comma-separated invariant-culture
    /// floats, so 12.5,-3 gives (12.5, -3). random is refused with an error message.
    /// </summary>
    private static bool TryResolveClientSpawnPosition(string positionArg, out Vector2 position, out string errorMessage)
    {
        position = Vector2.zero;
        errorMessage = null;

        switch (positionArg.ToLowerInvariant())
        {
            case "cursor":
                if (Camera.main == null)
                {
                    errorMessage = "Cannot resolve cursor position right now.";
                    return false;
                }

                // ScreenToWorldPoint returns a Vector3; assigning it to the Vector2 keeps x and y
                // and drops z.
                position = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                return true;
            case "player":
                // The null-conditional check covers both a missing player camera and a missing
                // body.
                if (PlayerCamera.main?.body == null)
                {
                    errorMessage = "Cannot resolve player position right now.";
                    return false;
                }

                position = PlayerCamera.main.body.transform.position;
                return true;
            case "random":
                errorMessage = "Client-side MP spawn forwarding does not support random positions.";
                return false;
        }

        // Input such as 1,2,3 or a single number fails the two-part check.
        var parts = positionArg.Split(',');
        if (parts.Length != 2 ||
            !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
        {
            errorMessage = $"\"{positionArg}\" is not a valid position for spawn forwarding.";
            return false;
        }

        position = new Vector2(x, y);
        return true;
    }

    /// <summary>
    /// Invariant culture always writes a period as the decimal point, so the comma between x and y
    /// stays unambiguous: (1.5, -2) becomes 1.5,-2.
    /// </summary>
    private static string FormatVector2(Vector2 position)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0},{1}", position.x, position.y);
    }

    /// <summary>
    /// After a heal has run, also removes mindwipe effects from the local player's body and
    /// restores its dismembered limbs.
    /// </summary>
    [HarmonyPatch(typeof(ConsoleScript), "TryExecuteCommand")]
    [HarmonyPostfix]
    private static void TryExecuteCommand_Postfix(string[] args)
    {
        if (args == null || args.Length == 0)
            return;

        if (!args[0].Equals("heal", StringComparison.OrdinalIgnoreCase))
            return;

        var playerBody = PlayerCamera.main?.body;
        if (playerBody == null)
            return;

        // Every MindwipeScript component is destroyed, not only the one held by the mindWipe
        // field, which is then cleared; Object.Destroy takes effect at the end of the frame.
        var mindwipeScripts = playerBody.GetComponents<MindwipeScript>();
        foreach (var mindwipe in mindwipeScripts)
        {
            UnityEngine.Object.Destroy(mindwipe);
        }
        playerBody.mindWipe = null;

        foreach (var limb in playerBody.limbs)
        {
            // Null entries are skipped; each limb is marked attached again and its GameObject
            // reactivated if it had been disabled.
            if (limb == null) continue;
            limb.dismembered = false;
            if (!limb.gameObject.activeSelf)
            {
                limb.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Adds arrow-key browsing of suggestions and a mouse-position readout while the console is
    /// open; returning false skips the original Update for that frame.
    /// </summary>
    [HarmonyPatch(typeof(ConsoleScript), "Update")]
    [HarmonyPrefix]
    private static bool Update_Prefix(ConsoleScript __instance)
    {
        // With the console closed, the original Update runs untouched.
        if (!__instance.active) return true;

        // Ctrl held, then Alt pressed (both going down in one frame is not needed).
        if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.LeftAlt))
        {
            var mousePosition = Input.mousePosition;
            // Input.mousePosition's y counts up from the bottom of the screen.
            ConsoleHelper.LogToConsole(ConsoleScript.instance, $"X: {mousePosition.x} px from the left, Y : {mousePosition.y} px from the bottom");
        }

        // Reset selection when input changes
        if (__instance.input.text != lastInputBuffer)
        {
            // Any edit resets the selection to the top, since the suggestion list has changed with
            // it.
            selectedAutofillIndex = 0;
            lastInputBuffer = __instance.input.text;
        }

        // Up/Down seek suggestions unless Shift is held, so Shift keeps its input cursor navigation.
        if (!(Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift)) && __instance.descriptionBack.activeSelf && lastSuggestionCount > 0)
        {
            // Up wraps from the first suggestion to the last: with 7 suggestions, index 0 becomes
            // 6. The description is redrawn at once and the original Update is skipped for this
            // frame.
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                selectedAutofillIndex--;
                if (selectedAutofillIndex < 0)
                    selectedAutofillIndex = lastSuggestionCount - 1;
                __instance.HandleDescriptionText(__instance.input.text.Split(' '));
                return false;
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                // Down wraps from the last suggestion back to index 0.
                selectedAutofillIndex++;
                if (selectedAutofillIndex >= lastSuggestionCount)
                    selectedAutofillIndex = 0;
                __instance.HandleDescriptionText(__instance.input.text.Split(' '));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Completes with the currently selected suggestion rather than a fixed one; falls back to the
    /// original when the input is empty or nothing matches.
    /// </summary>
    [HarmonyPatch(typeof(ConsoleScript), "TryFinishCommandPart")]
    [HarmonyPrefix]
    private static bool TryFinishCommandPart_Prefix(ConsoleScript __instance, string[] args)
    {
        if (args.Length == 0 || string.IsNullOrEmpty(args[0]))
            return true;

        if (args.Length == 1)
        {
            // A single word completes the command name from the selected match.
            var searchResults = ConsoleScript.Search(args[0]);
            if (searchResults.Count > 0)
            {
                // Clamp the selectedAutofillIndex
                var index = Mathf.Clamp(selectedAutofillIndex, 0, searchResults.Count - 1);
                // The trailing space moves on to the first argument, so the next redraw shows the
                // argument hints.
                __instance.input.text = searchResults[index].name + " ";
                __instance.SetCaretToEnd();
                return false;
            }
        }
        else
        {
            // The argument index is args.Length - 2 because args[0] is the command and the last
            // element is the word being typed: bind add Sp gives index 1, the KeyCode list.
            var command = ConsoleScript.SearchExact(args[0]);
            if (command != null && command.argAutofill != null && command.argAutofill.TryGetValue(args.Length - 2, out var argAutofill))
            {
                var argSearchResults = ConsoleScript.SearchArgumentAutofill(args[args.Length - 1], argAutofill);
                if (argSearchResults.Count > 0)
                {
                    // Clamp the selectedAutofillIndex
                    var index = Mathf.Clamp(selectedAutofillIndex, 0, argSearchResults.Count - 1);
                    // Every word before the one being typed is kept, that word is replaced by the
                    // chosen entry, and a trailing space starts the next argument.
                    __instance.input.text = string.Join(" ", args.Take(args.Length - 1).ToArray()) + ' ' + GetAutofillCompletion(command, argSearchResults[index]) + ' ';
                    __instance.SetCaretToEnd();
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// For skiplayer and applylayermodifier, entries look like "3 - label" and only the text before
    /// the separator is inserted, so "3 - Caves" completes as 3. Other commands insert the entry
    /// unchanged, and so does an entry that lacks the separator or starts with it.
    /// </summary>
    private static string GetAutofillCompletion(Command command, string entry)
    {
        if (!command.name.Equals(LayerIndexCommandName, StringComparison.OrdinalIgnoreCase) &&
            !command.name.Equals(LayerModifierCommandName, StringComparison.OrdinalIgnoreCase))
        {
            return entry;
        }

        var separatorIndex = entry.IndexOf(LayerAutofillSeparator, StringComparison.Ordinal);
        return separatorIndex > 0 ? entry.Substring(0, separatorIndex) : entry;
    }

    /// <summary>
    /// Fully replaces the original description drawing and always returns false. Each call clears
    /// the text and the suggestion count, refreshes the changing autofill lists, then builds either
    /// a list of matching commands or a signature with argument suggestions.
    /// </summary>
    [HarmonyPatch(typeof(ConsoleScript), "HandleDescriptionText")]
    [HarmonyPrefix]
    private static bool HandleDescriptionText_Prefix(ConsoleScript __instance, string[] args)
    {
        __instance.descriptionText.text = "";
        lastSuggestionCount = 0;

        // The lists are refreshed before any search below, so suggestions reflect the current
        // scene, active repeats and body fields.
        RefreshLocateAutofill(args);
        RepeatCommandManager.RefreshAutofill();
        BodyFieldReader.RefreshAutofill(args);

        // The caret's screen position is known only when it sits on an existing character; at the
        // very end of the text the box stays where it was.
        if (__instance.input.caretPosition >= 0 && __instance.input.caretPosition < __instance.input.textComponent.textInfo.characterCount)
        {
            // The character's bottom-left corner is converted through the input field's transform
            // to world space, and the box is placed 35 units below it.
            var caretPosition = __instance.input.textComponent.textInfo.characterInfo[__instance.input.caretPosition].bottomLeft;
            var worldPosition = __instance.input.transform.TransformPoint(caretPosition);
            __instance.descriptionText.transform.position = worldPosition + Vector3.down * 35f;
        }

        // Empty input leaves the box blank with a suggestion count of 0.
        if (args.Length == 0 || string.IsNullOrEmpty(args[0])) return false;

        var descriptionText = "";
        if (args.Length == 1)
        {
            // Command-name matches; their count is what the arrow keys cycle through.
            var searchResults = ConsoleScript.Search(args[0]);
            lastSuggestionCount = searchResults.Count;

            if (searchResults.Count == 0)
            {
                __instance.descriptionText.text = "<color=orange>Invalid command \"" + args[0] + "\"";
                return false;
            }

            // Keeps the index valid if the list has shrunk since the last key press.
            selectedAutofillIndex = Mathf.Clamp(selectedAutofillIndex, 0, searchResults.Count - 1);

            // Windowed display: show X suggestions centered around selection
            int windowStart = 0;
            // With 50 matches and index 30, the window starts at 20 and shows 20 to 39, with "...
            // (20 more)" above and "... (10 more)" below; at index 45 the start clamps to 30 and
            // shows 30 to 49 with nothing below.
            if (searchResults.Count > MaxVisibleSuggestions)
            {
                windowStart = selectedAutofillIndex - 10;
                if (windowStart < 0) windowStart = 0;
                int maxStart = searchResults.Count - MaxVisibleSuggestions;
                if (windowStart > maxStart) windowStart = maxStart;
            }
            int windowEnd = Mathf.Min(searchResults.Count, windowStart + MaxVisibleSuggestions);

            if (windowStart > 0)
                descriptionText += $"<color=grey>... ({windowStart} more)</color>\n";

            for (int i = windowStart; i < windowEnd; i++)
            {
                bool selected = i == selectedAutofillIndex;

                if (selected)
                    descriptionText += "<color=yellow>";
                // GetShortDescription is told whether this entry is the selected one.
                descriptionText += searchResults[i].GetShortDescription(selected) + "\n";
                if (selected)
                    descriptionText += "</color>";
            }

            if (windowEnd < searchResults.Count)
                descriptionText += $"<color=grey>... ({searchResults.Count - windowEnd} more)</color>\n";
        }
        else
        {
            // Two or more words: show the command's signature with the argument being typed
            // highlighted.
            var command = ConsoleScript.SearchExact(args[0]);
            if (command == null)
            {
                __instance.descriptionText.text = "<color=orange>Invalid command \"" + args[0] + "\"";
                return false;
            }

            descriptionText = command.name + " ";
            // args[0] is the command name, so args.Length - 2 is the argument being typed; when
            // more words are typed than the command describes, no entry is highlighted.
            var currentArg = args.Length - 2;

            for (int i = 0; i < command.argDescription.Length; i++)
            {
                if (i == currentArg)
                {
                    // The current argument shows its name and description, the others only their
                    // names; the same " - " text joins them.
                    descriptionText += $"<color=yellow>[{command.argDescription[i].Item1}{LayerAutofillSeparator}{command.argDescription[i].Item2}] </color>";
                }
                else
                {
                    descriptionText += $"[{command.argDescription[i].Item1}] ";
                }
            }

            // Only positions that have an autofill list get suggestions under the signature.
            if (command.argAutofill != null && command.argAutofill.TryGetValue(currentArg, out var argAutofill))
            {
                // Suggestion name
                var argSearchResults = ConsoleScript.SearchArgumentAutofill(args[args.Length - 1], argAutofill);
                // With no matches the count becomes 0 and the index is left unclamped; arrow
                // browsing stays off until matches return.
                lastSuggestionCount = argSearchResults.Count;

                descriptionText += "\n";

                // do a select wrap cut on the result search
                if (argSearchResults.Count > 0)
                    selectedAutofillIndex = Mathf.Clamp(selectedAutofillIndex, 0, argSearchResults.Count - 1);

                // Windowed display for argument suggestions
                int argWindowStart = 0;
                // Same window rule as the command list above, applied to argument matches.
                if (argSearchResults.Count > MaxVisibleSuggestions)
                {
                    argWindowStart = selectedAutofillIndex - 10;
                    if (argWindowStart < 0) argWindowStart = 0;
                    int maxStart = argSearchResults.Count - MaxVisibleSuggestions;
                    if (argWindowStart > maxStart) argWindowStart = maxStart;
                }
                int argWindowEnd = Mathf.Min(argSearchResults.Count, argWindowStart + MaxVisibleSuggestions);

                if (argWindowStart > 0)
                    descriptionText += $"<color=grey>... ({argWindowStart} more)</color>\n";

                for (int i = argWindowStart; i < argWindowEnd; i++)
                {
                    bool selected = i == selectedAutofillIndex;

                    if (selected)
                        descriptionText += "<color=yellow>";
                    descriptionText += argSearchResults[i] + "\n";
                    if (selected)
                        descriptionText += "</color>";
                }

                if (argWindowEnd < argSearchResults.Count)
                    descriptionText += $"<color=grey>... ({argSearchResults.Count - argWindowEnd} more)</color>\n";
            }
        }

        // The finished text is assigned once, replacing the blank set at the start.
        __instance.descriptionText.text = descriptionText;
        return false;
    }

    // --- Locate autofill ---

    private static void RefreshLocateAutofill(string[] args)
    {
        // Acts only while the first locate argument is being typed (exactly two elements). Ensures
        // locate has a position-0 list and refills that same List instance in place.
        if (args == null || args.Length != 2 ||
            !args[0].Equals("locate", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var locate = ConsoleScript.SearchExact("locate");
        if (locate == null)
            return;

        if (locate.argAutofill == null)
            locate.argAutofill = new Dictionary<int, List<string>>();

        if (!locate.argAutofill.TryGetValue(0, out var autofill))
        {
            autofill = new List<string>();
            locate.argAutofill[0] = autofill;
        }

        // Unless a scene load marked the cache dirty, rebuilds at most once per
        // LocateAutofillRefreshSeconds of real time, so typing does not rescan the scene on every
        // keystroke.
        if (!locateAutofillDirty &&
            Time.realtimeSinceStartup - locateAutofillLastRefresh < LocateAutofillRefreshSeconds)
        {
            return;
        }

        locateAutofillDirty = false;
        locateAutofillLastRefresh = Time.realtimeSinceStartup;
        BuildLocateAutofill(autofill);
    }

    /// <summary>
    /// Clears the list and collects names from every root object of the active scene that is not
    /// skipped, then sorts them case-insensitively. With no world, the list is left empty.
    /// </summary>
    private static void BuildLocateAutofill(List<string> autofill)
    {
        autofill.Clear();
        locateAutofillSeen.Clear();

        if (WorldGeneration.world == null)
            return;

        var scene = SceneManager.GetActiveScene();
        if (!scene.IsValid())
            return;

        foreach (var root in scene.GetRootGameObjects())
        {
            if (root == null || ShouldSkipLocateRoot(root))
                continue;

            CollectLocateNames(root.transform, autofill);
        }

        autofill.Sort(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A root is skipped when it has a Canvas, its name starts with Player or Camera, is on the
    /// blacklist, contains "particle" anywhere, or has two characters or fewer; skipping a root
    /// also skips its whole hierarchy.
    /// </summary>
    private static bool ShouldSkipLocateRoot(GameObject root)
    {
        if (root.GetComponent<Canvas>() != null)
            return true;

        var name = root.name;
        return name.StartsWith("Player", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Camera", StringComparison.OrdinalIgnoreCase)
            || LocateBlacklist.Contains(name)
            || name.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0
            || name.Length <= 2;
    }

    /// <summary>
    /// Breadth-first walk that uses the list as a queue: index i moves forward while children are
    /// appended to the end. A skipped transform's children are never queued, so a skipped object
    /// hides everything below it.
    /// </summary>
    private static void CollectLocateNames(Transform root, List<string> autofill)
    {
        locateTransformStack.Clear();
        locateTransformStack.Add(root);

        for (var i = 0; i < locateTransformStack.Count; i++)
        {
            var current = locateTransformStack[i];
            if (ShouldSkipLocateTransform(current))
                continue;

            var name = NormalizeLocateName(current.name);
            // Names that normalize to empty are dropped, and HashSet.Add returning false filters
            // duplicates across all roots of this rebuild.
            if (name.Length > 0 && locateAutofillSeen.Add(name))
                autofill.Add(name);

            var childCount = current.childCount;
            for (var childIndex = 0; childIndex < childCount; childIndex++)
                locateTransformStack.Add(current.GetChild(childIndex));
        }
    }

    /// <summary>
    /// Skips objects carrying UI, camera or event system components, and by name applies the Player
    /// prefix, blacklist and particle rules; the Camera prefix and short-name rules apply only to
    /// roots.
    /// </summary>
    private static bool ShouldSkipLocateTransform(Transform t)
    {
        var go = t.gameObject;

        if (go.GetComponent<Canvas>() != null ||
               go.GetComponent<CanvasRenderer>() != null ||
               go.GetComponent<Graphic>() != null ||
               go.GetComponent<LayoutGroup>() != null ||
               go.GetComponent<Camera>() != null ||
               go.GetComponent<EventSystem>() != null)
        {
            return true;
        }

        var name = go.name;
        if (name.StartsWith("Player", StringComparison.OrdinalIgnoreCase) ||
            LocateBlacklist.Contains(name) ||
            name.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Strips trailing (Clone) and numeric (n) suffixes repeatedly, then keeps only the first word:
    /// "Crate (3) (Clone)" becomes Crate, "Big Rock(Clone)" becomes Big, and "Lamp (on)" stops at
    /// the non-matching suffix and is then cut to Lamp.
    /// </summary>
    private static string NormalizeLocateName(string objectName)
    {
        var value = objectName.TrimEnd();

        while (value.Length > 0 && value[value.Length - 1] == ')')
        {
            var suffixStart = value.LastIndexOf('(');
            if (suffixStart < 0)
                break;

            // Text between the last "(" and the closing ")", trimmed; for "()" it is empty, which
            // IsAllDigits rejects, ending the loop.
            var suffix = value.Substring(suffixStart + 1, value.Length - suffixStart - 2).Trim();
            if (!suffix.Equals("Clone", StringComparison.OrdinalIgnoreCase) && !IsAllDigits(suffix))
                break;

            value = value.Substring(0, suffixStart).TrimEnd();
        }

        var spaceIndex = value.IndexOf(' ');
        if (spaceIndex >= 0)
            value = value.Substring(0, spaceIndex);

        return value.TrimEnd();
    }

    /// <summary>
    /// An empty string is not all digits; only ASCII 0 to 9 count, so other Unicode digits fail.
    /// </summary>
    private static bool IsAllDigits(string value)
    {
        if (value.Length == 0)
            return false;

        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] < '0' || value[i] > '9')
                return false;
        }

        return true;
    }

    /// <summary>
    /// After a world finishes generating, the skiplayer list is refreshed for the new layers, and
    /// on a fresh run (not a loaded save) with a console present, the saved RunAtStart string is
    /// announced and executed.
    /// </summary>
    [HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
    [HarmonyPostfix]
    private static void FinishWorldGeneration_RunStartCommands()
    {
        RefreshSkipLayerCommandAutofill();

        if (!SaveSystem.loadedRun &&
            ConsoleScript.instance != null &&
            PlayerPrefs.HasKey("RunAtStart"))
        {
            var value = PlayerPrefs.GetString("RunAtStart");
            if (!string.IsNullOrEmpty(value))
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance, "Running your startup commands!...");
                ConsoleHelper.RunCommandString(ConsoleScript.instance, value);
            }
        }
    }

    /// <summary>
    /// Writes the console settings, including the bind copies, to ConsoleScript.configPath as
    /// indented JSON. The hex color strings are recomputed from the Color values first so the saved
    /// hex fields match; does nothing without a console or settings.
    /// </summary>
    private static void WriteConsoleSettings()
    {
        var instance = ConsoleScript.instance;
        if (instance == null || instance.settings == null)
            return;

        instance.settings.hexTextColor = "#" + ColorUtility.ToHtmlStringRGB(instance.settings.textColor);
        instance.settings.hexBackgroundColor = "#" + ColorUtility.ToHtmlStringRGB(instance.settings.backgroundColor);

        // ReferenceLoopHandling.Error makes serialization throw on a reference cycle, and that
        // exception escapes before File.WriteAllText runs, so the previous file stays in place;
        // otherwise the file is overwritten whole.
        File.WriteAllText(ConsoleScript.configPath, JsonConvert.SerializeObject(
            instance.settings,
            Formatting.Indented,
            new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Error }
        ));
    }
}
