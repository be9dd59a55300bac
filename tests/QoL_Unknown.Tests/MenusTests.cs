// Menus area: module switches, the title-screen QoL list, the mod rows in the game's settings menu, the Mods
// tab with its presets and version check, the settings search and the mod keybind rows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QoL_Unknown;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Tests of the mod's title-screen list, its rows and tabs in the game's settings menu, and the
/// separate host starts; Prefs and SettingsScope put PlayerPrefs keys and settings.json back when
/// disposed.
/// </summary>
public class MenusTests : PluginTest
{
    public MenusTests(PluginFixture fixture) : base(fixture) { }

    // ---- module switches and the title-screen list ----

    [Fact]
    public void ModuleSwitchesFallBackToDefaultsAndProviderUntilSet()
    {
        // Prefs puts both keys back at the end; deleting the in-depth key leaves it unset, so its
        // provider decides.
        using var prefs = new Prefs("qol_save_indepth", "qol_no_such_module");
        PlayerPrefs.DeleteKey("qol_save_indepth");
        Assert.False(QoLModuleManager.IsEnabled("qol_no_such_module"));
        // In-depth saving has no value set (no test sets one before this): its provider decides, and is asked each time.
        // Three plug-ins are loaded, under the provider's limit of six, so it is on.
        Assert.True(QoLModuleManager.IsEnabled("qol_save_indepth"));
        // The first loaded plug-in's info is added under three more keys, which takes three
        // plug-ins to six and switches in-depth saving off.
        var info = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.First();
        try
        {
            for (int i = 0; i < 3; i++)
                BepInEx.Bootstrap.Chainloader.PluginInfos["test.extra" + i] = info;
            Assert.False(QoLModuleManager.IsEnabled("qol_save_indepth"));
        }
        finally
        {
            for (int i = 0; i < 3; i++)
                BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("test.extra" + i);
        }
        // With the extra keys removed it is on again, so the provider is asked on every call
        // rather than once.
        Assert.True(QoLModuleManager.IsEnabled("qol_save_indepth"));

        QoLModuleManager.SetEnabled("qol_save_indepth", false);
        Assert.False(QoLModuleManager.IsEnabled("qol_save_indepth"));
        // The default of 1 given to GetInt shows that SetEnabled really stored 0.
        Assert.Equal(0, PlayerPrefs.GetInt("qol_save_indepth", 1));
        QoLModuleManager.SetEnabled("qol_save_indepth", true);
    }

    [Fact]
    public void TitleListTogglesModulesAndAsksForRestartOnlyForThoseThatDoNotApplyLive()
    {
        using var prefs = new Prefs("qol_timer", "qol_autosave", "qol_save_menu");
        GameHost.OpenMainMenu();
        HostLoop.Steps(5);
        var list = OpenQoLList();
        try
        {
            // The game-modifiers module has no toggle in this list.
            Assert.Null(list.transform.Find("Toggle_qol_game_modifiers"));
            Toggle timer = list.transform.Find("Toggle_qol_timer").GetComponent<Toggle>();
            var timerLabel = timer.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            // The footer is found by the game's object name; the restart notice appears in its
            // text.
            var footer = PreRunScript.instance.mainCanvas.transform.Find("Text (TMP) (18)").GetComponent<TextMeshProUGUI>();

            // The timer needs a restart: switching it off writes 0 to its pref, marks its label in
            // #FFEA00 and adds restart to the footer.
            timer.isOn = false;
            Assert.False(QoLModuleManager.IsEnabled("qol_timer"));
            Assert.Equal(0, PlayerPrefs.GetInt("qol_timer", 1));
            Assert.Contains("#FFEA00", timerLabel.text);
            Assert.Contains("restart", footer.text);

            // Live modules (the save menu is read again at each title start) change without a restart notice.
            foreach (string live in new[] { "qol_autosave", "qol_save_menu" })
            {
                Toggle toggle = list.transform.Find("Toggle_" + live).GetComponent<Toggle>();
                toggle.isOn = !toggle.isOn;
                Assert.DoesNotContain("#FFEA00", toggle.transform.Find("Label").GetComponent<TextMeshProUGUI>().text);
                toggle.isOn = !toggle.isOn;
            }

            // The menu behind ignores its close buttons while the list is open.
            var mp3 = PreRunScript.instance.mainCanvas.transform.Find("MenuBackground/MP3/Clickable").GetComponent<AdaptiveButton>();
            // The close action is set on the MP3 button and clicked; while the list is open the
            // button must stay active, and the action is set back to none after.
            mp3.action = AdaptiveButton.MenuAction.close;
            mp3.Clicked();
            Assert.True(mp3.gameObject.activeSelf);
            mp3.action = AdaptiveButton.MenuAction.none;

            // Switching the timer back to its first value removes both the label mark and the
            // footer notice.
            timer.isOn = true;
            Assert.DoesNotContain("#FFEA00", timerLabel.text);
            Assert.DoesNotContain("restart", footer.text);
        }
        finally
        {
            // The list is closed with the fruit button only if it is still open, and the assert
            // after the block shows the click closed it.
            if (list.activeSelf)
                ClickQoLButton();
        }
        Assert.False(list.activeSelf);
    }

