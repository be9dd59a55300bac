// The console jobs: each command typed into the game console as a player would, with one harmless
// mistake the command checks for, and the suggestion box driven by keys.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Each test drives the game through GameHost and HostLoop and reads the console through Type.
/// Type's result holds the lines a command printed, starting with the echoed "&gt; command" line.
/// Many tests change global state (PlayerPrefs, the active run, ConsoleScript settings) and restore
/// it in a finally block, so one failure does not leak into later tests.
/// </summary>
public class ConsoleTests : PluginTest
{
    public ConsoleTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Holds the key for the given number of frames, then releases it and runs one more frame. This
    /// way key-down, key-held and key-up handlers each get a frame. The default gives one frame
    /// down and one frame up.
    /// </summary>
    static void Press(KeyCode key, int frames = 1)
    {
        HostInput.Press(key);
        HostLoop.Steps(frames);
        HostInput.Release(key);
        HostLoop.Step();
    }

    [Fact]
    public void WorldratesNeedsAWorldThenShowsTheRates()
    {
        GameHost.OpenMainMenu();
        // On the title screen there is no world, so the command must refuse before StartRun
        // creates one.
        Assert.Contains("No active world", Type("worldrates"));
        GameHost.StartRun();
        WorldGeneration.world.totalLootRarity = 1.5f;
        WorldGeneration.world.trapRarityMultiplier = 0.25f;
        string printed = Type("worldrates");
        // 1.5 prints as Loot: 150% and 0.25 as the layer's trap share of 25%. The other two
        // figures come from values this test leaves alone, and both read 100%.
        Assert.Contains("Loot: 150% | Traps: 100%", printed);
        Assert.Contains("(layer: 100%/25%)", printed);
    }

