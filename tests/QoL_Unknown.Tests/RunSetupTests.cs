// The run-setup jobs: what a player sets on the run screen before starting a run (seed field,
// world-settings rows, preset code) and what the run then does with it.
using System.Linq;
using QoL_Unknown;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests set back what they changed in finally: the seed field is cleared, the settings registry
/// reset, or the main menu reopened.
/// </summary>
public class RunSetupTests : PluginTest
{
    public RunSetupTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>
    /// Looked up on every use and never stored, so each call sees the run screen that exists at
    /// that moment.
    /// </summary>
    static PreRunScript RunScreen => Object.FindObjectOfType<PreRunScript>();

    /// <summary>
    /// Rows added by the plug-in carry the setting id after a prefix; the result is null if no such
    /// row exists.
    /// </summary>
    static Transform Row(string id) => RunScreen.customSettingContent.Find("QoLWorldSetting_" + id);

    static TMP_InputField SeedField()
        => RunScreen.mainCanvas.transform.Find("RunSettings/CharSelect/Bottom/SeedInput").GetComponent<TMP_InputField>();

    /// <summary>Opens the run screen, types the seed and starts a run; returns what the last of its layers generated.</summary>
    static string SeededRun(string seed, int layers = 1)
    {
        // The menu is opened first, so the seed field exists to type into.
        GameHost.OpenMainMenu();
        SeedField().text = seed;
        GameHost.StartRun();
        var world = WorldGeneration.world;
        // layers counts from 1. For example, layers 2 continues once, so the result comes from the
        // second layer.
        for (int layer = 1; layer < layers; layer++)
        {
            world.ContinueRun();
            // Up to 200 frames wait for the next layer to exist, then one more frame runs. There
            // is no assert here, so a layer that never finishes only shows up in the comparisons.
            for (int i = 0; i < 200 && !world.worldExists; i++)
                HostLoop.Step();
            HostLoop.Step();
        }
        // The result joins the placed entities and active modifier names; two runs count as the
        // same layer when these strings are equal.
        return string.Join(",", world.placedEntities) + "|" + string.Join(",", world.activeModifiers.Select(m => m.name));
    }

    [Fact]
    public void SameSeedSameLayerOtherSeedOtherLayer()
    {
        try
        {
            string abc = SeededRun("abc");
            Assert.Equal(abc, SeededRun("abc"));
            Assert.NotEqual(abc, SeededRun("abd"));
            // Each layer has its own seed, the same in every run.
            string second = SeededRun("abc", 2);
            Assert.NotEqual(abc, second);
            Assert.Equal(second, SeededRun("abc", 2));
            // A number is the seed itself; blank text is an unseeded run.
            Assert.Equal(SeededRun("42"), SeededRun(" 42 "));
            Assert.NotEqual(SeededRun("  "), SeededRun(""));
        }
        finally
        {
            GameHost.OpenMainMenu();
            SeedField().text = "";
        }
    }

    [Fact]
    public void SeededDeeperLayersClearTrapsAroundTheSpawnButNotHeldOnes()
    {
        GameObject above = null, below = null;
        // Two traps are placed far above and far below the spawn before each generation, then
        // frames run until the world exists.
        void Regenerate(System.Action generate)
        {
            // One trap carries the (Clone) suffix and one does not, so both name forms are
            // covered.
            above = new GameObject("landmine(Clone)");
            above.transform.position = new Vector3(0f, 5000f, 0f);
            below = new GameObject("beartrap");
            below.transform.position = new Vector3(0f, -5000f, 0f);
            generate();
            for (int i = 0; i < 200 && !WorldGeneration.world.worldExists; i++)
                HostLoop.Step();
            HostLoop.Step();
        }
        try
        {
            SeededRun("safe");
            // The first layer of a fresh run keeps what the game placed.
            Regenerate(WorldGeneration.world.RegenerateWorld);
            Assert.True(above != null);

            var body = PlayerCamera.main.body;
            // A landmine the body picks up checks that held traps are spared.
            var held = new GameObject("landmine").AddComponent<Item>();
            held.id = "landmine";
            held.transform.position = body.transform.position;
            body.PickUpItem(held, 0);
            Regenerate(WorldGeneration.world.ContinueRun);
            // Unity's == reports destroyed objects as null: on a deeper seeded layer the trap
            // above is removed, while the trap below and the held landmine stay.
            Assert.True(above == null);
            Assert.True(below != null);
            Assert.True(held != null);

            // Unseeded runs leave it to the game.
            SeededRun("");
            Regenerate(WorldGeneration.world.ContinueRun);
            Assert.True(above != null);
        }
        finally
        {
            GameHost.OpenMainMenu();
            SeedField().text = "";
        }
    }