    [Fact]
    public void ModuleSwitchedOffStaysOffAfterARestart()
    {
        using var prefs = new Prefs("qol_timer");
        QoLModuleManager.SetEnabled("qol_timer", false);
        try
        {
            // The current PlayerPrefs file, with qol_timer off, is given to a fresh host in its
            // own folder.
            string output = RunStart("restart", new[] { "" }, File.ReadAllText(Path.Combine(Application.persistentDataPath, PlayerPrefs.FileName)));
            // One module (the timer) is not started.
            int all = int.Parse(System.Text.RegularExpressions.Regex.Match(string.Join("\n", Fixture.Log), @"Initialized (\d+)/").Groups[1].Value);
            Assert.Contains($"Initialized {all - 1}/{all - 1} patchers", output);
        }
        finally
        {
            QoLModuleManager.SetEnabled("qol_timer", true);
        }
    }

    [Fact]
    public void RestartReminderShowsInTheNextRunAfterAModuleChange()
    {
        using var prefs = new Prefs("qol_timer");
        var alerts = new List<string>();
        // Only log lines containing [Alert] are kept, and the listener is removed in finally.
        Application.LogCallback listener = (text, _, _) => { if (text.Contains("[Alert]")) alerts.Add(text); };
        Application.logMessageReceived += listener;
        GameHost.OpenMainMenu();
        HostLoop.Steps(5);
        var list = OpenQoLList();
        try
        {
            list.transform.Find("Toggle_qol_timer").GetComponent<Toggle>().isOn = false;
            ClickQoLButton();
            GameHost.StartRun();
            // 200 frames give the new run time to show its reminder.
            HostLoop.Steps(200);
            Assert.Contains(alerts, a => a.Contains("Please restart the game"));
        }
        finally
        {
            Application.logMessageReceived -= listener;
            QoLModuleManager.SetEnabled("qol_timer", true);
            GameHost.OpenMainMenu();
        }
    }

    // ---- options button, pause key, build tag ----