    [Fact]
    public void FuckloreTogglesAlwaysSkippingTheLore()
    {
        // A fresh run from the run screen's Start button: the lore shows first, unless it is skipped.
        static void PressStart()
        {
            GameHost.OpenMainMenu();
            // The Start button is clicked through its onClick event rather than a pointer event.
            // Three frames then pass so the scene change or the lore screen takes effect before
            // the checks.
            PreRunScript.instance.mainCanvas.transform.Find("RunSettings/CharSelect/Bottom/Start").GetComponent<Button>().onClick.Invoke();
            HostLoop.Steps(3);
        }
        try
        {
            // The first call must turn skipping on, so the test needs the setting to start off.
            // The finally block deletes qol.game.alwaysskiplore to bring that default back.
            Assert.Contains("Always skipping the lore now", Type("fucklore"));
            // The toggle is kept: every run start skips it, not only the next.
            for (int run = 0; run < 2; run++)
            {
                PressStart();
                // Landing straight in the game scene shows the lore was skipped.
                Assert.Equal(GameHost.GameScene, SceneManager.GetActiveScene().name);
            }

            Assert.Contains("Always showing the lore now", Type("fucklore"));
            PressStart();
            // With showing turned back on, the run screen stays and its lore screen is active.
            Assert.True(PreRunScript.instance.loreScreen.activeSelf);
        }
        finally
        {
            PlayerPrefs.DeleteKey("qol.game.alwaysskiplore");
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void ToggleExperimentalFeaturesFlipsTheSwitch()
    {
        // The stored flag is read with 0 as the default, so a missing key counts as disabled. From
        // 0 the first call enables and the second disables; from 1 the order is reversed.
        int before = PlayerPrefs.GetInt("ExperimentalFeatures", 0);
        try
        {
            string first = Type("toggleExperimentalFeatures");
            Assert.Contains(before == 1 ? "disabled" : "enabled", first);
            Assert.Equal(before == 1 ? 0 : 1, PlayerPrefs.GetInt("ExperimentalFeatures", 0));
            // The lower-case spelling must reach the same command, so at least this name is
            // matched ignoring case.
            Assert.Contains(before == 1 ? "enabled" : "disabled", Type("toggleexperimentalfeatures"));
            Assert.Equal(before, PlayerPrefs.GetInt("ExperimentalFeatures", 0));
        }
        finally
        {
            // The starting value is written back even when the key was absent, which leaves 0
            // stored in its place.
            PlayerPrefs.SetInt("ExperimentalFeatures", before);
        }
    }

    [Fact]
    public void GetBodyFieldAndGetLimbFieldReadThePlayer()
    {
        GameHost.StartRun();
        var body = PlayerCamera.main.body;
        body.charType = 2;
        Assert.Contains("body.charType</color> = <color=yellow>2</color>", Type("getbodyfield charType"));
        var limb = body.limbs[0];
        limb.dismembered = true;
        // Limbs are addressed by their GameObject name, and the bool prints in lower case as true.
        Assert.Contains($"{limb.name}.dismembered</color> = <color=yellow>true", Type($"getlimbfield {limb.name} dismembered"));
        // These check the error paths: no field name, an unknown limb and an unknown field. A
        // player name given outside multiplayer is refused rather than looked up.
        Assert.Contains("Usage: getbodyfield", Type("getbodyfield"));
        Assert.Contains("\"nolimb\" is not a valid limb!", Type("getlimbfield nolimb dismembered"));
        Assert.Contains("Nothing on Body named \"nosuchfield\"", Type("getbodyfield nosuchfield"));
        Assert.Contains("Only the local player can be read outside multiplayer", Type("getbodyfield charType Bob"));
    }

    [Fact]
    public void SwitchCharacterChangesTheRace()
    {
        GameHost.StartRun();
        var body = PlayerCamera.main.body;
        int selected = PreRunScript.characterSelected;
        try
        {
            // The test starts as race 0 at STR 4 with exactly the experience for level 4, so the
            // conversion has a known base.
            body.charType = 0;
            body.skills.STR = 4;
            body.skills.expSTR = Skills.GetExperienceForLevel(4);
            Assert.Contains("Unknown character \"elf\"", Type("switchcharacter elf"));
            Assert.Contains("changeSkillRatio must be true or false.", Type("switchcharacter milky maybe"));
            // Both bad inputs leave the race unchanged.
            Assert.Equal(0, body.charType);

            // Progress past the old base level is carried over at the new race's training rate.
            Assert.Contains("Switched to milky! STR 4 -> 3", Type("switchcharacter milky"));
            // milky is race index 1, and the run screen's selected character follows the switch.
            Assert.Equal(1, body.charType);
            Assert.Equal(1, PreRunScript.characterSelected);
            // Milky with a capital letter still matches the race already in play, so race names
            // are matched ignoring case.
            Assert.Contains("already playing as a milky", Type("switchcharacter Milky"));

            // Without conversion the levels stay and only the training rate changes.
            Type("switchcharacter dune false");
            // STR stays at 3 from the milky switch, and only STRGainMult takes dune's rate of 1.2.
            Assert.Equal(3, body.skills.STR);
            Assert.Equal(1.2f, body.skills.STRGainMult);
        }
        finally
        {
            // Restores the run screen's selected character, which the switch changed.
            PreRunScript.characterSelected = selected;
        }
    }

    [Fact]
    public void BindAddsAKeyThatRunsItsCommands()
    {
        GameHost.StartRun();
        var console = ConsoleScript.instance;
        try
        {
            // The count includes the subcommand. Bare "bind add" gives 1 argument of the 3 needed:
            // add, a key and the commands.
            Assert.Contains("Expected at least 3 arguments, but got 1.", Type("bind add"));
            // Key names must match the KeyCode spelling: lower-case f is refused even though F9 is
            // accepted.
            Assert.Contains("\"f\" is not a valid keycode!", Type("bind add f worldrates"));
            // Commands joined by ';' are stored as one bind and run in order.
            Assert.Contains("Bound \"F9\" to \"worldrates;worldrates\"", Type("bind add F9 worldrates;worldrates"));
            // The bind is written to the config file at once, not only held in memory.
            Assert.Contains("F9", System.IO.File.ReadAllText(ConsoleScript.configPath));
            int before = console.printed.Count;
            Press(KeyCode.F9);
            // One F9 press runs worldrates twice, so exactly two new Loot: 100% lines follow the
            // count taken before.
            Assert.Equal(2, console.printed.Skip(before).Count(l => l.Contains("Loot: 100%")));
            Assert.Contains("\"F9\" bound to", Type("bind list"));
            Assert.Contains("Removed bind for \"F9\"", Type("bind remove F9"));
            // Removing the same bind a second time reports that none is left rather than failing.
            Assert.Contains("No bind found", Type("bind remove F9"));
        }
        finally
        {
            // The bind is cleared from both the live KeyCode map and the saved settings, which are
            // keyed by name. This matters when an assertion failed before remove ran.
            console.customBinds.Remove(KeyCode.F9);
            console.settings.customBinds.Remove("F9");
        }
    }

    [Fact]
    public void RepeatRunsOnAndIsControlledByName()
    {
        GameHost.StartRun();
        var console = ConsoleScript.instance;
        try
        {
            // The count must parse as an integer.
            Assert.Contains("\"x\" is not a valid integer value!", Type("repeat x 0.1 worldrates"));
            // A count of 0 is accepted, prints only the echoed line and starts no repeat.
            Assert.Equal("> repeat 0 0.1 worldrates", Type("repeat 0 0.1 worldrates"));
            int before = console.printed.Count;
            // The arguments are count, delay in seconds, command and name. The first run happens
            // at once, which is why Runs gives 1 right after.
            Assert.Contains("Repeat \"rates\" started: 3x", Type("repeat 3 0.5 worldrates rates", 1));
            int Runs() => console.printed.Skip(before).Count(l => l.Contains("Loot: 100%"));
            Assert.Equal(1, Runs());
            // Names match ignoring case, so RATES pauses the repeat named rates.
            Assert.Contains("Paused repeat \"rates\"", Type("controlrepeat pause RATES"));
            HostLoop.Steps(60);
            // Sixty frames pass while paused and no further run happens.
            Assert.Equal(1, Runs());
            Assert.Contains("rates</color> - <color=orange>paused", Type("controlrepeat list"));
            // The delay counts real time: a stopped game clock does not hold it up.
            Time.timeScale = 0f;
            Type("controlrepeat unpause rates");
            HostLoop.Steps(40);
            // Forty frames with the game clock stopped still bring the second run.
            Assert.Equal(2, Runs());
            Time.timeScale = 1f;
            // A name that is already running cannot be started again.
            Assert.Contains("already active", Type("repeat 2 1 worldrates rates"));
            Type("controlrepeat stop rates");
            HostLoop.Steps(60);
            // After stop no more runs happen, so the count stays at 2 of the 3 asked for.
            Assert.Equal(2, Runs());
            Assert.Contains("No active repeat command named \"rates\"", Type("controlrepeat stop rates"));
        }
        finally
        {
            // Restores the clock and stops the repeat even when an assertion threw mid-test.
            // Stopping a repeat that is already gone only prints a message.
            Time.timeScale = 1f;
            Type("controlrepeat stop rates");
        }
    }

    [Fact]
    public void RunAtStartRunsItsCommandsOnAFreshRunOnly()
    {
        try
        {
            Assert.Contains("Saved start commands: worldrates", Type("runatstart worldrates"));
            // With no argument the command prints the saved list instead of changing it.
            Assert.Contains("Current start commands: worldrates", Type("runatstart"));
            var console = ConsoleScript.instance;
            int before = console.printed.Count;
            GameHost.StartRun();
            var printed = console.printed.Skip(before).ToList();
            // A fresh run prints the banner and then runs worldrates, whose output the next check
            // finds.
            Assert.Contains("Running your startup commands!...", printed);
            Assert.Contains(printed, l => l.Contains("Loot: 100%"));

            // A resumed run (the run screen's Load) does not run them.
            GameHost.OpenMainMenu();
            before = console.printed.Count;
            // LoadRun on the run screen makes the following start a resumed run, and the existing
            // world confirms it really resumed.
            Object.FindObjectOfType<PreRunScript>().LoadRun();
            GameHost.StartRun();
            Assert.True(WorldGeneration.world.worldExists);
            Assert.DoesNotContain("Running your startup commands!...", console.printed.Skip(before));

            // CLEAR in upper case still clears. Clearing deletes the RunAtStart key rather than
            // storing an empty list.
            Assert.Contains("Cleared start commands!", Type("runatstart CLEAR"));
            Assert.False(PlayerPrefs.HasKey("RunAtStart"));
        }
        finally
        {
            // Resets SaveSystem.loadedRun to false and deletes the saved start commands, whatever
            // state the test stopped in.
            SaveSystem.loadedRun = false;
            PlayerPrefs.DeleteKey("RunAtStart");
        }
    }

    [Fact]
    public void ListCustomCommandsShowsTheAddedOnes()
    {
        var console = ConsoleScript.instance;
        // The saved custom commands are copied here so they can be put back after the test clears
        // them.
        var saved = console.settings.customCommands.ToList();
        try
        {
            console.settings.customCommands.Clear();
            Assert.Contains("No custom commands found.", Type("listcustomcommands"));
            Type("addcustomcommand rates Show_rates worldrates;worldrates");
            string listed = Type("listcustomcommands");
            Assert.Contains("Custom Commands (1)", listed);
            // Underscores in the description show as spaces, and the command text appears in grey
            // brackets.
            Assert.Contains("rates</color> - Show rates <color=#888888>[worldrates;worldrates]", listed);
        }
        finally
        {
            console.settings.customCommands.Clear();
            console.settings.customCommands.AddRange(saved);
            // addcustomcommand also registers rates in the global command list, so it is removed
            // there too.
            ConsoleScript.Commands.RemoveAll(c => c.name == "rates");
        }
    }

    [Fact]
    public void NoiseKeepsASoundOverride()
    {
        // With null as the default, saved stays null when the key is absent. The finally block
        // then deletes the key instead of storing a value.
        string saved = PlayerPrefs.GetString("QoL_AudioOverrides", null);
        try
        {
            Assert.Contains("Usage: noise", Type("noise"));
            Assert.Contains("Missing sound name argument.", Type("noise change"));
            Type("noise change Footstep 50");
            // The sound name is stored lower-cased, so Footstep is listed as footstep.
            Assert.Contains("\"footstep\": 50%", Type("noise list"));
            Assert.Contains("footstep", PlayerPrefs.GetString("QoL_AudioOverrides", ""));
            Assert.Contains("Removed override for \"footstep\"", Type("noise remove footstep"));
            Assert.Contains("No custom sound overrides set.", Type("noise list"));
        }
        finally
        {
            Type("noise remove footstep");
            if (saved == null) PlayerPrefs.DeleteKey("QoL_AudioOverrides");
            else PlayerPrefs.SetString("QoL_AudioOverrides", saved);
        }
    }

    [Fact]
    public void ApplyLayerModifierAddsItOnce()
    {
        GameHost.StartRun();
        var world = WorldGeneration.world;
        // Starting from no active modifiers means the final list shows exactly what the command
        // added.
        world.activeModifiers.Clear();
        Assert.Contains("\"bogus\" is not a valid layer modifier!", Type("applylayermodifier bogus"));
        // A modifier can be named by its index: 1 is darkness.
        Assert.Contains("Applied layer modifier darkness", Type("applylayermodifier 1"));
        // A modifier can also be named ignoring case. A second apply of the same modifier is
        // refused, leaving one entry.
        Assert.Contains("darkness is already active", Type("applylayermodifier Darkness"));
        Assert.Equal(new[] { "darkness" }, world.activeModifiers.Select(m => m.name));
    }

    /// <summary>Opens the settings menu on the title screen and sets the Layer Modifier Frequency row for each modifier.</summary>
    static void SetFrequencies(params (string modifier, float value)[] frequencies)
    {
        GameHost.OpenMainMenu();
        // The menu opens under the title screen canvas, and two frames pass for it to build before
        // its tabs are used.
        SettingsMenu.OpenMenu(GameObject.Find("Main Camera/Canvas").transform);
        HostLoop.Steps(2);
        var menu = SettingsMenu.instance;
        menu.SelectTab(Setting.SettingCategory.Mechanics);
        // The row is found by its setting key. Its dropdown picks which modifier the slider at
        // child 1 edits.
        var row = menu.content.Find("qol.game.layermodifierdensity");
        var dropdown = row.GetComponentInChildren<TMPro.TMP_Dropdown>();
        foreach (var (modifier, value) in frequencies)
        {
            // The modifier's option is chosen before the slider is written, so each value goes to
            // its own modifier.
            dropdown.value = dropdown.options.FindIndex(o => o.text == modifier);
            row.GetChild(1).GetComponent<UnityEngine.UI.Slider>().value = value;
        }
        menu.Close();
    }

    [Fact]
    public void LayerModifierFrequencyRowChangesWhatALayerPicks()
    {
        try
        {
            // Flooded at 5 and darkness at 0 must bring flooded in and keep darkness out, checked
            // over three fresh runs.
            SetFrequencies(("flooded", 5f), ("darkness", 0f));
            for (int run = 0; run < 3; run++)
            {
                GameHost.StartRun();
                var picked = WorldGeneration.world.activeModifiers.Select(m => m.name).ToList();
                Assert.Contains("flooded", picked);
                Assert.DoesNotContain("darkness", picked);
            }
            // The multipliers apply to the pick only; the layer keeps its own chances.
            Assert.Equal(0.2f, WorldGeneration.world.layerModifiers[0].chance);
            Assert.Equal(0.2f, WorldGeneration.world.layerModifiers[1].chance);
        }
        finally
        {
            // Both multipliers go back to 1 through the menu. Then the keys the menu wrote are
            // deleted, including the remembered dropdown choice.
            SetFrequencies(("flooded", 1f), ("darkness", 1f));
            foreach (var key in new[] { "LayerModMult_flooded", "LayerModMult_darkness", "SelectedLayerModifierFrequencyTarget" })
                PlayerPrefs.DeleteKey(key);
        }
    }

    [Fact]
    public void HealClearsMindwipeAndReattachesLimbs()
    {
        GameHost.StartRun();
        var body = PlayerCamera.main.body;
        // A MindwipeScript is added and limb 1 is marked dismembered and hidden, so heal has both
        // to undo.
        body.mindWipe = body.gameObject.AddComponent<MindwipeScript>();
        var limb = body.limbs[1];
        limb.dismembered = true;
        limb.gameObject.SetActive(false);
        Type("heal");
        // heal must destroy the component and clear the reference, and it must both un-dismember
        // and reactivate the limb.
        Assert.Null(body.GetComponent<MindwipeScript>());
        Assert.Null(body.mindWipe);
        Assert.False(limb.dismembered);
        Assert.True(limb.gameObject.activeSelf);
    }

    [Fact]
    public void SuggestionsBrowseCompleteAndAutofill()
    {
        GameHost.StartRun();
        var console = ConsoleScript.instance;
        // Sets the input text and lets one frame pass for the suggestion box to refresh, then
        // returns the box's text.
        string Typing(string text)
        {
            console.input.text = text;
            HostLoop.Step();
            return console.descriptionText.text;
        }
        // BackQuote opens the console. The finally block closes it only if it is still open.
        Press(KeyCode.BackQuote);
        try
        {
            Assert.True(console.active);
            Assert.Contains("worldrates", Typing("worldr"));
            Press(KeyCode.Tab);
            // Tab completes the only match and adds a trailing space, ready for arguments.
            Assert.Equal("worldrates ", console.input.text);

            // Down moves the highlight to the second command starting with "s"; Tab takes it.
            var names = ConsoleScript.Search("s").Select(c => c.name).ToList();
            Typing("s");
            Press(KeyCode.DownArrow);
            Assert.Contains("<color=yellow>" + names[1], console.descriptionText.text);
            Press(KeyCode.UpArrow);
            Press(KeyCode.UpArrow);
            // From the second entry, the first Up goes to entry 0 and the second wraps round to
            // the last entry.
            Assert.Contains("<color=yellow>" + names[names.Count - 1], console.descriptionText.text);
            Press(KeyCode.Tab);
            Assert.Equal(names[names.Count - 1] + " ", console.input.text);

            // Layer and modifier entries read "index - name"; only the index is put in.
            Assert.Contains("4 - Layer 5", Typing("skiplayer 4"));
            Press(KeyCode.Tab);
            Assert.Equal("skiplayer 4 ", console.input.text);
            Assert.Contains("3 - unstable", Typing("applylayermodifier 3"));
            Press(KeyCode.Tab);
            Assert.Equal("applylayermodifier 3 ", console.input.text);
            Assert.Contains("glowplant", Typing("locate glow"));
            Press(KeyCode.Tab);
            Assert.Equal("locate glowplant ", console.input.text);
            // The locate names are gathered at most once a second, numbered copies under their plain name.
            new GameObject("Crate (Clone) (3)");
            // Crate is not offered yet because the names were gathered less than a second ago.
            Assert.DoesNotContain("Crate", Typing("locate cr"));
            HostLoop.Steps(70);
            // After 70 frames the names are gathered again, and "Crate (Clone) (3)" is listed as
            // plain Crate.
            Assert.Matches(@">Crate\n", Typing("locate cra"));
            // spawn offers items and the entity prefabs that load.
            Assert.Contains("machete", Typing("spawn mach"));
            Press(KeyCode.Tab);
            Assert.Equal("spawn machete ", console.input.text);
            // Prefab paths are offered with their folder, as in Special/sandvinehook.
            Assert.Contains("Special/sandvinehook", Typing("spawn Special/sand"));
            // Its positions stay offered beside the names.
            Typing("spawn flashlight pl");
            Press(KeyCode.Tab);
            Assert.Equal("spawn flashlight player ", console.input.text);
            // A long list shows a window of it around the highlighted entry.
            Assert.Matches(@"^bind \[.*\n(.*\n){20}<color=grey>\.\.\. \(\d+ more\)", Typing("bind add "));
            // An unknown command is reported in the suggestion box itself.
            Assert.Contains("Invalid command", Typing("nosuch"));
            Typing("");

            // A bare explode goes off at the cursor.
            Assert.Contains("Boom at", Type("explode"));

            // The mouse position is set before the key chord. The printout gives it in pixels from
            // the bottom-left corner.
            HostInput.MousePosition = new Vector3(120f, 45f, 0f);
            // Ctrl held, then Alt: the console prints the mouse position.
            HostInput.Press(KeyCode.LeftControl);
            HostLoop.Step();
            HostInput.Press(KeyCode.LeftAlt);
            // The count is taken after Ctrl's frame, so only lines printed on Alt's frame are
            // searched.
            int before = console.printed.Count;
            HostLoop.Step();
            Assert.Contains("X: 120 px from the left, Y : 45 px from the bottom", console.printed.Skip(before));
        }
        finally
        {
            // Releases every held key and empties the input, so the next test starts with a
            // closed, blank console.
            HostInput.ReleaseAll();
            console.input.text = "";
            if (console.active) Press(KeyCode.BackQuote);
        }
    }
}