    [Fact]
    public void WorldSettingsRowsAndThePresetCode()
    {
        GameHost.OpenMainMenu();
        try
        {
            // Own sections first, then the game's sections, a row placed in one after that section's rows.
            var order = RunScreen.customSettingContent.Cast<Transform>()
                .OrderByDescending(t => ((RectTransform)t).anchoredPosition.y).Select(t => t.name).ToArray();
            Assert.Equal(new[]
            {
                "QoLWorldSetting_qol_world_size", "QoLWorldSetting_qol_layer_chunk_width", "QoLWorldSetting_qol_layer_chunk_height",
                "Divider runwide", "timelimit", "lootmultiplier", "QoLWorldSetting_qol_quickstart_layer",
                "Divider layer", "oreamount", "Divider player", "mindwiped",
            }, order);

            var width = Row("qol_layer_chunk_width").GetComponentInChildren<TMP_InputField>();
            var quickstart = Row("qol_quickstart_layer").GetComponentInChildren<TMP_Dropdown>();
            Assert.NotNull(Row("qol_world_size"));
            width.text = "9";
            quickstart.value = 3;
            // Typing into the field updates the registry at once, with no separate apply step.
            Assert.Equal(9, WorldSettingsRegistry.Get<int>("qol_layer_chunk_width"));

            // The preset code must end in the tag holding Base64 text. Copying twice gives the
            // same code.
            RunScreen.CopyToClipboard();
            string code = GUIUtility.systemCopyBuffer;
            Assert.Matches(@"/\*qolWorld:[A-Za-z0-9+/=]+\*/$", code);
            RunScreen.CopyToClipboard();
            Assert.Equal(code, GUIUtility.systemCopyBuffer);

            // Invalid text unsets the value instead of keeping the old one.
            width.text = "abc";
            quickstart.value = 0;
            Assert.False(WorldSettingsRegistry.IsSet("qol_layer_chunk_width"));
            // Pasting restores both the registry and what the row widgets show.
            RunScreen.PasteFromClipboard();
            Assert.Equal(9, WorldSettingsRegistry.Get<int>("qol_layer_chunk_width"));
            Assert.Equal("9", width.text);
            Assert.Equal(3, quickstart.value);

            // A code without the tag leaves the values as they are; a broken tag is ignored.
            GUIUtility.systemCopyBuffer = "plain";
            RunScreen.PasteFromClipboard();
            GUIUtility.systemCopyBuffer = "plain/*qolWorld:!!*/";
            RunScreen.PasteFromClipboard();
            // Still 9 after both pastes.
            Assert.Equal(9, WorldSettingsRegistry.Get<int>("qol_layer_chunk_width"));
        }
        finally
        {
            WorldSettingsRegistry.ResetToDefaults();
            GUIUtility.systemCopyBuffer = "";
        }
    }

