/*
 * Drives the QoL save features end to end through the running game, the way a player would. Each
 * test calls Begin to empty the save folder and switch the multiplayer plug-in off, then acts on
 * the pause-menu or main-menu slot panels, the console and the autosave timer. Saves are checked
 * by reading the files back, and runs are checked by reading the game's state back. A finally
 * block always calls End, which returns to the main menu and deletes every save again. Settings
 * rows a test turns on are turned off in that same finally, because the game's settings outlive a
 * single test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CUCoreLib.Saving;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Every test shares the one running game that the fixture gives the PluginTest base, so each test
/// must leave the menu, settings and static state as it found them.
/// </summary>
public class SavingTests : PluginTest
{
    public SavingTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Unity's per-user data folder; the game's own save.sv and every file the plug-in writes sit
    /// directly in it.
    /// </summary>
    static string SaveFolder => Application.persistentDataPath;
    static string SavePath(string name) => Path.Combine(SaveFolder, name);

    // With the multiplayer plug-in initialised, QoL slot loads are refused; these tests play singleplayer
    // with it switched off, as its own setting does.
    static void SinglePlayer(bool on) => Together.Plugin.FORCE_DISABLE_MP_MOD = on;

    // Removes every save file the plug-in or the game wrote, so each test starts from an empty folder.
    static void ClearSaves()
    {
        // A first run may not have the folder yet, and Directory.GetFiles would throw on a missing
        // folder.
        if (!Directory.Exists(SaveFolder)) return;
        // The match is on ".sv" anywhere in the name, so it removes slot_N.sv, their .sv.meta
        // files, autosave.sv, save.sv and staging files such as save.sv.qol-* in one pass.
        foreach (string file in Directory.GetFiles(SaveFolder))
            if (Path.GetFileName(file).Contains(".sv"))
                File.Delete(file);
    }

    static void Begin()
    {
        ClearSaves();
        // The flag is set after clearing, so no code runs with multiplayer on between the wipe and
        // the test.
        SinglePlayer(true);
    }

    // Leaves the run the way a player does (which also resets the run's load state) and reopens the menu.
    static void End()
    {
        // The flag goes back to false before leaving, so the next test or the plain game sees the
        // multiplayer plug-in as normal.
        SinglePlayer(false);
        // A test can end with the pause menu open, so the time scale is put back to normal before
        // the next test starts.
        Time.timeScale = 1f;
        // Tests such as the save-and-quit one already end at the menu with no camera, so the check
        // avoids a null dereference there.
        if (PlayerCamera.main != null)
            PlayerCamera.main.ToMainMenu();
        GameHost.OpenMainMenu();
        // Saves written while leaving the run, such as an autosave on exit, are wiped here too.
        ClearSaves();
    }

    static void PressKey(KeyCode key)
    {
        HostInput.Press(key);
        // The game reads input once per step, so the press and the release each need their own
        // frame. Without them the key-down edge would never be seen.
        HostLoop.Step();
        HostInput.Release(key);
        HostLoop.Step();
    }

    // Opens the pause menu and returns the save panel beside it.
    static Transform OpenPausePanel()
    {
        PressKey(KeyCode.Escape);
        // Two more frames let the save panel build and show itself after the pause menu opens.
        HostLoop.Steps(2);
        // The panel is a sibling of the pause menu under the same parent, not a child of it.
        Transform panel = PauseHandler.main.transform.parent.Find("SaveManagerPanel");
        Assert.True(panel != null && panel.gameObject.activeSelf, "the save panel shows with the pause menu");
        return panel;
    }

    static void ClosePause()
    {
        PressKey(KeyCode.Escape);
        HostLoop.Steps(2);
    }

    /// <summary>
    /// Slot 0 is the autosave row, and player slots count up from 1.
    /// </summary>
    static Transform Row(Transform panel, int slot) => panel.Find($"SlotScroll/Viewport/Content/Slot_{slot}");

    static Transform Button(Transform row, string name) => row.Find("Content/Buttons/Btn_" + name);

    static void Click(Transform row, string button)
    {
        // onClick is invoked directly, without pointer events, so only the button's own handler
        // runs. The pointer-exit disarm has to be sent separately.
        Button(row, button).GetComponent<Button>().onClick.Invoke();
        // Two frames let the row refresh its text and buttons after the action.
        HostLoop.Steps(2);
    }

    static string Details(Transform row) => row.Find("Content/Info/Details").GetComponent<TextMeshProUGUI>().text;

    // Saves the running game into a pause-menu slot, as a player does (two clicks), and closes the menu.
    static void SaveToSlot(int slot)
    {
        Transform row = Row(OpenPausePanel(), slot);
        Click(row, "save");
        // The first click only arms the button, and the second writes the file.
        Click(row, "save");
        ClosePause();
        // The file check fails the calling test at once if the save was refused, for example while
        // the body is down.
        Assert.True(File.Exists(SavePath($"slot_{slot}.sv")));
    }

    static void LoadSlot(int slot)
    {
        Click(Row(OpenPausePanel(), slot), "load");
        WaitForWorld();
    }

    static void WaitForWorld()
    {
        // Waits for a new world to exist, giving up after 2000 steps. The next line runs five more
        // frames so objects placed by the load settle.
        HostLoop.StepUntil(() => WorldGeneration.world != null && WorldGeneration.world.worldExists, 2000);
        HostLoop.Steps(5);
    }

    // Sets a mod row of the game's settings menu, as the menu does when the player changes it.
    static void SetRow(string id, bool on)
    {
        // First throws if no setting has that id, so a renamed setting fails the test here rather
        // than being silently skipped.
        Setting row = Settings.GetAllSettings().First(setting => setting.name == id);
        row.SetValue(on);
        // SetValue alone only changes the row. Apply makes the game act on the new value, as the
        // settings menu does.
        row.Apply();
    }

    /// <summary>
    /// Save files are zipped JSON. They are unzipped with the game's own SaveSystem and parsed so
    /// single fields can be checked.
    /// </summary>
    static JObject ReadSave(string name) => JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(SavePath(name))));

    /// <summary>
    /// worldBlocks is not public, so Harmony's Traverse reads it by name. The array is returned
    /// live, so writes go into the world.
    /// </summary>
    static ushort[,] Blocks(WorldGeneration world) => Traverse.Create(world).Field<ushort[,]>("worldBlocks").Value;

    [Fact]
    public void PauseMenuSlotSavesOnSecondClickAndLoadsTheRunBack()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            Body body = PlayerCamera.main.body;
            body.transform.position = new Vector3(12f, -40f, 0f);
            Transform row = Row(OpenPausePanel(), 1);

            Click(row, "save");
            // After one click the slot is only armed and nothing is on disk yet.
            Assert.False(File.Exists(SavePath("slot_1.sv")));
            Click(row, "save");
            Assert.True(File.Exists(SavePath("slot_1.sv")));
            // Each slot save writes a .sv.meta file beside the .sv, and the row's details come
            // from it.
            Assert.True(File.Exists(SavePath("slot_1.sv.meta")));
            Assert.Contains("run time", Details(row));

            // The body is moved away so that the load has to put it back at (12, -40).
            body.transform.position = new Vector3(-30f, 5f, 0f);
            Click(row, "load");
            WaitForWorld();
            // Loading builds a fresh body rather than moving the old one.
            Assert.NotSame(body, PlayerCamera.main.body);
            Assert.Equal(new Vector3(12f, -40f, 0f), PlayerCamera.main.body.transform.position);

            // Saves of a run loaded from a slot carry the loaded-save badge.
            SaveToSlot(2);
            // Slot 2 was saved after loading slot 1, so it gets the badge. Slot 1 was saved in the
            // fresh run and does not.
            Assert.Contains(" *", Details(Row(OpenPausePanel(), 2)));
            // The pause menu is already open here, so the panel is found directly. Calling
            // OpenPausePanel again would press Escape and close the menu.
            Assert.DoesNotContain(" *", Details(Row(PauseHandler.main.transform.parent.Find("SaveManagerPanel"), 1)));
        }
        finally { End(); }
    }

    [Fact]
    public void SlotRowsDisarmRenameDeleteAndRefuseBadSaves()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            Transform panel = OpenPausePanel();

            // The autosave row has no save button; an armed save button is disarmed when the pointer leaves it.
            Assert.Null(Button(Row(panel, 0), "save"));
            Transform row = Row(panel, 2);
            Click(row, "save");
            // A pointer-exit event sent to the armed save button disarms it, so the next click
            // only arms it again and writes nothing.
            ExecuteEvents.Execute(Button(row, "save").gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
            Click(row, "save");
            Assert.False(File.Exists(SavePath("slot_2.sv")));

            // A ragdolled body is refused before any file is written; loading an empty slot stays in the run.
            PlayerCamera.main.body.standing = false;
            Click(row, "save");
            Click(row, "save");
            Assert.False(File.Exists(SavePath("slot_2.sv")));
            PlayerCamera.main.body.standing = true;
            // The current world is kept so the test can show that the failed load of the
            // still-empty slot 2 did not replace it.
            WorldGeneration world = WorldGeneration.world;
            Click(row, "load");
            Assert.Same(world, WorldGeneration.world);

            // A rename is kept across refreshes; a blank name falls back to the default.
            var name = row.Find("Content/Info/Title/Name").GetComponent<TMP_InputField>();
            // The leading and trailing spaces show that the name is trimmed to "Base camp" when it
            // is committed.
            name.text = "  Base camp ";
            // Setting the text does not commit it. The rename only happens on onEndEdit, as when
            // the player leaves the field.
            name.onEndEdit.Invoke(name.text);
            ClosePause();
            panel = OpenPausePanel();
            Assert.Equal("Base camp", Row(panel, 2).Find("Content/Info/Title/Name").GetComponent<TMP_InputField>().text);
            // An empty name falls back to the default "Slot 2", and the field shows that at once.
            name.text = "";
            name.onEndEdit.Invoke(name.text);
            Assert.Equal("Slot 2", name.text);

            // Deleting a filled slot empties it and keeps its row.
            Click(row, "save");
            Click(row, "save");
            Assert.True(File.Exists(SavePath("slot_2.sv")));
            // Delete acts on a single click, with no arming step, and removes both the save and
            // its metadata.
            Click(row, "delete");
            Assert.False(File.Exists(SavePath("slot_2.sv")));
            Assert.False(File.Exists(SavePath("slot_2.sv.meta")));
            Assert.NotNull(Row(panel, 2));
            Assert.Contains("Empty", Details(Row(panel, 2)));
        }
        finally { End(); }
    }

    [Fact]
    public void SlotListReadsSavesWithoutOrWithBrokenMetadata()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // 250 is stored in the save, so the row can show "250m deep" and the load can be
            // checked for it.
            WorldGeneration.world.totalTraveled = 250;
            SaveToSlot(1);
            // Slot 2 gets an exact copy of slot 1's save, so only its broken metadata differs.
            File.Copy(SavePath("slot_1.sv"), SavePath("slot_2.sv"));
            // With the meta file gone, slot 1's row still shows the depth, so details can be read
            // from the save itself.
            File.Delete(SavePath("slot_1.sv.meta"));
            File.WriteAllText(SavePath("slot_2.sv.meta"), "{ not json");
            // Three bytes are not a valid zipped save, so the row reports the slot as Corrupt
            // instead of failing the whole list.
            File.WriteAllBytes(SavePath("slot_3.sv"), new byte[] { 1, 2, 3 });

            Transform panel = OpenPausePanel();
            Assert.Contains("250m deep", Details(Row(panel, 1)));
            Assert.Contains("Corrupt", Details(Row(panel, 3)));

            // A slot whose metadata cannot be read still loads, down the no-metadata path.
            Click(Row(panel, 2), "load");
            WaitForWorld();
            Assert.Equal(250, WorldGeneration.world.totalTraveled);
        }
        finally { End(); }
    }

    [Fact]
    public void MainMenuLoadButtonOpensTheSlotPanel()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            PlayerCamera.main.body.transform.position = new Vector3(7f, -20f, 0f);
            SaveToSlot(1);
            // Leaving the run reaches the main menu, where the five extra frames let the menu
            // scene start.
            PlayerCamera.main.ToMainMenu();
            HostLoop.Steps(5);

            // The game's own Load button opens the QoL panel under the main canvas.
            PreRunScript.instance.loadButton.onClick.Invoke();
            HostLoop.Steps(2);
            Transform panel = PreRunScript.instance.mainCanvas.transform.Find("MainMenuSavePanel");
            Assert.True(panel != null && panel.gameObject.activeSelf);
            Transform row = Row(panel, 1);
            // The main-menu panel has load and delete but no save, since there is no run to save.
            Assert.Null(Button(row, "save"));

            Click(row, "load");
            WaitForWorld();
            Assert.Equal(new Vector3(7f, -20f, 0f), PlayerCamera.main.body.transform.position);
        }
        finally { End(); }
    }

    [Fact]
    public void MainMenuPanelOffersTheSavedModsAndClosesWithThePauseKey()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            SaveToSlot(1);
            PlayerCamera.main.ToMainMenu();
            HostLoop.Steps(5);
            PreRunScript.instance.loadButton.onClick.Invoke();
            HostLoop.Steps(2);
            Transform panel = PreRunScript.instance.mainCanvas.transform.Find("MainMenuSavePanel");

            // The question button, which offers the mods stored in the save, shows only on filled
            // rows. Slot 2 was never saved.
            Assert.True(Button(Row(panel, 1), "question").gameObject.activeSelf);
            Assert.False(Button(Row(panel, 2), "question").gameObject.activeSelf);
            // A deleted slot loses its mods button with its save.
            Click(Row(panel, 1), "delete");
            Assert.False(File.Exists(SavePath("slot_1.sv")));
            Assert.False(Button(Row(panel, 1), "question").gameObject.activeSelf);

            // Escape closes the main-menu panel as it does the pause menu.
            PressKey(KeyCode.Escape);
            Assert.False(panel.gameObject.activeSelf);
        }
        finally { End(); }
    }

    [Fact]
    public void FullSlotListOffersABlankRowAndEmptyRowsCanBeRemoved()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            Transform panel = OpenPausePanel();
            foreach (int slot in new[] { 1, 2, 3 })
            {
                Click(Row(panel, slot), "save");
                Click(Row(panel, slot), "save");
            }
            // With slots 1 to 3 filled, a blank fourth row appears for the next save.
            Assert.Contains("Empty", Details(Row(panel, 4)));

            // Deleting a filled slot keeps its row; deleting the empty row then removes it.
            Click(Row(panel, 3), "delete");
            Assert.NotNull(Row(panel, 3));
            // A second delete on a row that is already empty removes the row itself.
            Click(Row(panel, 3), "delete");
            Assert.Null(Row(panel, 3));
            // Three rows always stay, even with two of them empty.
            Click(Row(panel, 2), "delete");
            // Slot 3's row is gone by now, so slot 2 is empty and is one of only three rows left.
            // The row stays anyway, because the list never drops below three rows.
            Click(Row(panel, 2), "delete");
            Assert.NotNull(Row(panel, 2));
        }
        finally { End(); }
    }

    [Fact]
    public void PeriodicAutosaveWritesAutosaveAndLeavesSaveIntact()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // The game's own save runs first, so save.sv exists and its bytes can be compared
            // after the autosave.
            SaveSystem.SaveGame();
            byte[] vanilla = File.ReadAllBytes(SavePath("save.sv"));
            WorldGeneration.world.totalTraveled = 400;

            // 200 steps with the 1f argument let the periodic autosave fall due.
            HostLoop.Steps(200, 1f);

            Assert.True(File.Exists(SavePath("autosave.sv")));
            Assert.True(File.Exists(SavePath("autosave.sv.meta")));
            // The autosave holds the value set after save.sv was written, so it reflects the live
            // run.
            Assert.Equal(400, (int)ReadSave("autosave.sv")["totalTraveled"]);
            // save.sv is byte-for-byte unchanged, so the autosave never writes over the game's own
            // save.
            Assert.Equal(vanilla, File.ReadAllBytes(SavePath("save.sv")));
            // ConsoleScript.printed holds past console lines. They are joined so the message can
            // be found whatever line it is on.
            Assert.Contains("Autosaved game.", string.Join("\n", ConsoleScript.instance.printed));
        }
        finally { End(); }
    }

    [Fact]
    public void AutosaveWaitsWhileTheBodyIsDownAndRestoresNoStrayStagingFile()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            PlayerCamera.main.body.standing = false;
            // The autosave falls due during these steps but must wait while the body is down.
            HostLoop.Steps(200, 1f);
            Assert.False(File.Exists(SavePath("autosave.sv")));

            // Once standing, the overdue autosave fires; with no save.sv before it, none is left behind.
            PlayerCamera.main.body.standing = true;
            // Two frames are enough once the body stands, because the autosave is already overdue.
            HostLoop.Steps(2);
            Assert.True(File.Exists(SavePath("autosave.sv")));
            Assert.False(File.Exists(SavePath("save.sv")));
            // Autosaves keep the world state only with "In-depth Autosaving" on.
            Assert.Null(ReadSave("autosave.sv")["qolWorld"]);
            Assert.Empty(Directory.GetFiles(SaveFolder, "save.sv.qol-*"));
            SetRow("qol.game.indepthautosave", true);
            HostLoop.Steps(200, 1f);
            // After the setting is applied, the next autosave carries the plug-in's qolWorld
            // block.
            Assert.NotNull(ReadSave("autosave.sv")["qolWorld"]);

            // No autosave in a town.
            File.Delete(SavePath("autosave.sv"));
            // The town override stands in for being in a town, and no autosave is written there
            // even after the full interval.
            WorldGeneration.world.biomeOverride = WorldGeneration.OverrideSceneType.Town;
            HostLoop.Steps(200, 1f);
            Assert.False(File.Exists(SavePath("autosave.sv")));
        }
        finally
        {
            // The setting is reset even when an assertion fails, so later tests autosave without
            // the world block.
            SetRow("qol.game.indepthautosave", false);
            End();
        }
    }

    [Fact]
    public void AutosaveOnExitWhenTheSettingIsOn()
    {
        Begin();
        try
        {
            SetRow("qol.game.autosaveonexit", true);
            GameHost.StartRun();
            // SaveAndExit is the game's own save-and-leave path, and with the setting on an
            // autosave is written beside save.sv.
            WorldGeneration.world.SaveAndExit();
            HostLoop.Steps(2);
            Assert.True(File.Exists(SavePath("autosave.sv")));
            // A PreRunScript instance exists again, so the exit reached the main menu.
            Assert.NotNull(PreRunScript.instance);

            // Off, leaving makes no autosave.
            ClearSaves();
            SetRow("qol.game.autosaveonexit", false);
            GameHost.StartRun();
            WorldGeneration.world.SaveAndExit();
            HostLoop.Steps(2);
            Assert.False(File.Exists(SavePath("autosave.sv")));
        }
        finally
        {
            SetRow("qol.game.autosaveonexit", false);
            End();
        }
    }

    [Fact]
    public void AutosaveIsDeletedOnDeathOnlyWhenTheSettingIsOn()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // The file content only has to exist. Deletion on death checks for the file, not for a
            // valid save.
            File.WriteAllText(SavePath("autosave.sv"), "kept");
            // Setting alive false is the death. The three steps let the death handling run.
            PlayerCamera.main.body.alive = false;
            HostLoop.Steps(3);
            Assert.True(File.Exists(SavePath("autosave.sv")));

            SetRow("qol.game.deleteautosaveondeath", true);
            GameHost.StartRun();
            File.WriteAllText(SavePath("autosave.sv"), "gone");
            PlayerCamera.main.body.alive = false;
            HostLoop.Steps(3);
            Assert.False(File.Exists(SavePath("autosave.sv")));

            // Once per death: an autosave made while the death screen stays open is kept.
            File.WriteAllText(SavePath("autosave.sv"), "later");
            HostLoop.Steps(3);
            Assert.True(File.Exists(SavePath("autosave.sv")));
        }
        finally
        {
            SetRow("qol.game.deleteautosaveondeath", false);
            End();
        }
    }

    [Fact]
    public void SaveWritesTheSourceDepthAndResumesOnTheSameLayer()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // ContinueRun takes the run down one layer, so the world starts the test on biome
            // depth 1.
            WorldGeneration.world.ContinueRun();
            WaitForWorld();
            Assert.Equal(1, WorldGeneration.world.biomeDepth);

            SaveToSlot(1);
            // The save records depth 0, the layer the run came from, while the live world stays on
            // 1.
            Assert.Equal(0, (int)ReadSave("slot_1.sv")["biomeDepth"]);
            Assert.Equal(1, WorldGeneration.world.biomeDepth);

            LoadSlot(1);
            // Loading moves the run on from the stored source depth and lands on layer 1 again,
            // not on layer 0.
            Assert.Equal(1, WorldGeneration.world.biomeDepth);
        }
        finally { End(); }
    }

    [Fact]
    public void SlotCarriesRadiationLineCargoAndLayerTime()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            RadiationLine.line.transform.position = new Vector3(0f, -55f, 0f);
            RadiationLine.line.Activate();
            PlayerCamera.main.body.hasCargo = true;
            WorldGeneration.world.layerTimeSpent = 300f;
            // 600 steps give the in-game timer at least the ten seconds the slot metadata is later
            // checked for.
            HostLoop.Steps(600);
            SaveToSlot(1);
            Assert.True((bool)ReadSave("slot_1.sv")["body"]["hasCargo"]);

            // The line is moved and switched off, so the load has to restore both its height and
            // its active state.
            RadiationLine.line.transform.position = Vector3.zero;
            RadiationLine.line.Deactivate();
            LoadSlot(1);

            Assert.Equal(-55f, RadiationLine.line.transform.position.y);
            Assert.True(RadiationLine.line.active);
            Assert.True(PlayerCamera.main.body.hasCargo);
            // The range allows for a small amount of layer time passing between the save and this
            // check.
            Assert.InRange(WorldGeneration.world.layerTimeSpent, 300f, 301f);

            // The pause-menu timers go on from the saved in-game time.
            SaveToSlot(2);
            // Meta files are plain JSON, not zipped like the save, so they are read as text.
            float Igt(int slot) => (float)JObject.Parse(File.ReadAllText(SavePath($"slot_{slot}.sv.meta")))["IGTSeconds"];
            // Slot 2 was saved right after slot 1 was loaded, so its in-game time is within a
            // second of slot 1's. The timer carried on from the saved value rather than starting
            // at zero.
            Assert.InRange(Igt(2) - Igt(1), 0f, 1f);
            Assert.True(Igt(1) >= 10f);
        }
        finally { End(); }
    }

    [Fact]
    public void InDepthSaveRestoresChangedTerrainAndFluid()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // Three steps let the new world fill its block and fluid grids before they are edited.
            HostLoop.Steps(3);
            ushort[,] blocks = Blocks(WorldGeneration.world);
            blocks[40, 40] = 7;
            FluidManager.main.fluid[41, 40] = 3;
            // A pack of the game's item database dropped in the world, a machete inside.
            CraftingAreaObjects.SpawnItem("bigpack", new Vector3(20f, -30f, 0f)).container.LoadItem(CraftingAreaObjects.SpawnItem("machete", Vector3.zero));
            SaveToSlot(1);
            // Slot saves carry the qolWorld block without the in-depth autosave setting. That
            // setting only governs autosaves.
            Assert.NotNull(ReadSave("slot_1.sv")["qolWorld"]);

            LoadSlot(1);
            Assert.Equal(7, Blocks(WorldGeneration.world)[40, 40]);
            Assert.Equal(3, FluidManager.main.fluid[41, 40]);
            // Assert.Single also shows the pack was not duplicated by the restore.
            Item restored = Assert.Single(UnityEngine.Object.FindObjectsOfType<Item>(), item => item.id == "bigpack");
            Assert.Equal(new Vector2(20f, -30f), (Vector2)restored.transform.position);
            Assert.Equal("back", restored.Stats.wearSlotId);
            // GetComponentsInChildren includes the pack's own Item first, so index 1 is the first
            // item held inside it.
            Assert.Equal("machete", restored.GetComponent<Container>().GetComponentsInChildren<Item>()[1].id);
        }
        finally { End(); }
    }

    [Fact]
    public void PauseMenuTimerStopsInGameTimeWhilePaused()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // 120 steps run before pausing, so the in-game timer is past zero when first read.
            HostLoop.Steps(120);
            OpenPausePanel();
            var label = PauseHandler.main.transform.Find("QoLTimer").GetComponent<TextMeshProUGUI>();
            // Group 1 is the in-game time and group 2 is the real time, each a run of non-space
            // characters.
            var first = Regex.Match(label.text, @"IGT (\S+)\s+RTA (\S+)");
            Assert.True(first.Success, label.text);
            Assert.NotEqual("0:00:00.0", first.Groups[1].Value);
            HostLoop.Steps(120);
            var second = Regex.Match(label.text, @"IGT (\S+)\s+RTA (\S+)");
            // While paused, the in-game time stays fixed and the real-time clock keeps moving.
            Assert.Equal(first.Groups[1].Value, second.Groups[1].Value);
            Assert.NotEqual(first.Groups[2].Value, second.Groups[2].Value);

            // A new run starts its timers at zero.
            GameHost.StartRun();
            OpenPausePanel();
            label = PauseHandler.main.transform.Find("QoLTimer").GetComponent<TextMeshProUGUI>();
            // The label is looked up again for the new run, and its in-game time starts from zero.
            Assert.StartsWith("IGT 0:00:00.", label.text);
        }
        finally { End(); }
    }

    [Fact]
    public void DrillPodSaveKeepsCargoAndArrivesOnTheNextLayerWithoutTheIntroPanel()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // doPod marks this exit as the drill-pod ride to the next layer, so the save is
            // written for that transition.
            WorldGeneration.world.doPod = true;
            PlayerCamera.main.body.hasCargo = true;
            WorldGeneration.world.SaveAndExit();
            HostLoop.Steps(2);
            JObject save = ReadSave("save.sv");
            // The mark is stored in save.sv together with the source depth 0, the same as for a
            // slot save.
            Assert.True((bool)save["qolDrillPod"]);
            Assert.Equal(0, (int)save["biomeDepth"]);

            // LoadRun is the game's own continue path, so this checks that the game handles the
            // marked save.
            PreRunScript.instance.LoadRun();
            WaitForWorld();
            Assert.Equal(1, WorldGeneration.world.biomeDepth);
            Assert.True(PlayerCamera.main.body.hasCargo);
            // Coming through the pod skips the intro panel a new layer otherwise opens with.
            Assert.False(WorldGeneration.world.savePanel.activeSelf);
            // save.sv is put back without the transition mark once the game has read it.
            Assert.Null(ReadSave("save.sv")["qolDrillPod"]);
        }
        finally { End(); }
    }

    [Fact]
    public void IntroPanelClosesWhenTheBodyClimbsOut()
    {
        // No Begin here, so saves are not cleared first and the multiplayer flag is not set. End
        // still runs.
        try
        {
            GameHost.StartRun();
            WorldGeneration world = WorldGeneration.world;
            // The panel a new layer opens with stays while the body is still at the bottom.
            PlayerCamera.main.body.transform.position = new Vector3(0f, -world.halfHeight + 2f, 0f);
            world.savePanel.SetActive(true);
            HostLoop.Steps(2);
            Assert.True(world.savePanel.activeSelf);
            // Ten units above the bottom is past the point where the panel closes.
            PlayerCamera.main.body.transform.position = new Vector3(0f, -world.halfHeight + 10f, 0f);
            HostLoop.Steps(2);
            Assert.False(world.savePanel.activeSelf);
        }
        finally { End(); }
    }

    [Fact]
    public void CuCoreLibBodyStateCrossesTheDrillPod()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            // BodyState is a static map keyed by body, so the test stores a value for the current
            // body and looks it up again on the new body after the pod load.
            SaveCoordinator.BodyState[PlayerCamera.main.body] = new JObject { ["stamina"] = 42 };
            WorldGeneration.world.doPod = true;
            WorldGeneration.world.SaveAndExit();
            HostLoop.Steps(2);
            PreRunScript.instance.LoadRun();
            WaitForWorld();
            // The pod load creates a new body, and the state reaches it through the save.
            Assert.True(SaveCoordinator.BodyState.TryGetValue(PlayerCamera.main.body, out JObject state));
            Assert.Equal(42, (int)state["stamina"]);
        }
        finally
        {
            // The map is static, so it is cleared to keep this entry from reaching later tests.
            SaveCoordinator.BodyState.Clear();
            End();
        }
    }

    [Fact]
    public void SeedCommandPrintsTheTypedSeed()
    {
        try
        {
            // The field is found among inactive children too, because of the true argument, and it
            // is set before the run starts so the run uses the typed seed.
            PreRunScript.instance.mainCanvas.GetComponentsInChildren<TMP_InputField>(true).First(f => f.name == "SeedInput").text = "caves";
            GameHost.StartRun();
            // The command prints the typed text followed by the numeric seed in brackets, and the
            // number may be negative.
            Assert.Matches(@"Seed: caves \(-?\d+\)", Type("seed"));

            // Leaving the run clears the seed; an unseeded run prints only the number.
            PlayerCamera.main.ToMainMenu();
            HostLoop.Steps(5);
            GameHost.StartRun();
            // The (?m) flag lets ^ and $ match a whole line, so the unseeded output must be just
            // the grey-tagged number on its own line.
            Assert.Matches(@"(?m)^<color=grey>-?\d+</color>$", Type("seed"));
        }
        finally
        {
            End();
        }
    }

    [Fact]
    public void SaveAndQuitSavesAndReturnsToTheMenu()
    {
        Begin();
        try
        {
            GameHost.StartRun();
            WorldGeneration.world.totalTraveled = 150;
            string printed = Type("saveandquit");
            Assert.Contains("Saved the game and quit to menu.", printed);
            // The value set just before the command shows the command saved the live run to
            // save.sv.
            Assert.Equal(150, (int)ReadSave("save.sv")["totalTraveled"]);
            Assert.NotNull(PreRunScript.instance);
            // Assert.True with == is used because Unity's overloaded == treats a destroyed object
            // as null, while Assert.Null would only check the raw reference.
            Assert.True(WorldGeneration.world == null);

            // Without a world nothing is saved.
            File.Delete(SavePath("save.sv"));
            // Deleting save.sv first means the next check can only pass if this call writes
            // nothing.
            Assert.Contains("No world exists!", Type("saveandquit"));
            Assert.False(File.Exists(SavePath("save.sv")));
        }
        finally { End(); }
    }

    [Fact]
    public void RegisteredLayerBannerShowsOnTheSlotRow()
    {
        var banner = Sprite.Create(new Texture2D(64, 16), new Rect(0, 0, 64, 16), Vector2.zero);
        // The private static registry is fetched before the test, so the entry added for layer 9
        // can be removed afterwards.
        var backgrounds = Traverse.CreateWithType("QoL_Unknown.SaveSaveMenuPatcher").Field("layerBackgrounds").GetValue() as System.Collections.IDictionary;
        Begin();
        try
        {
            // Art is registered for depth 9 with only a banner, and the second art argument is
            // passed as null.
            QoL_Unknown.Plugin.RegisterLayerArt(9, banner, null);
            GameHost.StartRun();
            WorldGeneration.world.biomeDepth = 9;
            SaveToSlot(1);
            var background = Row(OpenPausePanel(), 1).Find("Background").GetComponent<Image>();
            Assert.Same(banner, background.sprite);
            // The 64 by 16 banner gives an aspect ratio of 64 / 16 = 4, which the row's fitter
            // takes from the sprite.
            Assert.Equal(4f, background.GetComponent<AspectRatioFitter>().aspectRatio);
        }
        finally
        {
            // Removing the entry keeps layer 9's banner from showing in later tests.
            backgrounds.Remove(9);
            End();
        }
    }
}
