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

public class InputTests : PluginTest
{
    private const ushort PadA = 0x1000, PadB = 0x2000;

    public InputTests(PluginFixture fixture) : base(fixture) { }

    [DllImport("xinput1_4.dll")]
    private static extern void HostSetPadState(int userIndex, int isConnected, ushort buttons, byte leftTrigger, byte rightTrigger,
        short thumbLX, short thumbLY, short thumbRX, short thumbRY);

    [DllImport("user32.dll")]
    private static extern void HostSetForegroundWindow(IntPtr window, uint processId);

    private static void Pad(bool connected, ushort buttons = 0, byte rightTrigger = 0)
        => HostSetPadState(0, connected ? 1 : 0, buttons, 0, rightTrigger, 0, 0, 0, 0);

    /// <summary>Plugs the pad in and runs frames until the plug-in's scan (one index per 0.5 s) has found it.</summary>
    private static void PlugPad()
    {
        Pad(true);
        HostLoop.Steps(25, 0.1f);
    }

    private static void SetBool(string name, bool value)
    {
        var setting = Settings.Get<SettingBool>(name);
        setting.SetValue(value);
        setting.Apply();
    }

    [Fact]
    public void FontFallbackAddsTheEmbeddedFontToEveryTmpFontButLiberationSans()
    {
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "Body SDF";
        var liberation = ScriptableObject.CreateInstance<TMP_FontAsset>();
        liberation.name = "LiberationSans SDF";
        try
        {
            GameHost.OpenMainMenu();
            var extended = TMP_Settings.fallbackFontAssets.Single();
            Assert.Contains(extended, font.fallbackFontAssetTable);
            Assert.True(liberation.fallbackFontAssetTable == null || liberation.fallbackFontAssetTable.Count == 0);
            GameHost.OpenMainMenu();
            Assert.Single(font.fallbackFontAssetTable, extended);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(font);
            UnityEngine.Object.DestroyImmediate(liberation);
        }
    }

    [Fact]
    public void ShiftGBindFiresOnlyWithShiftHeld()
    {
        var jump = Settings.Get<SettingKeybind>("jump");
        KeyCode saved = jump.value;
        var canvas = GameObject.Find("Main Camera/Canvas").transform;
        try
        {
            SettingsMenu.OpenMenu(canvas);
            HostLoop.Steps(1);
            ClickButton(SettingsMenu.instance.transform.Find("Tabs/Keybinds"));
            HostLoop.Steps(1);
            Row("gamesetjump").GetChild(1).GetComponent<Button>().onClick.Invoke();
            HostInput.Press(KeyCode.LeftShift);
            HostLoop.Steps(1);
            HostInput.Press(KeyCode.G);
            HostLoop.Steps(2);
            HostInput.ReleaseAll();
            HostLoop.Steps(1);

            KeyCode bind = KeyBinds.GetBind("jump");
            Assert.Equal("Shift + G", KeyBinds.GetBindName("jump"));

            // The game polls its binds every frame; so does this test.
            HostInput.Press(KeyCode.G);
            Assert.Equal((false, false, false), Poll(bind));
            HostInput.Release(KeyCode.G);
            Assert.Equal((false, false, false), Poll(bind));
            HostInput.Press(KeyCode.LeftShift);
            HostInput.Press(KeyCode.G);
            Assert.Equal((true, true, false), Poll(bind));
            Assert.Equal((false, true, false), Poll(bind));
            // Shift let go first: the press that began with Shift still holds and releases.
            HostInput.Release(KeyCode.LeftShift);
            Assert.Equal((false, true, false), Poll(bind));
            HostInput.Release(KeyCode.G);
            Assert.Equal((false, false, true), Poll(bind));
        }
        finally
        {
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
        bool hadPref = PlayerPrefs.HasKey("Setting_SkipExitAnimation");
        try
        {
            GameHost.StartRun();
            PauseHandler.main.TryQuit();
            Assert.Equal(GameHost.GameScene, SceneManager.GetActiveScene().name);
            PauseHandler.main.ResetQuitPressed();

            HostInput.Press(KeyCode.LeftShift);
            HostLoop.Steps(1);
            PauseHandler.main.TryQuit();
            Assert.Equal(GameHost.MainMenuScene, SceneManager.GetActiveScene().name);
            HostInput.ReleaseAll();

            SetBool("qol.game.skipexitanimation", true);
            GameHost.StartRun();
            WorldGeneration.world.biomeOverride = WorldGeneration.OverrideSceneType.TestLevel;
            PauseHandler.main.TryQuit();
            Assert.Equal(GameHost.GameScene, SceneManager.GetActiveScene().name);
            WorldGeneration.world.biomeOverride = WorldGeneration.OverrideSceneType.Off;
            PauseHandler.main.ResetQuitPressed();
            PauseHandler.main.TryQuit();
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
        uint self = (uint)Process.GetCurrentProcess().Id;
        try
        {
            GameHost.StartRun();
            HostSetForegroundWindow((IntPtr)1, self);
            HostLoop.Steps(2);
            HostSetForegroundWindow((IntPtr)2, self + 1);
            HostLoop.Steps(2);
            Assert.False(PauseHandler.paused);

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
            HostSetForegroundWindow(IntPtr.Zero, 0);
            SetBool("qol.game.pauseonunfocus", false);
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void PauseQuotesAddTheModsQuotesAsExtraChances()
    {
        var quotes = (Dictionary<string, List<string>>)typeof(Language)
            .GetField("pauseQuotes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Locale.currentLang);
        quotes["qoltest"] = new List<string> { "The game's quote." };
        try
        {
            Assert.NotEqual(string.Empty, Locale.GetPauseQuote("qoltest-none"));
            var drawn = Enumerable.Range(0, 200).Select(_ => Locale.GetPauseQuote("qoltest")).Distinct().ToList();
            Assert.Contains("The game's quote.", drawn);
            Assert.Contains("Everything will be okay.", drawn);
            Assert.Equal(5, drawn.Count);
        }
        finally
        {
            quotes.Remove("qoltest");
        }
    }

    /// <summary>The open settings menu's row whose label tooltip is the given name.</summary>
    private static Transform Row(string tipName)
        => SettingsMenu.instance.content.GetComponentsInChildren<UITooltip>(true).First(t => t.tipName == tipName).transform.parent;

    /// <summary>Runs one frame and reads the key as the game does: (down, held, up).</summary>
    private static (bool, bool, bool) Poll(KeyCode key)
    {
        HostLoop.Steps(1);
        return (Input.GetKeyDown(key), Input.GetKey(key), Input.GetKeyUp(key));
    }

    private static void ClickButton(Transform button) => button.GetComponent<Button>().onClick.Invoke();
}