    [Fact]
    public void BuildTagSaysModded()
    {
        GameHost.OpenMainMenu();
        HostLoop.Steps(3);
        // The tag is looked up by name among the GlobalDark object's text children, inactive ones
        // included.
        var tag = UnityEngine.Object.FindObjectOfType<GlobalDark>().GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "BuildTag");
        Assert.Equal("This is a modded beta build (stand-in)", tag.text);
    }

    [Fact]
    public void OptionMenuButtonOnTheTitleOpensTheSettingsMenu()
    {
        using var settings = new SettingsScope();
        GameHost.OpenMainMenu();
        try
        {
            // The button is built when the title's player camera starts.
            var button = GameObject.Find("EnhancedSettingsButton").GetComponent<Button>();
            Assert.Equal("OPTION\nMENU", button.GetComponentInChildren<TextMeshProUGUI>().text);
            button.onClick.Invoke();
            HostLoop.Steps(2);
            Assert.NotNull(SettingsMenu.instance);
            // The menu's grandparent and parent must be Main Camera and Canvas, that is, the
            // title's canvas.
            Assert.Equal("Main Camera/Canvas", SettingsMenu.instance.transform.parent.parent.name + "/" + SettingsMenu.instance.transform.parent.name);
        }
        finally
        {
            if (SettingsMenu.instance != null)
                SettingsMenu.instance.Close();
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void PauseKeyClosesTheSettingsMenuInsteadOfPausing()
    {
        using var settings = new SettingsScope();
        GameHost.StartRun();
        try
        {
            // The menu is opened under the canvas if one exists, or under the player camera
            // otherwise.
            SettingsMenu.OpenMenu(GameObject.Find("Main Camera/Canvas")?.transform ?? PlayerCamera.main.transform);
            HostLoop.Steps(2);
            Assert.NotNull(SettingsMenu.instance);
            HostInput.Press(KeyCode.Escape);
            HostLoop.Steps(2);
            HostInput.Release(KeyCode.Escape);
            // One Escape press closes the menu, and the same press does not pause the run.
            Assert.Null(SettingsMenu.instance);
            Assert.False(PauseHandler.paused);
        }
        finally
        {
            HostInput.ReleaseAll();
            GameHost.OpenMainMenu();
        }
    }

    // ---- mod rows in the settings menu ----

    [Fact]
    public void ModRowValueIsSavedInSettingsJsonAndResetRestoresDefaults()
    {
        using var prefs = new Prefs("LightIntensity");
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Video");
        var row = Row(menu, "Intensity");
        Assert.StartsWith("Controls the maximum brightness", row.transform.GetChild(0).GetComponent<UITooltip>().tipDesc);
        // Child 1 of the row is its slider and child 2 its label; 150 shows as 150% and is written
        // to settings.json under the setting's name when the menu closes.
        row.transform.GetChild(1).GetComponent<Slider>().value = 150f;
        Assert.Equal("150%", row.transform.GetChild(2).GetComponent<TextMeshProUGUI>().text);
        menu.Close();
        HostLoop.Steps(1);
        Assert.Contains("{\"name\":\"qol.video.intensity\",\"value\":150}", File.ReadAllText(settings.Path));

        // LightIntensity is changed to 100 and settings are reloaded: the 150 from settings.json
        // wins and is written back into the pref.
        PlayerPrefs.SetFloat("LightIntensity", 100f);
        Settings.LoadSettings();
        Assert.Equal(150f, Settings.Get<SettingFloat>("qol.video.intensity").value);
        Assert.Equal(150f, PlayerPrefs.GetFloat("LightIntensity"));

        menu = OpenSettings();
        // The footer's Reset sets both the setting and the pref back to 100.
        menu.transform.Find("Footer/Reset").GetComponent<Button>().onClick.Invoke();
        HostLoop.Steps(2);
        Assert.Equal(100f, Settings.Get<SettingFloat>("qol.video.intensity").value);
        Assert.Equal(100f, PlayerPrefs.GetFloat("LightIntensity"));
    }

    [Fact]
    public void VideoRowsDriveUiScaleAndFpsCounter()
    {
        using var prefs = new Prefs("ShowFPSCounter", "UIScale", "qol.video.uiscale");
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Video");
        // Child 1 of the FPS row is its toggle; switching it on creates the counter object and
        // writes 1 to the pref.
        Row(menu, "FPS").transform.GetChild(1).GetComponent<Toggle>().isOn = true;
        HostLoop.Steps(2);
        Assert.NotNull(GameObject.Find("QoL_FPSCounter"));
        Assert.Equal(1, PlayerPrefs.GetInt("ShowFPSCounter"));
        Row(menu, "UI Scale").transform.GetChild(1).GetComponent<Slider>().value = 1.25f;
        Assert.Equal("125%", Row(menu, "UI Scale").transform.GetChild(2).GetComponent<TextMeshProUGUI>().text);
        // The title's canvases and the counter's scale with the screen at a smaller reference.
        HostLoop.Step();
        var scalers = UnityEngine.Object.FindObjectsOfType<CanvasScaler>();
        // Three scalers are expected, the title's canvases and the counter's, all with a 1536 by
        // 864 reference.
        Assert.Equal(3, scalers.Length);
        Assert.All(scalers, s => Assert.Equal(new Vector2(1536f, 864f), s.referenceResolution));
        // The main canvas's scale factor follows the UI Scale slider: 1.25 here and 1 after it is
        // set back.
        Assert.Equal(1.25f, PreRunScript.instance.mainCanvas.scaleFactor, 3);
        Row(menu, "FPS").transform.GetChild(1).GetComponent<Toggle>().isOn = false;
        HostLoop.Steps(2);
        Assert.Null(GameObject.Find("QoL_FPSCounter"));
        Row(menu, "UI Scale").transform.GetChild(1).GetComponent<Slider>().value = 1f;
        HostLoop.Step();
        Assert.Equal(1f, PreRunScript.instance.mainCanvas.scaleFactor, 3);
    }

    [Fact]
    public void MechanicsRowsAreHandedToPrefsAndModuleSwitches()
    {
        using var prefs = new Prefs("Setting_Minigame_QoL", "qol_ui_scroll", "qol.game.preventcreaturegriefing");
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Mechanics");
        Row(menu, "Faster minigames").transform.GetChild(1).GetComponent<Toggle>().isOn = true;
        Assert.Equal(1, PlayerPrefs.GetInt("Setting_Minigame_QoL"));
        Row(menu, "Container Scroll").transform.GetChild(1).GetComponent<Toggle>().isOn = false;
        Assert.False(QoLModuleManager.IsEnabled("qol_ui_scroll"));
        var griefing = Row(menu, "Prevent Creature Griefing").transform.GetChild(1).GetComponent<TMP_Dropdown>();
        // Option 3 of the griefing dropdown is Items and Blocks, and choosing value 2 stores 2
        // under the pref named like the setting.
        Assert.Equal("Items and Blocks", griefing.options[3].text);
        griefing.value = 2;
        Assert.Equal(2, PlayerPrefs.GetInt("qol.game.preventcreaturegriefing"));
        // The scroll module is switched back on by hand; Prefs then restores its key.
        QoLModuleManager.SetEnabled("qol_ui_scroll", true);
    }

    [Fact]
    public void StartingStatRowsTakeBlankAsDefaultAndSetANewBody()
    {
        using var prefs = new Prefs("StartSTR", "StartRES", "Setting_SkillPointAllocation");
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Mechanics");
        var str = Row(menu, "Starting STR").transform.GetChild(1).GetComponent<TMP_InputField>();
        // A blank field means the game's default is used.
        Assert.Equal("", str.text);
        str.SubmitText("12");
        Assert.Equal(12, PlayerPrefs.GetInt("StartSTR"));
        // 99 is stored as 20, the highest allowed.
        str.SubmitText("99");
        Assert.Equal(20, PlayerPrefs.GetInt("StartSTR"));
        var res = Row(menu, "Starting RES").transform.GetChild(1).GetComponent<TMP_InputField>();
        res.SubmitText("5");
        // Submitting a blank field after 5 deletes the pref, and the field stays blank.
        res.SubmitText("");
        Assert.False(PlayerPrefs.HasKey("StartRES"));
        Assert.Equal("", res.text);
        menu.Close();
        try
        {
            GameHost.StartRun();
            var body = PlayerCamera.main.body;
            // The new body gets STR 20 from the pref and RES 1, the value it has with no pref set.
            Assert.Equal(20, body.skills.STR);
            Assert.Equal(1, body.skills.RES);
        }
        finally
        {
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void StartingStatsLeftAtTheOldDefaultsAreClearedOnceAtStart()
    {
        // settings.json starts with STR 9 and RES 10 for the host to load.
        string settingsJson = "[{\"name\":\"qol.game.skillallocation.str\",\"value\":9},{\"name\":\"qol.game.skillallocation.res\",\"value\":10}]";
        string root = Path.Combine(Fixture.Root, "start-migrate");
        Directory.CreateDirectory(Path.Combine(root, "AppData"));
        File.WriteAllText(Path.Combine(root, "AppData", "settings.json"), settingsJson);
        // The host's PlayerPrefs holds only a versions address on the local machine, so the
        // start's version fetch goes nowhere else.
        RunStart("migrate", new[] { "" }, "{\n  \"qol.mods.versionsurl\": \"http://127.0.0.1:9/\"\n}\n");
        string saved = File.ReadAllText(Path.Combine(root, "AppData", "settings.json"));
        // STR 9 is cleared to -1 while RES 10 is kept, and the migrated flag is stored so the
        // clearing is not repeated.
        Assert.Contains("{\"name\":\"qol.game.skillallocation.str\",\"value\":-1}", saved);
        Assert.Contains("{\"name\":\"qol.game.skillallocation.res\",\"value\":10}", saved);
        Assert.Contains("\"qol.startingstat.legacy.migrated\": 1", File.ReadAllText(Path.Combine(root, "AppData", PlayerPrefs.FileName)));
    }

    [Fact]
    public void LocaleRowListsRemoteLocalesAndInstallsOne()
    {
        using var prefs = new Prefs(LocaleListUrl, "locale");
        using var settings = new SettingsScope();
        string langFile = Path.Combine(Application.dataPath, "Lang", "xx.json");
        // bad.json has an empty Name and is left out of the list; gone.json is listed, but the
        // server has no such file and answers 404.
        using var server = new LocalServer(new Dictionary<string, string>
        {
            ["locales/list.json"] = "[{\"Name\":\"Testish\",\"FileName\":\"xx.json\"},{\"Name\":\"\",\"FileName\":\"bad.json\"},{\"Name\":\"Gone\",\"FileName\":\"gone.json\"}]",
            ["locales/xx.json"] = "{\"play\":\"Spielen\"}",
        });
        var warnings = new List<string>();
        Application.LogCallback listener = (text, _, type) => { if (type == LogType.Warning) warnings.Add(text); };
        Application.logMessageReceived += listener;
        try
        {
            // No address set: the row reports the connection error.
            PlayerPrefs.DeleteKey(LocaleListUrl);
            var menu = OpenSettings();
            SelectTab(menu, "Controls");
            // The row is found by its setting name; with no list address set, its dropdown shows
            // only Connection Error.
            var dropdown = menu.content.Find("qol.game.downloadlocale").GetComponentInChildren<TMP_Dropdown>();
            HostLoop.Steps(2);
            Assert.Equal("Connection Error", dropdown.options[0].text);
            menu.Close();

            PlayerPrefs.SetString(LocaleListUrl, server.Url + "locales/list.json");
            menu = OpenSettings();
            SelectTab(menu, "Controls");
            var row = menu.content.Find("qol.game.downloadlocale");
            dropdown = row.GetComponentInChildren<TMP_Dropdown>();
            // Until steps frames until the fetch has filled and unlocked the dropdown: a
            // placeholder first, then the named locales.
            Until(() => dropdown.interactable);
            Assert.Equal(new[] { "Select Language...", "Testish", "Gone" }, dropdown.options.Select(o => o.text));
            dropdown.value = 1;
            // Choosing Testish downloads xx.json into Lang, reports Installed xx and selects the
            // locale.
            Until(() => File.Exists(langFile) && dropdown.interactable);
            Assert.Equal("{\"play\":\"Spielen\"}", File.ReadAllText(langFile));
            Assert.Equal("Installed xx", row.GetChild(2).GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("xx", PlayerPrefs.GetString("locale"));

            // A file the server does not have is only warned about; nothing is installed.
            dropdown.value = 2;
            Until(() => warnings.Any(w => w.StartsWith("Failed to install locale Gone")));
            Assert.False(File.Exists(Path.Combine(Application.dataPath, "Lang", "gone.json")));
            Assert.Equal("xx", PlayerPrefs.GetString("locale"));
        }
        finally
        {
            Application.logMessageReceived -= listener;
            // File.Delete does nothing if the file is missing, so cleanup also works when the
            // install failed.
            File.Delete(langFile);
        }
    }

    [Fact]
    public void DensityRowsSetTheChosenEntryAndRememberIt()
    {
        // The first entity in case-insensitive order is used, and the test relies on dropdown
        // index 1 choosing it.
        string entity = EntitySpawnManager.GetAllEntities().OrderBy(e => e, StringComparer.OrdinalIgnoreCase).First();
        using var prefs = new Prefs("SpawnMult_" + entity, "SelectedEntityDensityTarget");
        using var settings = new SettingsScope();
        try
        {
            var menu = OpenSettings();
            SelectTab(menu, "Mechanics");
            var row = menu.content.Find("qol.game.entitydensity");
            var dropdown = row.GetComponentInChildren<TMP_Dropdown>();
            var slider = row.GetChild(1).GetComponent<Slider>();
            // The slider stays disabled until an entry is chosen.
            Assert.False(slider.interactable);
            dropdown.value = 1;
            Assert.True(slider.interactable);
            slider.value = 2.5f;
            Assert.Equal(2.5f, EntitySpawnManager.GetMultiplier(entity));
            Assert.Equal(2.5f, PlayerPrefs.GetFloat("SpawnMult_" + entity));

            // Reopened, the row shows the same entry and value.
            menu.Close();
            menu = OpenSettings();
            SelectTab(menu, "Mechanics");
            row = menu.content.Find("qol.game.entitydensity");
            Assert.Equal(1, row.GetComponentInChildren<TMP_Dropdown>().value);
            Assert.Equal(2.5f, row.GetChild(1).GetComponent<Slider>().value);
            Assert.NotNull(menu.content.Find("qol.game.structuredensity"));
            Assert.NotNull(menu.content.Find("qol.game.layermodifierdensity"));
        }
        finally
        {
            // The multiplier goes back to 1, and Prefs then restores its key.
            EntitySpawnManager.SetMultiplier(entity, 1f);
        }
    }

    [Fact]
    public void SoundOverrideRowPlaysThePickedSound()
    {
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Audio");
        var row = menu.content.Find("qol.audio.soundoverride");
        var dropdown = row.GetComponentInChildren<TMP_Dropdown>();
        Assert.True(dropdown.options.Count > 1);
        // The Play button is found by its label among all of the row's buttons, inactive ones
        // included.
        var play = row.GetComponentsInChildren<Button>(true).Single(b => b.GetComponentInChildren<TextMeshProUGUI>(true)?.text == "Play");
        Assert.False(play.interactable);
        dropdown.value = 1;
        Assert.True(play.interactable);
        // Play should add exactly one AudioSource, whose clip is named like the chosen option.
        int before = UnityEngine.Object.FindObjectsOfType<AudioSource>().Length;
        play.onClick.Invoke();
        var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
        Assert.Equal(before + 1, sources.Length);
        Assert.Contains(sources, s => s.clip != null && s.clip.name == dropdown.options[1].text);
    }

    [Fact]
    public void StackRowsShowWithStackingAndCaptureTheExpandKey()
    {
        using var prefs = new Prefs("qol.game.stackliquidcontainers", "qol.game.stackexpandenabled", "qol.game.stackexpandkey", "qol_inv_stacking");
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Mechanics");
        menu.content.Find("qol.game.stackliquidcontainers").GetChild(1).GetComponent<Toggle>().isOn = true;
        Assert.Equal(1, PlayerPrefs.GetInt("qol.game.stackliquidcontainers"));

        var expand = menu.content.Find("qol.game.stackexpand");
        // The expand row holds one toggle for enabling and a button, child 1, that captures the
        // key.
        expand.GetComponentsInChildren<Toggle>().Single().isOn = true;
        Assert.Equal(1, PlayerPrefs.GetInt("qol.game.stackexpandenabled"));
        // After the button is clicked, G is pressed and released over a few frames, and its
        // KeyCode is stored as an int.
        expand.GetChild(1).GetComponent<Button>().onClick.Invoke();
        HostLoop.Steps(2);
        HostInput.Press(KeyCode.G);
        HostLoop.Steps(2);
        HostInput.Release(KeyCode.G);
        HostLoop.Steps(2);
        Assert.Equal((int)KeyCode.G, PlayerPrefs.GetInt("qol.game.stackexpandkey"));

        // With container stacking switched off the rows are not listed.
        QoLModuleManager.SetEnabled("qol_inv_stacking", false);
        // Selecting the tab again rebuilds the rows, and with stacking off the expand row is
        // missing.
        SelectTab(menu, "Mechanics");
        Assert.Null(menu.content.Find("qol.game.stackexpand"));
        QoLModuleManager.SetEnabled("qol_inv_stacking", true);
    }

    // ---- Mods tab, presets, version check ----

    [Fact]
    public void ModsTabDisablesAPluginByRenamingAndQueuesARenameThatFails()
    {
        using var settings = new SettingsScope();
        string dll = Path.Combine(Fixture.Root, "BepInEx", "plugins", "CUCoreLib.dll");
        string extra = Path.Combine(Fixture.Root, "BepInEx", "plugins", "Extra.dll.disabled");
        // An empty Extra.dll.disabled file is enough to show up as a disabled mod row.
        File.WriteAllText(extra, "");
        try
        {
            var menu = OpenSettings();
            SelectTab(menu, "Mods");
            Assert.Contains("Disabled", ModRow(menu, "Extra").transform.GetChild(0).GetComponent<TextMeshProUGUI>().text);
            // Enabled again it stays listed, though no plug-in of that file is loaded.
            ModRow(menu, "Extra").transform.GetChild(1).GetComponent<Toggle>().isOn = true;
            HostLoop.Steps(1);
            Assert.True(File.Exists(extra.Replace(".disabled", "")));
            Assert.Contains("Enabled", ModRow(menu, "Extra").transform.GetChild(0).GetComponent<TextMeshProUGUI>().text);
            // Loaded plug-ins are listed, while the mod's own row, QoL Unknown, is not.
            Assert.Contains("CasualtiesMP", string.Join("|", ActiveRows(menu)));
            Assert.DoesNotContain(ActiveRows(menu), label => label.StartsWith("QoL Unknown"));
            var row = ModRow(menu, "CUCoreLib");
            Assert.Contains("Enabled", row.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text);
            // Disabling renames CUCoreLib.dll to CUCoreLib.dll.disabled at once.
            row.transform.GetChild(1).GetComponent<Toggle>().isOn = false;
            HostLoop.Steps(1);
            Assert.True(File.Exists(dll + ".disabled"));
            Assert.False(File.Exists(dll));
            Assert.Contains("Disabled", ModRow(menu, "CUCoreLib").transform.GetChild(0).GetComponent<TextMeshProUGUI>().text);

            // The enabled name is taken by a folder: the rename back waits in the queue until Close Game.
            Directory.CreateDirectory(dll);
            ModRow(menu, "CUCoreLib").transform.GetChild(1).GetComponent<Toggle>().isOn = true;
            HostLoop.Steps(1);
            Assert.Contains("Queued: Enable", ModRow(menu, "CUCoreLib").transform.GetChild(0).GetComponent<TextMeshProUGUI>().text);
            Directory.Delete(dll);
            // Close Game carries out the queued rename and then asks the host to quit.
            var close = menu.GetComponentsInChildren<Button>(true).Single(b => b.name == "QoL_ModRestartButton");
            Assert.Equal("Close Game", close.GetComponentInChildren<TextMeshProUGUI>().text);
            close.onClick.Invoke();
            HostLoop.Steps(3);
            Assert.True(File.Exists(dll));
            Assert.True(HostLoop.QuitRequested);
        }
        finally
        {
            // Cleanup clears the quit request, deletes both Extra files, removes the folder and
            // moves CUCoreLib.dll back if it is still disabled.
            HostLoop.QuitRequested = false;
            File.Delete(extra);
            File.Delete(extra.Replace(".disabled", ""));
            if (Directory.Exists(dll))
                Directory.Delete(dll);
            if (!File.Exists(dll) && File.Exists(dll + ".disabled"))
                File.Move(dll + ".disabled", dll);
        }
    }

    [Fact]
    public void ModPresetSavesOnRightClickAndLoadsOnLeftClick()
    {
        using var settings = new SettingsScope();
        string dll = Path.Combine(Fixture.Root, "BepInEx", "plugins", "CUCoreLib.dll");
        string presets = Path.Combine(Application.persistentDataPath, "qol-mod-presets.json");
        try
        {
            var menu = OpenSettings();
            SelectTab(menu, "Mods");
            var slot = menu.GetComponentsInChildren<Button>(true).Single(b => b.name == "QoL_ModPresetButton_2");
            // An empty preset slot is drawn grey.
            Assert.Equal(new Color(0.5f, 0.5f, 0.5f, 1f), slot.GetComponent<Image>().color);
            // A left click on an empty slot changes nothing.
            slot.onClick.Invoke();
            Assert.True(File.Exists(dll));

            // A right click, sent as a pointer click event, saves the plug-in files to
            // qol-mod-presets.json and turns the slot white.
            ExecuteEvents.Execute(slot.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right }, ExecuteEvents.pointerClickHandler);
            Assert.Contains("CUCoreLib.dll", File.ReadAllText(presets));
            Assert.Equal(Color.white, slot.GetComponent<Image>().color);

            ModRow(menu, "CUCoreLib").transform.GetChild(1).GetComponent<Toggle>().isOn = false;
            Assert.False(File.Exists(dll));
            // A left click on the saved slot applies it, and CUCoreLib.dll is enabled again.
            slot.onClick.Invoke();
            HostLoop.Steps(1);
            Assert.True(File.Exists(dll));
            Assert.Contains("Enabled", ModRow(menu, "CUCoreLib").transform.GetChild(0).GetComponent<TextMeshProUGUI>().text);
        }
        finally
        {
            if (!File.Exists(dll) && File.Exists(dll + ".disabled"))
                File.Move(dll + ".disabled", dll);
        }
    }

    [Fact]
    public void NexusCommandOpensThePageForAnInstalledModOnly()
    {
        GameHost.OpenMainMenu();
        // Application.OpenedUrls records every URL opened, so counting it shows whether a page was
        // opened.
        int opened = Application.OpenedUrls.Count;
        Assert.Contains("Usage: nexus", Type("nexus"));
        Assert.Contains("No mod matches \"nothing here\"", Type("nexus nothing here"));
        Assert.Equal(opened, Application.OpenedUrls.Count);
        Assert.Contains("Opened Nexus page", Type("nexus cucorelib"));
        Assert.Equal(opened + 1, Application.OpenedUrls.Count);
        // The start's fetch from a closed port failed: it is logged and no update is claimed.
        Until(() => Fixture.Log.ToArray().Any(line => line.Contains("Failed to fetch or parse Nexus mod versions")));
        Assert.DoesNotContain(Fixture.Log.ToArray(), line => line.Contains("A newer version of QoL Unknown"));
    }

    [Fact]
    public void StartFetchesVersionsLogsTheUpdateAndLearnsRemoteModNames()
    {
        using var server = new LocalServer(new Dictionary<string, string>
        {
            ["versions.json"] = "{\"org.bepinex.plugins.qol_unknown\":\"9.9.9\",\"remote.only.mod\":\"2.0\"}",
        });
        // The new host's PlayerPrefs points the versions address at the local server.
        string prefs = "{\n  \"qol.mods.versionsurl\": \"" + server.Url + "versions.json\"\n}\n";
        // The same line is typed eight times with 300 ms between, so later lines run after the
        // fetch has learned remote.only.mod.
        string output = RunStart("versions", Enumerable.Repeat("nexus remote.only.mod", 8).ToArray(), prefs, 300);
        // 9.9.9 against the installed 1.1.5 is logged as a newer version.
        Assert.Contains("A newer version of QoL Unknown is available: v9.9.9 (installed v1.1.5).", output);
        Assert.Contains("Opened Nexus page", output);
    }

    // ---- search, keybind rows ----

    [Fact]
    public void SearchBoxHidesRowsThatDoNotMatchAndKeepsTheQueryAcrossTabs()
    {
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Mechanics");
        var search = menu.GetComponentsInChildren<TMP_InputField>(true).Single(f => f.name == "QoL_SettingsSearchInput");
        // "radline" leaves one Mechanics row; the query is kept on Video, where nothing matches,
        // and on the way back.
        search.text = "radline";
        HostLoop.Steps(2);
        Assert.Equal(new[] { "Disable radline" }, ActiveRows(menu));
        SelectTab(menu, "Video");
        HostLoop.Steps(1);
        Assert.Empty(ActiveRows(menu));
        SelectTab(menu, "Mechanics");
        HostLoop.Steps(1);
        Assert.Equal(new[] { "Disable radline" }, ActiveRows(menu));
        search.text = "zzzz nothing";
        HostLoop.Steps(2);
        Assert.Empty(ActiveRows(menu));
        // When nothing matches, the empty-search label is shown.
        Assert.True(menu.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "QoL_SettingsSearchEmpty").gameObject.activeSelf);
        // Clearing the query shows every row again, more than ten on Mechanics.
        search.text = "";
        HostLoop.Steps(2);
        Assert.Contains("Faster minigames", ActiveRows(menu));
        Assert.True(ActiveRows(menu).Count > 10);
    }

    [Fact]
    public void ModKeybindRowsShowEnglishNamesAndRebind()
    {
        using var settings = new SettingsScope();
        var menu = OpenSettings();
        SelectTab(menu, "Keybinds");
        var row = Row(menu, "Quick Stash");
        // tipDesc holds a locale key, and Locale.GetOther turns it into the English text.
        Assert.StartsWith("Use the Quick Stash keybind", Locale.GetOther(row.transform.GetChild(0).GetComponent<UITooltip>().tipDesc));
        var key = row.transform.GetChild(1).GetComponentInChildren<TextMeshProUGUI>();
        Assert.Equal("Mouse 3", key.text);
        Assert.NotNull(Row(menu, "Inventory Interaction"));
        // Clicking the key button and pressing K rebinds it; the new key shows at once, and the
        // code is saved in settings.json.
        row.transform.GetChild(1).GetComponent<Button>().onClick.Invoke();
        HostLoop.Steps(1);
        HostInput.Press(KeyCode.K);
        HostLoop.Steps(2);
        HostInput.Release(KeyCode.K);
        Assert.Equal("K", key.text);
        Assert.Equal(KeyCode.K, Settings.Get<SettingKeybind>("qol.input.quickstash").value);
        Assert.Contains("{\"name\":\"qol.input.quickstash\",\"value\":" + (int)KeyCode.K + "}", File.ReadAllText(settings.Path));
    }

    // ---- settings re-applied when a run starts ----

    [Fact]
    public void SettingsAreAppliedAgainWhenARunStarts()
    {
        using var prefs = new Prefs("Setting_Minigame_QoL", "ShowFPSCounter");
        using var settings = new SettingsScope();
        // The values are set without Apply, and the pref is set to 0, so only the run start
        // applying settings again can switch them on.
        Settings.Get<SettingBool>("qol.game.minigameqol").value = true;
        Settings.Get<SettingBool>("qol.video.fpscounter").value = true;
        PlayerPrefs.SetInt("Setting_Minigame_QoL", 0);
        try
        {
            GameHost.StartRun();
            Assert.Equal(1, PlayerPrefs.GetInt("Setting_Minigame_QoL"));
            Assert.NotNull(GameObject.Find("QoL_FPSCounter"));
        }
        finally
        {
            GameHost.OpenMainMenu();
        }
    }

    // ---- helpers ----

    private const string LocaleListUrl = "qol.locale.listurl";

    private static GameObject OpenQoLList()
    {
        // The fruit object and its QoLMenuButton must exist under the menu background before it is
        // clicked.
        var fruit = PreRunScript.instance.mainCanvas.transform.Find("MenuBackground/QoL_Fruit");
        Assert.NotNull(fruit);
        Assert.NotNull(fruit.Find("Clickable").GetComponent<QoLMenuButton>());
        ClickQoLButton();
        var list = GameObject.Find("QoLOptionsList");
        Assert.NotNull(list);
        return list;
    }

    private static void ClickQoLButton()
    {
        var clickable = PreRunScript.instance.mainCanvas.transform.Find("MenuBackground/QoL_Fruit/Clickable");
        // The simulated mouse is moved onto the button and Mouse0 is pressed and released over
        // three frames, because this button reacts to mouse input, not to onClick.
        HostInput.MousePosition = clickable.position;
        HostLoop.Step();
        HostInput.Press(KeyCode.Mouse0);
        HostLoop.Step();
        HostInput.Release(KeyCode.Mouse0);
        HostLoop.Step();
    }

    private static SettingsMenu OpenSettings()
    {
        // An open menu is reused; otherwise the main menu is opened if needed and the menu is
        // opened under its canvas.
        if (SettingsMenu.instance == null)
        {
            if (PreRunScript.instance == null)
                GameHost.OpenMainMenu();
            SettingsMenu.OpenMenu(GameObject.Find("Main Camera/Canvas").transform);
        }
        // Two frames let the menu build its rows before it is returned.
        HostLoop.Steps(2);
        return SettingsMenu.instance;
    }

    private static void SelectTab(SettingsMenu menu, string label)
    {
        var tab = menu.transform.Find("Tabs").GetComponentsInChildren<Button>(true)
            .First(b => b.GetComponentInChildren<TextMeshProUGUI>(true)?.text == label);
        // A hidden tab fails here with its label instead of being clicked.
        Assert.True(tab.gameObject.activeSelf, label + " tab hidden");
        tab.onClick.Invoke();
        HostLoop.Steps(2);
    }

    /// <summary>
    /// A first child with no text component gives an empty label.
    /// </summary>
    private static string LabelOf(Transform row) => row.GetChild(0).GetComponent<TextMeshProUGUI>()?.text ?? "";

    /// <summary>
    /// Only active rows with this exact label match; the error lists every active label.
    /// </summary>
    private static GameObject Row(SettingsMenu menu, string label)
    {
        foreach (Transform row in menu.content)
            if (row.gameObject.activeSelf && LabelOf(row) == label)
                return row.gameObject;
        throw new Xunit.Sdk.XunitException("No row " + label + " among: " + string.Join(" | ", ActiveRows(menu)));
    }

    private static GameObject ModRow(SettingsMenu menu, string name)
    {
        foreach (Transform row in menu.content)
            if (row.gameObject.activeSelf && LabelOf(row).Split(' ', '\n')[0] == name)
                return row.gameObject;
        throw new Xunit.Sdk.XunitException("No mod row " + name + " among: " + string.Join(" | ", ActiveRows(menu)));
    }

    private static List<string> ActiveRows(SettingsMenu menu)
    {
        var labels = new List<string>();
        foreach (Transform row in menu.content)
            if (row.gameObject.activeSelf && row.childCount > 0 && row.name != "QoL_SettingsSearchEmpty")
                labels.Add(LabelOf(row));
        return labels;
    }

    /// <summary>Runs frames (with real time passing for the fetches) until the condition holds.</summary>
    private static void Until(Func<bool> condition)
    {
        // At most 500 frames, each followed by 10 ms of real time, so a fetch on another thread
        // has about five seconds; the condition is asserted at the end.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            HostLoop.Step();
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    /// <summary>Runs the start (examples/Host) in its own folder with the given PlayerPrefs file, typing the lines slowly.</summary>
    private string RunStart(string name, string[] lines, string playerPrefs, int pauseMs = 0)
    {
        // Each name gets its own start-name folder, and the PlayerPrefs file is written there
        // before the host starts.
        string root = Path.Combine(Fixture.Root, "start-" + name);
        Directory.CreateDirectory(Path.Combine(root, "AppData"));
        File.WriteAllText(Path.Combine(root, "AppData", PlayerPrefs.FileName), playerPrefs);
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --root \"{root}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var host = Process.Start(start);
        var output = new StringBuilder();
        // Output is read as it arrives on another thread, so the builder is locked both here and
        // where it is read.
        host.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        host.BeginOutputReadLine();
        // Lines are typed once the plug-in has started, so the pauses between them are real time for its fetches.
        bool started() { lock (output) return output.ToString().Contains("patchers"); }
        // Up to 600 checks 50 ms apart, about 30 s, for the host's "patchers" line before any
        // input is typed.
        for (int i = 0; i < 600 && !started(); i++)
            Thread.Sleep(50);
        foreach (var line in lines)
        {
            Thread.Sleep(pauseMs);
            host.StandardInput.WriteLine(line);
        }
        host.StandardInput.Close();
        // After the timed wait, the untimed WaitForExit also waits for the redirected output to
        // finish, so the last lines are in the builder.
        host.WaitForExit(60000);
        host.WaitForExit();
        lock (output) return output.ToString();
    }

    /// <summary>Restores the given PlayerPrefs keys (value or absence) when disposed.</summary>
    private sealed class Prefs : IDisposable
    {
        private readonly Dictionary<string, object> saved = new Dictionary<string, object>();

        public Prefs(params string[] keys)
        {
            // Each key's type is tried in turn, string, then int, then float, and a missing key is
            // stored as null.
            foreach (var key in keys)
                saved[key] = !PlayerPrefs.HasKey(key) ? null
                    : PlayerPrefs.GetString(key, null) is string text ? text
                    : PlayerPrefs.GetInt(key, int.MinValue) is int whole && whole != int.MinValue ? whole
                    : (object)PlayerPrefs.GetFloat(key);
        }

        public void Dispose()
        {
            foreach (var pair in saved)
            {
                // The kind of value saved picks the setter, and null deletes the key, so keys that
                // were missing end up missing again.
                switch (pair.Value)
                {
                    case null: PlayerPrefs.DeleteKey(pair.Key); break;
                    case string text: PlayerPrefs.SetString(pair.Key, text); break;
                    case int whole: PlayerPrefs.SetInt(pair.Key, whole); break;
                    case float number: PlayerPrefs.SetFloat(pair.Key, number); break;
                }
            }
        }
    }

    /// <summary>Closes the settings menu and puts settings.json and the live settings back as they were.</summary>
    private sealed class SettingsScope : IDisposable
    {
        private readonly string saved;

        public SettingsScope()
        {
            // The file's text is kept, or null if there was no file.
            saved = File.Exists(Path) ? File.ReadAllText(Path) : null;
        }

        public string Path => System.IO.Path.Combine(Application.persistentDataPath, "settings.json");

        public void Dispose()
        {
            // The menu is closed and given a frame before the file is put back, because closing
            // writes settings.json; LoadSettings then brings the live values into line with the
            // file.
            HostInput.ReleaseAll();
            if (SettingsMenu.instance != null)
                SettingsMenu.instance.Close();
            HostLoop.Steps(1);
            if (saved == null)
                File.Delete(Path);
            else
                File.WriteAllText(Path, saved);
            Settings.LoadSettings();
        }
    }

    /// <summary>Serves fixed files on 127.0.0.1 (a free port) until disposed.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LocalServer(Dictionary<string, string> files)
        {
            // Port 0 gets a free port from the system; the probe is stopped before HttpListener
            // binds that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, which ends the loop.
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }
                    string path = context.Request.Url.AbsolutePath.TrimStart('/');
                    byte[] body = files.TryGetValue(path, out var text) ? Encoding.UTF8.GetBytes(text) : Array.Empty<byte>();
                    // A path not in files, or a file with empty text, gets an empty body and a
                    // 404.
                    context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener stops the serving loop.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
