// Input area: font fallback, combo keybinds, exit confirmation, focus pause, pause quotes, Discord presence and its
// editor, and the gamepad (stand-in pad and window focus in stubs/native, Discord client in stubs/Discord).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Tests that drive the plug-in through the host's frame loop, simulated keyboard and pad input,
/// and the Discord activities recorded by HostStart.Discord. Each test that changes a setting,
/// PlayerPrefs key, scene or held input puts it back in a finally block, so the next test starts
/// from known state.
/// </summary>
public class InputTests : PluginTest
{
    /// <summary>
    /// Button bits for the buttons word handed to HostSetPadState, named for the pad's A, B and
    /// Back buttons; several can be OR-ed together to hold them at once.
    /// </summary>
    private const ushort PadA = 0x1000, PadB = 0x2000, PadBack = 0x0020;

    public InputTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Sets the state that pad userIndex reports from this library: the connected flag (0 or 1),
    /// the button bits, both triggers and the four thumb axes.
    /// </summary>
    [DllImport("xinput1_4.dll")]
    private static extern void HostSetPadState(int userIndex, int isConnected, ushort buttons, byte leftTrigger, byte rightTrigger,
        short thumbLX, short thumbLY, short thumbRX, short thumbRY);

    /// <summary>
    /// Sets the foreground window and the id of the process that owns it; the focus test passes
    /// this process's id for focus and self + 1 for another program's window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern void HostSetForegroundWindow(IntPtr window, uint processId);

    /// <summary>
    /// Only pad 0 is driven, and every call sends a whole state: the left trigger and all thumbs
    /// are zero, and any button not in buttons reads as released.
    /// </summary>
    private static void Pad(bool connected, ushort buttons = 0, byte rightTrigger = 0)
        => HostSetPadState(0, connected ? 1 : 0, buttons, 0, rightTrigger, 0, 0, 0, 0);

    /// <summary>Plugs the pad in and runs frames until the plug-in's scan (one index per 0.5 s) has found it.</summary>
    private static void PlugPad()
    {
        Pad(true);
        // 25 frames of 0.1 s is 2.5 s of game time, five steps of a scan that moves one index per
        // 0.5 s, enough for it to reach and register the pad.
        HostLoop.Steps(25, 0.1f);
    }

    private static void SetBool(string name, bool value)
    {
        // The value is set and then applied at once, so the plug-in reacts without the settings
        // menu being open; callers switch it back the same way in their finally blocks.
        var setting = Settings.Get<SettingBool>(name);
        setting.SetValue(value);
        setting.Apply();
    }

    [Fact]
    public void FontFallbackAddsTheEmbeddedFontToEveryTmpFontButLiberationSans()
    {
        // Both font assets exist before the main menu opens, so the plug-in's fallback pass sees
        // them: an ordinary one that should gain the fallback and one named LiberationSans SDF
        // that should not.
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "Body SDF";
        var liberation = ScriptableObject.CreateInstance<TMP_FontAsset>();
        liberation.name = "LiberationSans SDF";
        try
        {
            GameHost.OpenMainMenu();
            // Single fails unless the plug-in registered exactly one global fallback asset; that
            // asset is what each font's table should hold.
            var extended = TMP_Settings.fallbackFontAssets.Single();
            Assert.Contains(extended, font.fallbackFontAssetTable);
            // A font with no fallback can have either a null table or an empty one, so both are
            // accepted.
            Assert.True(liberation.fallbackFontAssetTable == null || liberation.fallbackFontAssetTable.Count == 0);
            // The menu is opened a second time to show that a repeat pass does not add the same
            // fallback again; Assert.Single below fails on a duplicate.
            GameHost.OpenMainMenu();
            Assert.Single(font.fallbackFontAssetTable, extended);
        }
        finally
        {
            // DestroyImmediate is used because these assets belong to no scene and would otherwise
            // stay alive for the tests that follow.
            UnityEngine.Object.DestroyImmediate(font);
            UnityEngine.Object.DestroyImmediate(liberation);
        }
    }