    [Fact]
    public void LayerSizeFieldsChangeTheChunkCount()
    {
        try
        {
            GameHost.OpenMainMenu();
            GameHost.StartRun();
            // normal is the default chunk width; the asserts below take the default height to be
            // the same number.
            uint normal = WorldGeneration.world.chunkWidth;
            GameHost.OpenMainMenu();
            Row("qol_layer_chunk_width").GetComponentInChildren<TMP_InputField>().text = "8";
            // A height of 1000 gives four times normal, so larger heights are held at that.
            Row("qol_layer_chunk_height").GetComponentInChildren<TMP_InputField>().text = "1000";
            GameHost.StartRun();
            Assert.Equal(8u, WorldGeneration.world.chunkWidth);
            Assert.Equal(normal * 4, WorldGeneration.world.chunkHeight);
            // Width in world units is chunks times CHUNKSIZE: 8 chunks give 8 * CHUNKSIZE.
            Assert.Equal(8u * WorldGeneration.CHUNKSIZE, WorldGeneration.world.width);
            GameHost.OpenMainMenu();
            // A width of 2 comes out as 4, while the height is normal in this run.
            Row("qol_layer_chunk_width").GetComponentInChildren<TMP_InputField>().text = "2";
            GameHost.StartRun();
            Assert.Equal(4u, WorldGeneration.world.chunkWidth);
            Assert.Equal(normal, WorldGeneration.world.chunkHeight);
        }
        finally
        {
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void QuickstartStartsDeeperWithAKit()
    {
        try
        {
            GameHost.OpenMainMenu();
            // Dropdown value 5 is layer 5: biomeDepth 4, some distance already travelled, and at
            // least one item besides the starter light.
            Row("qol_quickstart_layer").GetComponentInChildren<TMP_Dropdown>().value = 5;
            GameHost.StartRun();
            var world = WorldGeneration.world;
            var body = PlayerCamera.main.body;
            Assert.Equal(4, world.biomeDepth);
            Assert.True(world.totalTraveled > 0);
            Assert.Contains(body.GetComponentsInChildren<Item>(true), i => i.id != "emergencylight");

            // Layer 1 is the normal start: no kit, only the game's starter light.
            GameHost.OpenMainMenu();
            Row("qol_quickstart_layer").GetComponentInChildren<TMP_Dropdown>().value = 1;
            GameHost.StartRun();
            Assert.Equal(0, WorldGeneration.world.biomeDepth);
            Assert.All(PlayerCamera.main.body.GetComponentsInChildren<Item>(true), i => Assert.Equal("emergencylight", i.id));
        }
        finally
        {
            GameHost.OpenMainMenu();
        }
    }

    [Fact]
    public void MenuCapsTheFrameRateAndARunRestoresIt()
    {
        // Both settings are stored here and restored in finally, and the menu is reopened.
        var frameRate = Settings.Get<SettingInt>("framerate");
        var vsync = Settings.Get<SettingBool>("vsync");
        int saved = frameRate.value;
        bool savedVsync = vsync.value;
        try
        {
            vsync.value = true;
            // On the main menu with vsync on, the target is 60 and vsync is off; a run turns vsync
            // back on.
            GameHost.OpenMainMenu();
            Assert.Equal(60, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            GameHost.StartRun();
            Assert.Equal(1, QualitySettings.vSyncCount);
            vsync.value = false;
            frameRate.value = 240;
            // With vsync off and 240 set, the menu caps at 120 and a run gets 240.
            GameHost.OpenMainMenu();
            Assert.Equal(120, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            GameHost.StartRun();
            Assert.Equal(240, Application.targetFrameRate);
            frameRate.value = 0;
            // A value of 0 gives 120 in the menu and -1 in a run, Unity's platform default.
            GameHost.OpenMainMenu();
            Assert.Equal(120, Application.targetFrameRate);
            GameHost.StartRun();
            Assert.Equal(-1, Application.targetFrameRate);
        }
        finally
        {
            frameRate.value = saved;
            vsync.value = savedVsync;
            GameHost.OpenMainMenu();
        }
    }
}
