using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SavingTests : PluginTest
{
    public SavingTests(PluginFixture fixture) : base(fixture) { }

    // With the multiplayer plug-in initialised, QoL slot loads are refused; these tests play singleplayer with it switched off.
    static void SinglePlayer(bool on) => Together.Plugin.FORCE_DISABLE_MP_MOD = on;

    static string SaveFolder => Application.persistentDataPath;

    // Removes every save file the plug-in or the game wrote, so each test starts from an empty folder.
    static void ClearSaves()
    {
        if (!Directory.Exists(SaveFolder)) return;
        foreach (string file in Directory.GetFiles(SaveFolder))
            if (file.EndsWith(".sv") || file.EndsWith(".meta") || Path.GetFileName(file) == "qol_slots.json" || file.Contains(".sv."))
                File.Delete(file);
    }

    static void PressKey(KeyCode key)
    {
        HostInput.Press(key);
        HostLoop.Step();
        HostInput.Release(key);
        HostLoop.Step();
    }

    // Opens the pause menu and returns the save panel beside it.
    static Transform OpenPausePanel()
    {
        PressKey(KeyCode.Escape);
        HostLoop.Steps(2);
        Transform panel = PauseHandler.main.transform.parent.Find("SaveManagerPanel");
        Assert.True(panel != null && panel.gameObject.activeSelf, "the save panel shows with the pause menu");
        return panel;
    }

    static Transform Row(Transform panel, int slot) => panel.Find($"SlotScroll/Viewport/Content/Slot_{slot}");

    static void Click(Transform row, string button)
    {
        row.Find("Content/Buttons/Btn_" + button).GetComponent<Button>().onClick.Invoke();
        HostLoop.Steps(2);
    }

    static void WaitForWorld()
    {
        for (int i = 0; i < 2000 && !(WorldGeneration.world != null && WorldGeneration.world.worldExists); i++)
            HostLoop.Step();
        HostLoop.Steps(5);
    }

    [Fact]
    public void PauseMenuSlotSavesOnSecondClickAndLoadsTheRunBack()
    {
        ClearSaves();
        SinglePlayer(true);
        try
        {
            GameHost.StartRun();
            Body body = PlayerCamera.main.body;
            body.transform.position = new Vector3(12f, -40f, 0f);
            Transform panel = OpenPausePanel();
            Transform row = Row(panel, 1);

            Click(row, "save");
            Assert.False(File.Exists(Path.Combine(SaveFolder, "slot_1.sv")));
            Click(row, "save");
            Assert.True(File.Exists(Path.Combine(SaveFolder, "slot_1.sv")));
            Assert.True(File.Exists(Path.Combine(SaveFolder, "slot_1.sv.meta")));

            body.transform.position = new Vector3(-30f, 5f, 0f);
            Click(row, "load");
            WaitForWorld();
            System.Console.WriteLine(string.Join("\n", Fixture.Log.TakeLast(20)));
            Assert.Equal(new Vector3(12f, -40f, 0f), PlayerCamera.main.body.transform.position);
        }
        finally
        {
            PauseHandler.paused = false;
            Time.timeScale = 1f;
            SinglePlayer(false);
            GameHost.OpenMainMenu();
            ClearSaves();
        }
    }
}