    [Fact]
    public void ShiftGBindFiresOnlyWithShiftHeld()
    {
        // The jump bind's key is kept here and written back, applied and saved in finally, so the
        // combo recorded below does not stay in the stored settings.
        var jump = Settings.Get<SettingKeybind>("jump");
        KeyCode saved = jump.value;
        var canvas = GameObject.Find("Main Camera/Canvas").transform;
        try
        {
            SettingsMenu.OpenMenu(canvas);
            HostLoop.Steps(1);
            ClickButton(SettingsMenu.instance.transform.Find("Tabs/Keybinds"));
            HostLoop.Steps(1);
            // Child 1 of the jump row is its key button; clicking it starts capturing the next key
            // or combination.
            ClickButton(Row("gamesetjump").GetChild(1));
            // Shift goes down one frame before G so the capture already sees a held modifier when
            // G arrives, and records "Shift + G" rather than a plain G.
            HostInput.Press(KeyCode.LeftShift);
            HostLoop.Steps(1);
            HostInput.Press(KeyCode.G);
            HostLoop.Steps(2);
            HostInput.ReleaseAll();
            HostLoop.Steps(1);

            // GetBind still returns a single KeyCode for the combo, and polling that code through
            // Input shows how the plug-in answers for the combination as a whole.
            KeyCode bind = KeyBinds.GetBind("jump");
            Assert.Equal("Shift + G", KeyBinds.GetBindName("jump"));

            // The game polls its binds every frame; so does this test.
            HostInput.Press(KeyCode.G);
            // G on its own gives no down, held or up, either while pressed or when released.
            Assert.Equal((false, false, false), Poll(bind));
            HostInput.Release(KeyCode.G);
            Assert.Equal((false, false, false), Poll(bind));
            HostInput.Press(KeyCode.LeftShift);
            HostInput.Press(KeyCode.G);
            // With Shift and G both held the first frame reports down and held, and the next frame
            // reports held only.
            Assert.Equal((true, true, false), Poll(bind));
            Assert.Equal((false, true, false), Poll(bind));
            // Shift let go first: the press that began with Shift still holds and releases.
            HostInput.Release(KeyCode.LeftShift);
            Assert.Equal((false, true, false), Poll(bind));
            HostInput.Release(KeyCode.G);
            Assert.Equal((false, false, true), Poll(bind));

            // A modifier pressed and let go alone is bound as that plain key.
            ClickButton(Row("gamesetjump").GetChild(1));
            HostInput.Press(KeyCode.LeftAlt);
            // Alt is held for two frames before release so the capture sees it as a modifier
            // first; letting it go with nothing else pressed binds the plain key.
            HostLoop.Steps(2);
            HostInput.Release(KeyCode.LeftAlt);
            HostLoop.Steps(2);
            Assert.Equal(KeyCode.LeftAlt, KeyBinds.GetBind("jump"));
        }
        finally
        {
            // Keys are released first so a failed assert cannot leave one held for the next test;
            // then the menu is closed and the saved jump key is applied and saved.
            HostInput.ReleaseAll();
            SettingsMenu.instance?.Close();
            jump.SetValue(saved);
            jump.Apply();
            Settings.SaveSettings();
            HostLoop.Steps(1);
        }
    }

    [Fact]
    public void ExitSkipsTheConfirmationWithTheSettingOrShiftHeldButNotOnATestLevel()
    {
        // Whether the pref existed is kept so finally can delete a key this test created, not just
        // leave it set to false.
        bool hadPref = PlayerPrefs.HasKey("Setting_SkipExitAnimation");
        try
        {
            GameHost.StartRun();
            // With the setting off and no Shift, Quit keeps the run's scene, because the
            // confirmation step comes first.
            ClickButton(PauseHandler.main.center.Find("Quit"));
            Assert.Equal(GameHost.GameScene, SceneManager.GetActiveScene().name);
            // The earlier Quit press is cleared so the next click starts from the unpressed state
            // instead of counting as a confirmation.
            PauseHandler.main.ResetQuitPressed();

            // Shift is held for a frame before the click, and Quit then goes straight to the main
            // menu.
            HostInput.Press(KeyCode.LeftShift);
            HostLoop.Steps(1);
            ClickButton(PauseHandler.main.center.Find("Quit"));
            Assert.Equal(GameHost.MainMenuScene, SceneManager.GetActiveScene().name);
            HostInput.ReleaseAll();

            SetBool("qol.game.skipexitanimation", true);
            GameHost.StartRun();
            // With the skip setting on, a test-level override still keeps the confirmation; once
            // the override is off, the same setting skips it.
            WorldGeneration.world.biomeOverride = WorldGeneration.OverrideSceneType.TestLevel;
            ClickButton(PauseHandler.main.center.Find("Quit"));
            Assert.Equal(GameHost.GameScene, SceneManager.GetActiveScene().name);
            WorldGeneration.world.biomeOverride = WorldGeneration.OverrideSceneType.Off;
            PauseHandler.main.ResetQuitPressed();
            ClickButton(PauseHandler.main.center.Find("Quit"));
            Assert.Equal(GameHost.MainMenuScene, SceneManager.GetActiveScene().name);
        }
        finally
        {
            HostInput.ReleaseAll();
            SetBool("qol.game.skipexitanimation", false);
            if (!hadPref) PlayerPrefs.DeleteKey("Setting_SkipExitAnimation");
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void FocusLossPausesARunOnlyWithTheSettingOn()
    {
        // Focus is judged by the owner of the foreground window: this process's id counts as
        // focused, and self + 1 counts as another program.
        uint self = (uint)Process.GetCurrentProcess().Id;
        try
        {
            GameHost.StartRun();
            // Window 1 of this process and then window 2 of another process: with the setting off,
            // losing focus leaves the run unpaused.
            HostSetForegroundWindow((IntPtr)1, self);
            HostLoop.Steps(2);
            HostSetForegroundWindow((IntPtr)2, self + 1);
            HostLoop.Steps(2);
            Assert.False(PauseHandler.paused);

            // Focus is given back before the setting is switched on, so the run is still unpaused
            // until focus moves away again one frame later.
            HostSetForegroundWindow((IntPtr)1, self);
            SetBool("qol.game.pauseonunfocus", true);
            HostLoop.Steps(2);
            Assert.False(PauseHandler.paused);
            HostSetForegroundWindow((IntPtr)2, self + 1);
            HostLoop.Steps(1);
            Assert.True(PauseHandler.paused);

            // Focus lost on the title screen: the pause waits for the run's world.
            HostSetForegroundWindow((IntPtr)1, self);
            GameHost.OpenMainMenu();
            HostSetForegroundWindow((IntPtr)2, self + 1);
            HostLoop.Steps(2);
            GameHost.StartRun();
            Assert.True(PauseHandler.paused);
        }
        finally
        {
            // A zero window and process id clear the foreground state set here, so later tests are
            // not read as unfocused.
            HostSetForegroundWindow(IntPtr.Zero, 0);
            SetBool("qol.game.pauseonunfocus", false);
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void PauseMenuQuotesAddTheModsQuotesAsExtraChances()
    {
        try
        {
            GameHost.StartRun();
            var quote = PauseHandler.main.center.Find("Quote").GetComponent<TextMeshProUGUI>();
            // Escape is held for one frame and released for one, so each call toggles the pause
            // menu exactly once.
            void Escape()
            {
                HostInput.Press(KeyCode.Escape);
                HostLoop.Step();
                HostInput.Release(KeyCode.Escape);
                HostLoop.Step();
            }
            var shown = new HashSet<string>();
            // A hundred pause and unpause rounds collect every quote shown; the set drops repeats,
            // so its size is the number of distinct quotes seen.
            for (int i = 0; i < 100; i++)
            {
                Escape();
                Assert.True(PauseHandler.paused);
                shown.Add(quote.text);
                Escape();
            }
            Assert.Contains("Catch your breath.", shown);
            Assert.Contains("Everything will be okay.", shown);
            // Exactly six distinct texts must turn up, with both named quotes among them, so the
            // mod's quotes are added to the pool and not shown in place of the game's.
            Assert.Equal(6, shown.Count);
            // A type the language has no quotes for always gets one of the mod's.
            Assert.Contains(Locale.GetPauseQuote("qoltest-none"), shown.Except(new[] { "Catch your breath.", "The dark will wait for you." }));
        }
        finally
        {
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void PresenceInARunShowsLayerDepthStatusAndLastLine()
    {
        // HostStart.Discord records, in order, every activity the plug-in sends to the client.
        var discord = HostStart.Discord;
        try
        {
            GameHost.StartRun();
            var world = WorldGeneration.world;
            // biomeDepth 6 shows as Layer 7: the layer named is the depth plus one.
            world.biomeDepth = 6;
            world.totalTraveled = 300;
            Body body = PlayerCamera.main.body;
            // The depth is totalTraveled plus how far the body is below the world's top: 300 + 42
            // gives the 342m asserted below.
            body.transform.position = new Vector3(0f, world.halfHeight - 42f, 0f);
            // The last line spoken is shown as large image text with its color tags removed and
            // quotes added.
            body.talker.Talk(new List<string> { "<color=red>Over here!</color>" }, null, false, false);
            // 58.6 is rounded to 59 in the State line and falls in the Profound hypotension band.
            body.bloodPressure = 58.6f;

            var activity = NextActivity(discord);
            Assert.Equal("Descending the Layer 7 (342m)", activity.Details);
            Assert.Equal("Profound hypotension! 59 mmHg.", activity.State);
            Assert.Equal("\"Over here!\"", activity.LargeImageText);
            Assert.Equal("3", activity.SmallImageKey);
            Assert.Equal("Layer 7", activity.SmallImageText);

            // Once dead, the details read Deceased with the layer and the state gives the depth of
            // death; blood pressure is reset to show the state no longer reads it.
            body.alive = false;
            body.bloodPressure = 120f;
            activity = NextActivity(discord);
            Assert.Equal("Deceased (Layer 7)", activity.Details);
            Assert.Equal("Died at 342m", activity.State);

            // The tutorial override replaces the layer name in the details and small image text,
            // and the small image key changes from "3" to "1".
            world.biomeOverride = WorldGeneration.OverrideSceneType.Tutorial;
            activity = NextActivity(discord);
            Assert.Equal("Deceased (Tutorial)", activity.Details);
            Assert.Equal("1", activity.SmallImageKey);
            Assert.Equal("Tutorial", activity.SmallImageText);
        }
        finally
        {
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void PresenceEditorStateRulesPickTheirLineAndABrokenRuleIsReportedNotApplied()
    {
        var discord = HostStart.Discord;
        // The pref's presence and value are kept so ClosePresenceEditor can restore or delete the
        // ExperimentalFeatures value that OpenPresenceEditor may switch on.
        bool hadExperimental = PlayerPrefs.HasKey("ExperimentalFeatures");
        int experimental = PlayerPrefs.GetInt("ExperimentalFeatures", 0);
        Transform panel = null;
        try
        {
            GameHost.StartRun();
            Body body = PlayerCamera.main.body;
            // A brainHealth of 30 is below the rule's Health < 50, so the first state rule gives
            // Hurt.
            body.brainHealth = 30f;
            body.transform.position = new Vector3(0f, WorldGeneration.world.halfHeight - 42f, 0f);
            panel = OpenPresenceEditor();
            var state = panel.Find("StateRulesInput").GetComponent<TMP_InputField>();
            var status = panel.Find("Status").GetComponent<TextMeshProUGUI>();

            // One rule per line, and the first whose condition holds gives the state; the bare
            // quoted line is taken when none of the conditions hold.
            state.text = "if(Health < 50) { \"Hurt\" }\n\"Fine\"";
            // In the details template, {layer}, {depth} and {alive} become Layer 1, 42 and Alive,
            // as asserted below.
            panel.Find("DetailsInput").GetComponent<TMP_InputField>().text = "{layer} at {depth}m, {alive}";
            // Valid rules leave the status line empty.
            Assert.Equal(string.Empty, status.text);
            var activity = Applied(discord, panel);
            Assert.Equal("Hurt", activity.State);
            Assert.Equal("Layer 1 at 42m, Alive", activity.Details);
            // After Apply the rules stay in force: the next 5 s tick evaluates them again with
            // health 80 and sends Fine.
            body.brainHealth = 80f;
            Assert.Equal("Fine", NextActivity(discord).State);

            state.text = "if(Health < ) { \"Hurt\" }\n\"Fine\"";
            Assert.StartsWith("State rule error: Line 1", status.text);
            Assert.Equal("Moderate brain damage! (80% brain health)", Applied(discord, panel).State);
            // ResetAll sends a presence at once, and the details return to the default Descending
            // line.
            activity = Applied(discord, panel, "ResetAll");
            Assert.StartsWith("Descending the Layer 1", activity.Details);
        }
        finally
        {
            ClosePresenceEditor(panel, hadExperimental, experimental);
        }
    }

    [Fact]
    public void PresenceRulesCompareFormatAndReportTheirErrors()
    {
        bool hadExperimental = PlayerPrefs.HasKey("ExperimentalFeatures");
        int experimental = PlayerPrefs.GetInt("ExperimentalFeatures", 0);
        Transform panel = null;
        try
        {
            GameHost.StartRun();
            Body body = PlayerCamera.main.body;
            body.brainHealth = 80f;
            body.bloodPressure = 58.6f;
            panel = OpenPresenceEditor();
            var state = panel.Find("StateRulesInput").GetComponent<TMP_InputField>();
            var status = panel.Find("Status").GetComponent<TextMeshProUGUI>();
            // The preview label is found by its text, and its State: line follows the rules field
            // as the text changes, without Apply.
            var preview = panel.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.text.StartsWith("Preview"));
            string Preview(string rules)
            {
                state.text = rules;
                // The preview is split into lines, and the first line starting with "State: " is
                // returned without those seven characters.
                return preview.text.Split('\n').First(l => l.StartsWith("State: ")).Substring(7);
            }

            // 59 is not >= 60, so the first rule fails and the second matches; IF in capitals is
            // accepted, and {BloodPressure:0} formats 58.6 as 59.
            Assert.Equal("59 mmHg", Preview("if(BloodPressure >= 60) { \"high\" }\nIF (BloodPressure <= 60) { \"{BloodPressure:0} mmHg\" }"));
            // !Alive and InWorld != true both fail for a living body in the world; {alive} gives
            // the word Alive, {health} 80, and {Alive} the boolean true.
            Assert.Equal("Alive at 80, true", Preview("if(!Alive) { \"x\" }\nif(InWorld != true) { \"y\" }\n\"{alive} at {health}, {Alive}\""));
            Assert.Equal(string.Empty, status.text);

            // Comparing a boolean with > is an error, so the preview falls back to the default
            // state line and the status names the cause.
            Assert.Equal("Profound hypotension! 59 mmHg.", Preview("if(Alive > 0) { \"x\" }"));
            Assert.Equal("State rule error: Line 1: boolean values only support == and !=.", status.text);
            Preview("\n\nif(Nonsense < 3) { \"x\" }");
            Assert.Equal("State rule error: Line 3: unknown variable 'Nonsense'.", status.text);
            Preview("if(Alive) { \"x\" } \"y\"");
            Assert.Equal("State rule error: Line 1: unexpected text after rule.", status.text);
        }
        finally
        {
            ClosePresenceEditor(panel, hadExperimental, experimental);
        }
    }

    /// <summary>
    /// Opens the settings menu's Mechanics tab and clicks Edit on the presence row, which shows only once
    /// toggleExperimentalFeatures has turned experimental features on (and the menu is reopened).
    /// </summary>
    private static Transform OpenPresenceEditor()
    {
        var canvas = GameObject.Find("Main Camera/Canvas").transform;
        SettingsMenu.OpenMenu(canvas);
        HostLoop.Steps(1);
        ClickButton(SettingsMenu.instance.transform.Find("Tabs/Mechanics"));
        HostLoop.Steps(1);
        // Experimental features are off here, so the presence row must be missing; the console
        // command switches them on, and the menu is closed and opened again by recursion, which
        // stops once the pref reads 1.
        if (PlayerPrefs.GetInt("ExperimentalFeatures", 0) != 1)
        {
            Assert.DoesNotContain(SettingsMenu.instance.content.GetComponentsInChildren<UITooltip>(true), t => t.tipName == "Discord Presence");
            Assert.Contains("Experimental features enabled", Type("toggleExperimentalFeatures"));
            SettingsMenu.instance.Close();
            HostLoop.Steps(1);
            return OpenPresenceEditor();
        }
        // Child 1 of the presence row is its Edit button, and the editor panel it opens is then
        // found by name anywhere in the scene.
        ClickButton(Row("Discord Presence").GetChild(1));
        return GameObject.Find("QoLDiscordPresenceEditor").transform;
    }

    private static void ClosePresenceEditor(Transform panel, bool hadExperimental, int experimental)
    {
        // ResetAll goes first, so the rules and templates a test typed do not carry into later
        // presences.
        if (panel != null) ClickButton(panel.Find("ResetAll"));
        SettingsMenu.instance?.Close();
        // ExperimentalFeatures is set back to its old value or deleted if it did not exist, and
        // then the main menu is reopened.
        if (hadExperimental) PlayerPrefs.SetInt("ExperimentalFeatures", experimental);
        else PlayerPrefs.DeleteKey("ExperimentalFeatures");
        GameHost.OpenMainMenu();
    }

    /// <summary>Clicks the editor's Apply (or another button that refreshes the presence) and waits for the presence it sends at once.</summary>
    private static DiscordStandIn.RecordedActivity Applied(DiscordStandIn.DiscordClientStandIn discord, Transform editor, string button = "Apply")
        => Sent(discord, () => ClickButton(editor.Find(button)));

    [Fact]
    public void PadButtonsReadAsTheGamesBindsAndMouseButtons()
    {
        try
        {
            GameHost.StartRun();
            PlugPad();
            KeyCode jump = KeyBinds.GetBind("jump");
            // A reads as the jump bind: the first frame gives down and held, and the next gives
            // held only.
            Pad(true, PadA);
            Assert.Equal((true, true, false), Poll(jump));
            Assert.Equal((false, true, false), Poll(jump));
            // The new state holds only the right trigger, so jump reports up, and a trigger at 200
            // reads as the left mouse button going down and being held.
            Pad(true, rightTrigger: 200);
            Assert.Equal((false, false, true), Poll(jump));
            Assert.True(Input.GetMouseButtonDown(0) && Input.GetMouseButton(0));
            Assert.False(Input.GetMouseButton(1));
            // Pulling the pad out lets go of what it held.
            Pad(false);
            HostLoop.Steps(1);
            Assert.True(Input.GetMouseButtonUp(0));
            Assert.False(Input.GetMouseButton(0));
            // Back, bound to the console, opens and closes it as its key does.
            PlugPad();
            // Back is pressed and then released twice; the first press opens the console and the
            // second closes it, and the release between keeps the presses separate.
            foreach (bool open in new[] { true, false })
            {
                Pad(true, PadBack);
                HostLoop.Steps(2);
                Assert.Equal(open, ConsoleScript.instance.active);
                Pad(true);
                HostLoop.Steps(2);
            }
        }
        finally
        {
            Pad(false);
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void ControllerbindRemapsListsAndReportsThePad()
    {
        // Only ControllerBind_A is checked; if it was missing, finally deletes every
        // ControllerBind_ key that the reset may have written.
        bool hadBindings = PlayerPrefs.HasKey("ControllerBind_A");
        try
        {
            // Before any pad is plugged in, the info reports it as not connected.
            Assert.Contains("Connected: no", Type("controllerbind info"));
            PlugPad();
            Pad(true, PadB);
            // One frame lets the held B be read before the info is printed.
            HostLoop.Steps(1);
            string info = Type("controllerbind info");
            Assert.Contains("Device: Xbox Controller", info);
            Assert.Contains("Connected: yes", info);
            Assert.Contains("Held: B", info);

            // The rebind is confirmed, and the listing pads each button name to a fixed width
            // before its action.
            Assert.Contains("Bound B to jump", Type("controllerbind B jump"));
            Assert.Contains("B      - jump", Type("controllerbind"));
            // B is released and polled once, so jump starts from released and the next press gives
            // a fresh down.
            Pad(true);
            KeyCode jump = KeyBinds.GetBind("jump"), use = KeyBinds.GetBind("itemuse");
            Poll(jump);
            Pad(true, PadB);
            Assert.Equal((true, true, false), Poll(jump));
            // Once bound to jump, B no longer drives itemuse, which the reset below shows to be
            // its default.
            Assert.False(Input.GetKey(use));

            Assert.Contains("Failed to bind B to fly", Type("controllerbind B fly"));
            Assert.Contains("Too many arguments", Type("controllerbind B jump now"));
            // After the reset, with B still held, itemuse reads as held and jump does not.
            Assert.Contains("reset to defaults", Type("controllerbind reset"));
            Assert.True(Input.GetKey(use));
            Assert.False(Input.GetKey(jump));
        }
        finally
        {
            Pad(false);
            Type("controllerbind reset");
            if (!hadBindings)
                foreach (string button in new[] { "A", "B", "X", "Y", "DpadUp", "DpadDown", "DpadLeft", "DpadRight", "Start", "Back", "RT", "LT", "RB", "LB", "L3" })
                    PlayerPrefs.DeleteKey("ControllerBind_" + button);
        }
    }

    [Fact]
    public void ControllerBindingKeptAfterARestart()
    {
        // Both starts share one root folder, so the second process reads the binding that the
        // first one saved.
        string root = Path.Combine(Fixture.Root, "restart");
        Assert.Contains("Bound B to jump", RunStart(root, "controllerbind B jump"));
        Assert.Contains("B      - jump", RunStart(root, "controllerbind"));
    }

    /// <summary>Runs the start (examples/Host) on the given game folder, types the line and returns what it printed.</summary>
    private static string RunStart(string root, string line)
    {
        // Host.dll next to the test assembly is run with dotnet and the given root, with its
        // standard streams redirected.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --root \"{root}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var host = Process.Start(start);
        host.StandardInput.WriteLine(line);
        // Closing standard input ends the host's input after the single line; output is read to
        // the end before WaitForExit, so a full pipe cannot stall the process.
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    /// <summary>Waits until no presence has arrived for a quarter of a second.</summary>
    private static void Settle(DiscordStandIn.DiscordClientStandIn discord)
    {
        // The count is taken, 250 ms pass, and the loop repeats if more activities arrived, so it
        // returns only after a full quiet quarter second.
        int seen;
        do
        {
            seen = discord.Activities.Count;
            System.Threading.Thread.Sleep(250);
        } while (discord.Activities.Count != seen);
    }

    /// <summary>Runs the 5 s presence tick and waits for the client stand-in to receive what it sent in the world.</summary>
    private static DiscordStandIn.RecordedActivity NextActivity(DiscordStandIn.DiscordClientStandIn discord)
        => Sent(discord, () => HostLoop.Steps(11, 0.5f));

    /// <summary>Does what sends a presence in a run and returns the last presence the client stand-in received after it.</summary>
    private static DiscordStandIn.RecordedActivity Sent(DiscordStandIn.DiscordClientStandIn discord, Action send)
    {
        // The first presence, sent at the start, and any earlier one may still be on their way.
        discord.WaitForActivities(1, TimeSpan.FromSeconds(10));
        // Waiting for quiet first makes count a baseline taken after every earlier presence has
        // landed.
        Settle(discord);
        int count = discord.Activities.Count;
        // Only activities after the baseline count, and a title-screen presence arriving in
        // between is skipped by the Details check.
        send();
        // One sent on the title (a run starts there) may come in before this one.
        Assert.True(System.Threading.SpinWait.SpinUntil(
            () => discord.Activities.Count > count && discord.LastActivity.Details != "In the Main Menu", TimeSpan.FromSeconds(10)));
        // A second Settle lets any presence sent right after arrive, so LastActivity is the latest
        // one.
        Settle(discord);
        return discord.LastActivity;
    }

    /// <summary>The open settings menu's row whose label tooltip is the given name.</summary>
    private static Transform Row(string tipName)
        => SettingsMenu.instance.content.GetComponentsInChildren<UITooltip>(true).First(t => t.tipName == tipName).transform.parent;

    /// <summary>Runs one frame and reads the key as the game does: (down, held, up).</summary>
    private static (bool, bool, bool) Poll(KeyCode key)
    {
        // Down and up flags last a single frame, so each Poll steps exactly one frame and reads
        // all three flags after it.
        HostLoop.Steps(1);
        return (Input.GetKeyDown(key), Input.GetKey(key), Input.GetKeyUp(key));
    }

    /// <summary>
    /// onClick is invoked directly, without pointer events, so the button fires wherever the
    /// simulated mouse is.
    /// </summary>
    private static void ClickButton(Transform button) => button.GetComponent<Button>().onClick.Invoke();
}
