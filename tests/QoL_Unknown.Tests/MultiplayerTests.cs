// Multiplayer jobs with the multiplayer plug-in's stand-in: a session is started through that plug-in's
// own entry points, the process plays host and client in turn, and every test ends its session in finally.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Together;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Every test puts back in its finally block what it changed, mostly through EndSession, so the
/// next test starts from the main menu with no connection and default rules. Tests that write saves
/// also clear the save folder both before and after they run.
/// </summary>
public class MultiplayerTests : PluginTest
{
    public MultiplayerTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>Hosts (Server) or joins (Client) a session the way the multiplayer menu's direct connect does.</summary>
    private static void Connect(Net.NetType type, string playerName)
    {
        // The typed name is set before connecting, as the menu field would be; EndSession sets it
        // back to "Player".
        UIMainMenu.USERINPUT_NAME = playerName;
        // Host and client are given the same address and port, so only the type decides whether
        // this call hosts or joins. The assert stops the test at once if the connection attempt is
        // refused.
        Assert.True(TransportLiteNetLib.OnWantToConnect("127.0.0.1:7777", type));
        // A player's next click comes a moment later; while the network was down the plug-in looks again only every half second.
        HostLoop.Steps(40);
    }

    /// <summary>Joins a host from the main menu and runs frames until the host has placed this client in its world.</summary>
    private static void JoinAndEnterWorld(string playerName = "Alice")
    {
        Connect(Net.NetType.Client, playerName);
        // All three must hold together: a world object, that world marked as existing, and the
        // host's body in it. A world object whose worldExists is still false does not count.
        StepUntil(() => WorldGeneration.world != null && WorldGeneration.world.worldExists && Net.HostPlayer?.body != null);
        // A few more frames run after the condition holds, so the test's first step does not fall
        // on the very frame the body appeared.
        HostLoop.Steps(10);
    }

    /// <summary>
    /// Steps one frame at a time until done holds or maxFrames frames have run, then asserts done
    /// once more. A condition that never comes true fails the test after 3000 frames instead of
    /// hanging. A condition that is already true runs no frame at all.
    /// </summary>
    private static void StepUntil(Func<bool> done, int maxFrames = 3000)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
            HostLoop.Step();
        Assert.True(done());
    }

    /// <summary>Ends the session and puts back what a test of this class changes.</summary>
    private static void EndSession()
    {
        // Order matters: the session is closed first, then each static a test touches goes back to
        // its default (rules, menu flags, typed name, loaded-run flag). Last, the main menu is
        // reopened so the next test starts there.
        Multiplayer._JustDisconnect();
        Multiplayer.rules = new Multiplayer.Rules();
        Multiplayer.showMultiplayerMenu = false;
        UIMainMenu.SetOpen(false);
        UIMainMenu.USERINPUT_NAME = "Player";
        SaveSystem.loadedRun = false;
        GameHost.OpenMainMenu();
    }

    /// <summary>Runs an action and returns every Unity log line it and the following frames wrote.</summary>
    private static string Logged(Action action, int frames = 10)
    {
        var lines = new List<string>();
        // Only the message text is kept; the stack trace and log type are dropped, so asserts
        // match on text alone.
        Application.LogCallback listen = (text, trace, type) => lines.Add(text);
        Application.logMessageReceived += listen;
        // The listener is removed in finally even when the action throws, so a failed assert
        // leaves no handler still adding to a list in later tests.
        try
        {
            action();
            // Frames after the action are listened to as well, so lines written later are caught,
            // such as the host's answer to a forwarded command.
            HostLoop.Steps(frames);
        }
        finally
        {
            Application.logMessageReceived -= listen;
        }
        // An action that logs nothing returns an empty string.
        return string.Join("\n", lines);
    }

    [Fact]
    public void ClientHealIsForwardedAndTheHostHealsThatBody()
    {
        try
        {
            JoinAndEnterWorld();
            // The chained assignment turns on both rule flags; with either one off, the host
            // refuses a client's command, as the refusal test shows.
            Multiplayer.rules.sv_cheats = Multiplayer.rules.AllowClientCheatCommands = true;
            var healed = new List<Body>();
            // The handler is kept in a variable so the inner finally removes exactly what was
            // added, before EndSession runs.
            Action<Body> onHeal = healed.Add;
            CUCoreLib.Helpers.CUCoreUtils.OnHeal += onHeal;
            try
            {
                // The local console reply only shows that the request went out. The log gathered
                // over the following frames shows the host acted on it.
                string log = Logged(() => Assert.Contains("Forwarded heal request to host.", Type("heal")));
                // Exactly one heal is counted for the client player, so the request was carried
                // out once.
                Assert.Equal(1, Net.ClientPlayer.timesHealed);
                Assert.Contains("[Alert] Healed player on host.", log);
                // The content library hears of the heal, for that player's body.
                Assert.Equal(new[] { PlayerCamera.main.body }, healed);
            }
            finally
            {
                CUCoreLib.Helpers.CUCoreUtils.OnHeal -= onHeal;
            }
        }
        finally
        {
            EndSession();
        }
    }

    /// <summary>Hosts a session from the main menu, starts its run, and lets a remote player join and be placed.</summary>
    private static void HostWithRemoteClient(string clientName = "Bob")
    {
        // The session is opened before StartRun, in the menu's order. AddRemoteClient then adds a
        // joining player by name, and the loop waits until the host has given that player a body.
        Connect(Net.NetType.Server, "Hank");
        GameHost.StartRun();
        Net.AddRemoteClient(clientName);
        // The null-conditional keeps the wait going while no client record exists yet.
        StepUntil(() => Net.ClientPlayer?.body != null);
        HostLoop.Steps(5);
    }

    [Fact]
    public void OfflineAndHostRunHealThemselves()
    {
        try
        {
            // Offline first: with no session, heal is carried out locally.
            GameHost.StartRun();
            Assert.Contains("Healed.", Type("heal"));
            Connect(Net.NetType.Server, "Hank");
            HostLoop.Steps(3);
            // The number of sent messages is stored before the second heal. Only messages sent
            // after it are checked, so anything sent while connecting is skipped.
            int sent = Net.Sent.Count;
            Assert.Contains("Healed.", Type("heal"));
            // A host heals itself without sending any message whose name contains Heal.
            Assert.DoesNotContain(Net.Sent.Skip(sent), p => p.name.Contains("Heal"));
        }
        finally
        {
            EndSession();
        }
    }

    [Fact]
    public void ClientCommandsAreRefusedWithoutHostCheatsAndSpawnIsCreatedOnTheHost()
    {
        try
        {
            JoinAndEnterWorld();
            // With the rule flags at their defaults, the client's heal is refused and no heal
            // happens on either end.
            string refused = Type("heal");
            Assert.Contains("Host has sv_cheats or client commands disabled.", refused);
            Assert.DoesNotContain("Healed.", refused);
            Assert.Equal(0, Net.ClientPlayer.timesHealed);

            Multiplayer.rules.sv_cheats = Multiplayer.rules.AllowClientCheatCommands = true;
            var body = PlayerCamera.main.body;
            // The arguments are item id, target, condition 0.5 and count 2; the asserts below
            // check each of them against the knives that were created.
            string log = Logged(() => Assert.Contains("Forwarded spawn request to host.", Type("spawn knife player 0.5 2")));
            Assert.Contains("Created \"knife\" (x2)", log);
            // Passing true includes inactive children, so carried items count even while hidden.
            var knives = body.GetComponentsInChildren<Item>(true).Where(i => i.id == "knife").ToList();
            Assert.Equal(2, knives.Count);
            Assert.All(knives, k => Assert.Equal(0.5f, k.condition));
            // Each created knife must also have sync info in ItemSync.
            Assert.All(knives, k => Assert.True(ItemSync.TryGetSyncInfo(k, out _)));

            // One argument beyond the count is refused with a message naming the limit.
            Assert.Contains("Spawn forwarding accepts at most", Type("spawn knife player 1 1 extra"));
            // The host checks what it is asked for before it creates anything.
            int items = UnityEngine.Object.FindObjectsOfType<Item>().Length;
            // The position is given as a single x,y argument; an x of 2000000 is rejected, and the
            // item totals before and after show that nothing was created.
            Assert.Contains("[Alert] Spawn position is outside the supported world range.", Logged(() => Type("spawn knife 2000000,0")));
            Assert.Equal(items, UnityEngine.Object.FindObjectsOfType<Item>().Length);
        }
        finally
        {
            EndSession();
        }
    }

    /// <summary>The seed as the run screen's seed field sets it (the field is gone once a world runs).</summary>
    private static void SetSeed(string text)
    {
        // SeedManager is found by name in the plug-in's assembly, and its static SetSeed is called
        // with a null instance. If the type or method is not found, a null reference is thrown and
        // the test fails.
        typeof(QoL_Unknown.QoLMenuButton).Assembly.GetType("QoL_Unknown.SeedManager").GetMethod("SetSeed").Invoke(null, new object[] { text });
    }

    [Fact]
    public void HostSeedReachesTheJoiningClient()
    {
        try
        {
            // The seed is typed into the run screen's field before hosting, so the host's run
            // starts from it.
            GameObject.Find("SeedInput").GetComponent<TMPro.TMP_InputField>().text = "abc";
            Connect(Net.NetType.Server, "Hank");
            GameHost.StartRun();
            string hostSeed = Type("seed");
            // Only the start of the reply is checked here; the whole line is compared with the
            // client's reply further down.
            Assert.Contains("Seed: abc (", hostSeed);
            int sent = Net.Sent.Count;
            Net.AddRemoteClient("Bob");
            // Waits until a SeedSync message has gone out after the client was added; earlier
            // messages are skipped by the stored count.
            StepUntil(() => Net.Sent.Skip(sent).Any(p => p.name.EndsWith("SeedSync")));
            // In process both ends share the seed: the client end starts from none, as a fresh client would.
            SetSeed("");
            HostLoop.Steps(3);
            // After the sync, the client end must print the very same seed line as the host.
            Assert.Equal(hostSeed, Type("seed"));
        }
        finally
        {
            // The seed is cleared on every exit, so later runs are unseeded.
            SetSeed("");
            EndSession();
        }
    }

    [Fact]
    public void BodyFieldsAreReadByPlayerName()
    {
        try
        {
            GameHost.StartRun();
            // Outside multiplayer, any name other than the local player's is refused.
            Assert.Contains("Only the local player can be read outside multiplayer", Type("getbodyfield conscious Bob"));
            // The offline run is ended first, because HostWithRemoteClient opens its session from
            // the main menu.
            EndSession();
            HostWithRemoteClient("Bob");
            Net.ClientPlayer.body.conscious = false;
            // The lowercase partial name bo still finds Bob: matching ignores case and needs only
            // part of the name.
            string read = Type("getbodyfield conscious bo");
            Assert.Contains("Bob/", read);
            // The reply is lowercased before the check, so both False and false pass.
            Assert.Contains("false", read.ToLowerInvariant());
            // The reply names the field as player/limb.field inside colour tags; a fresh body's
            // head reads 100.
            Assert.Contains("Bob/Head.muscleHealth</color> = <color=yellow>100", Type("getlimbfield Head muscleHealth Bob"));
            // A name that matches no player gets its own message naming that name.
            Assert.Contains("No player matches \"Zed\"", Type("getbodyfield conscious Zed"));
        }
        finally
        {
            EndSession();
        }
    }

    [Fact]
    public void QoLButtonIgnoresClicksWhileTheMultiplayerMenuIsOpen()
    {
        try
        {
            // A few frames let the menu finish building, so the button can be found.
            HostLoop.Steps(5);
            var button = UnityEngine.Object.FindObjectOfType<QoL_Unknown.QoLMenuButton>();
            // The button's position becomes the mouse position, and two frames pass before any
            // click.
            HostInput.MousePosition = button.transform.position;
            HostLoop.Steps(2);
            // While the multiplayer menu is open, a click on the button opens no options list.
            UIMainMenu.SetOpen(true);
            Click();
            Assert.False(GameObject.Find("QoLOptionsList") != null);
            UIMainMenu.SetOpen(false);
            Click();
            Assert.True(GameObject.Find("QoLOptionsList") != null);
            Click();
        }
        finally
        {
            EndSession();
        }

        // Press and release each get a frame of their own, so a down frame comes first and then an
        // up frame.
        static void Click()
        {
            HostInput.Press(KeyCode.Mouse0);
            HostLoop.Step();
            HostInput.Release(KeyCode.Mouse0);
            HostLoop.Step();
        }
    }

    /// <summary>
    /// Slots, metadata, bundles and snapshots all sit directly in Unity's persistent data path.
    /// </summary>
    private static string SaveFolder => Application.persistentDataPath;

    /// <summary>Removes every slot, metadata, bundle and snapshot the saves of a test wrote.</summary>
    private static void ClearSaves()
    {
        // If the folder was never made, there is nothing to clear.
        if (!Directory.Exists(SaveFolder)) return;
        // Only files with .sv in the name, or the slot list file, are removed: slot_1.sv,
        // slot_1.sv.meta and slot_1.sv.mpclient.json all go, and every other file stays.
        foreach (string file in Directory.GetFiles(SaveFolder).Where(f => f.Contains(".sv") || f.EndsWith("qol_slots.json")))
            File.Delete(file);
        // Host bundles are folders such as slot_1.sv.mpbundle, deleted together with their
        // contents.
        foreach (string dir in Directory.GetDirectories(SaveFolder, "*.mpbundle*"))
            Directory.Delete(dir, true);
    }

    /// <summary>Opens the pause menu and returns slot row n of the save panel beside it.</summary>
    private static Transform PauseSlot(int n)
    {
        // Escape is pressed and released over two frames to open the pause menu, then three more
        // frames let the save panel build its rows.
        HostInput.Press(KeyCode.Escape);
        HostLoop.Step();
        HostInput.Release(KeyCode.Escape);
        HostLoop.Steps(3);
        // The panel is looked up beside the pause menu, under the same parent. If row n does not
        // exist, the result is null and the caller fails when it clicks.
        return PauseHandler.main.transform.parent.Find("SaveManagerPanel/SlotScroll/Viewport/Content/Slot_" + n);
    }

    private static string ClickSlot(Transform row, string button, int frames = 3)
    {
        // The button's onClick is invoked directly rather than through a mouse click. Button names
        // are lowercase, such as Btn_save and Btn_load, and the log of the click and its following
        // frames is returned.
        return Logged(() => row.Find("Content/Buttons/Btn_" + button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke(), frames);
    }

    private static void Unpause()
    {
        // Opening the pause menu leaves the game paused with time stopped. Both are set back by
        // hand, because the menu is never closed through its own input.
        PauseHandler.paused = false;
        Time.timeScale = 1f;
    }

    private static Item GiveItem(Body body, string id)
    {
        // The item is created at the body's position and then picked up, so it ends up under the
        // body, where Carries finds it.
        var item = Utils.Create(id, body.transform.position, 0f).GetComponent<Item>();
        body.AutoPickUpItem(item);
        return item;
    }

    /// <summary>
    /// Inactive children are included, so held but hidden items are found.
    /// </summary>
    private static bool Carries(Body body, string id) => body.GetComponentsInChildren<Item>(true).Any(i => i.id == id);

    [Fact]
    public void QoLSlotLoadsAreRefusedInMultiplayer()
    {
        ClearSaves();
        try
        {
            GameHost.StartRun();
            var row = PauseSlot(1);
            // Save is clicked twice everywhere in this class; the file or the saved message is
            // only looked for after the second click.
            ClickSlot(row, "save");
            ClickSlot(row, "save");
            Assert.True(File.Exists(Path.Combine(SaveFolder, "slot_1.sv")));
            var body = PlayerCamera.main.body;
            // The body is moved after saving, so a load that did run would move it back; the
            // position check below shows that it did not.
            body.transform.position = new Vector3(-30f, 5f, 0f);
            // The multiplayer plug-in is initialised: even offline a QoL slot load is refused.
            Assert.Contains("[Alert] Disable multiplayer before loading QoL saves.", ClickSlot(row, "load", 20));
            Assert.Equal(new Vector3(-30f, 5f, 0f), body.transform.position);
            Unpause();

            // The same refusal is then checked while joined as a client, and the session must
            // still be running afterwards.
            Connect(Net.NetType.Client, "Alice");
            StepUntil(() => Net.HostPlayer?.body != null);
            row = PauseSlot(1);
            Assert.Contains("[Alert] Disable multiplayer before loading QoL saves.", ClickSlot(row, "load", 20));
            Assert.True(Net.IsRunning);
        }
        finally
        {
            Unpause();
            EndSession();
            ClearSaves();
        }
    }

    [Fact]
    public void HostStartsFromAnImportedSingleplayerSlot()
    {
        ClearSaves();
        try
        {
            GameHost.StartRun();
            // A distinctive position is saved, so the hosted run can be recognised as loaded from
            // this slot.
            PlayerCamera.main.body.transform.position = new Vector3(12f, -40f, 0f);
            var row = PauseSlot(1);
            ClickSlot(row, "save");
            ClickSlot(row, "save");
            // The singleplayer run is ended, so the slot is loaded from the main menu after
            // hosting.
            EndSession();

            Connect(Net.NetType.Server, "Hank");
            HostLoop.Steps(40);
            // The run screen's load button opens the main-menu save panel. Its rows are searched
            // by name, inactive ones included.
            PreRunScript.instance.loadButton.onClick.Invoke();
            HostLoop.Steps(2);
            row = GameObject.Find("MainMenuSavePanel").GetComponentsInChildren<Transform>(true).First(t => t.name == "Slot_1");
            ClickSlot(row, "load");
            StepUntil(() => WorldGeneration.world != null && WorldGeneration.world.worldExists);
            HostLoop.Steps(5);
            Assert.True(Net.IsRunning);
            // The host's body stands where the singleplayer save left it, so the slot was loaded
            // into the hosted session.
            Assert.Equal(new Vector3(12f, -40f, 0f), PlayerCamera.main.body.transform.position);
        }
        finally
        {
            Unpause();
            EndSession();
            ClearSaves();
        }
    }

    [Fact]
    public void HostSavesABundleWithTheWorldgenState()
    {
        ClearSaves();
        try
        {
            HostWithRemoteClient();
            // This is the seed the session's first world was generated with, read before saving so
            // it can be compared with the bundle.
            int seed = WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams.seed;
            var row = PauseSlot(1);
            ClickSlot(row, "save");
            Assert.Contains("[Alert] Saved MP host bundle to Slot 1", ClickSlot(row, "save"));
            // A host save writes a folder named after the slot with .mpbundle added, holding
            // save.sv and worldgen.txt.
            string bundle = Path.Combine(SaveFolder, "slot_1.sv.mpbundle");
            Assert.True(File.Exists(Path.Combine(bundle, "save.sv")));
            // worldgen.txt is Base64 text of LiteNetLib data; the first value, read as an int,
            // must equal that seed.
            var state = new LiteNetLib.Utils.NetDataReader(Convert.FromBase64String(File.ReadAllText(Path.Combine(bundle, "worldgen.txt"))));
            Assert.Equal(seed, state.GetInt());
            // The slot's metadata marks the slot as a host bundle.
            Assert.Contains("MultiplayerHostBundle", File.ReadAllText(Path.Combine(SaveFolder, "slot_1.sv.meta")));
        }
        finally
        {
            Unpause();
            EndSession();
            ClearSaves();
        }
    }

    [Fact]
    public void HostLoadsABundleWithAClientThatKeepsItsItemsAndJoinsTheHost()
    {
        ClearSaves();
        // The typed address is kept here and put back in finally, since the test blanks it.
        string address = UIMainMenu.USERINPUT_IPPORT;
        try
        {
            HostWithRemoteClient("Bob");
            // The client end played in passing has no menu of its own here: with no address to go back to
            // it does not arm its reconnect loop (which, in one process, would end the host's own session).
            UIMainMenu.USERINPUT_IPPORT = "";
            int seed = WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams.seed;
            var row = PauseSlot(1);
            ClickSlot(row, "save");
            ClickSlot(row, "save");
            Unpause();
            // The knife is given after the save, so it can only be there after loading if the
            // client kept its own items through the load.
            GiveItem(Net.ClientPlayer.body, "knife");

            row = PauseSlot(1);
            ClickSlot(row, "load");
            // A host load first sends clients PrepareReconnectForHostLoad. The host then goes back
            // through the main menu and generates the saved world again.
            Assert.Contains(Net.Sent, p => p.name.EndsWith("PrepareReconnectForHostLoad"));
            StepUntil(() => SceneManager.GetActiveScene().name == GameHost.MainMenuScene);
            StepUntil(() => WorldGeneration.world != null && WorldGeneration.world.worldExists && Net.ClientPlayer?.body != null);
            // Many frames run before the checks, so the rejoined client is fully placed.
            HostLoop.Steps(200);
            // The regenerated world uses the same seed as the saved one.
            Assert.Equal(seed, WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams.seed);
            Assert.True(Carries(Net.ClientPlayer.body, "knife"));
            // The positions are compared as Vector2, so only x and y must match: the rejoined
            // client stands where the host's body is.
            Assert.Equal((Vector2)PlayerCamera.main.body.transform.position, (Vector2)Net.ClientPlayer.body.transform.position);
        }
        finally
        {
            UIMainMenu.USERINPUT_IPPORT = address;
            Unpause();
            EndSession();
            ClearSaves();
        }
    }

    [Fact]
    public void ClientRestoresItsItemsFromASnapshot()
    {
        ClearSaves();
        try
        {
            JoinAndEnterWorld();
            var body = PlayerCamera.main.body;
            var knife = GiveItem(body, "knife");
            // A label long enough that the snapshot travels to the host in more than one message.
            string label = new string('x', 40000);
            knife.label = label;
            var row = PauseSlot(1);
            ClickSlot(row, "save");
            Assert.Contains("[Alert] Saved MP client snapshot to Slot 1", ClickSlot(row, "save"));
            Unpause();
            // The knife is destroyed after the save, so only a restore can bring it back.
            UnityEngine.Object.Destroy(knife.gameObject);
            HostLoop.Steps(2);
            Assert.False(Carries(body, "knife"));

            row = PauseSlot(1);
            string log = ClickSlot(row, "load", 20);
            // The first load asks the host, and the host refuses because cheats are off; no knife
            // comes back.
            Assert.Contains("[Alert] Requested item restore from the host.", log);
            Assert.Contains("[Alert] Host has sv_cheats or client commands disabled.", log);
            Assert.False(Carries(body, "knife"));

            Multiplayer.rules.sv_cheats = Multiplayer.rules.AllowClientCheatCommands = true;
            int sent = Net.Sent.Count;
            ClickSlot(row, "load", 20);
            // More than one request message after the stored count shows the snapshot went to the
            // host in parts.
            Assert.True(Net.Sent.Skip(sent).Count(p => p.name.EndsWith("InventoryRestoreRequest")) > 1);
            // Single also proves that exactly one knife came back, carrying the full
            // 40000-character label.
            Assert.Equal(label, body.GetComponentsInChildren<Item>(true).Single(i => i.id == "knife").label);
        }
        finally
        {
            Unpause();
            EndSession();
            ClearSaves();
        }
    }

    [Fact]
    public void HostGivesAJoiningPlayerTheQuickstartKit()
    {
        try
        {
            // The quickstart layer is set to 3 before hosting and set back to 0 in finally.
            QoL_Unknown.WorldSettingsRegistry.Set("qol_quickstart_layer", 3);
            // Only fixture log lines written after this point are searched.
            int logged = Fixture.Log.Count;
            HostWithRemoteClient("Bob");
            // Layer 3 gives biomeDepth 2, since depth counts from 0 at layer 1.
            Assert.Equal(2, WorldGeneration.world.biomeDepth);
            var kits = Fixture.Log.Skip(logged).Where(l => l.Contains("[Quickstart] Layer 3 kit for Bob")).ToList();
            // Exactly one kit goes to the joining player.
            Assert.Single(kits);
            // STR experience above zero shows that the kit also raised skills.
            Assert.True(Net.ClientPlayer.body.skills.expSTR > 0f);
        }
        finally
        {
            QoL_Unknown.WorldSettingsRegistry.Set("qol_quickstart_layer", 0);
            EndSession();
        }
    }

    [Fact]
    public void ClientSeesTheHostsCannonCharging()
    {
        try
        {
            GameHost.StartRun();
            var cannon = MakeCannonAwayFromThePlayer(out _);
            HostLoop.Steps(5);
            // Indicators are found by a name that carries the cannon's instance id. Offline, a
            // charging cannon shows none.
            Assert.Null(GameObject.Find("SoundCannonIndicator_" + cannon.GetInstanceID()));
            EndSession();

            JoinAndEnterWorld();
            // As client, the cannon is made beside the local player and the host's body is moved
            // onto it; the client then shows an indicator for it.
            cannon = MakeCannonAwayFromThePlayer(out var at);
            Net.HostPlayer.body.transform.position = at;
            HostLoop.Steps(5);
            Assert.NotNull(GameObject.Find("SoundCannonIndicator_" + cannon.GetInstanceID()));
        }
        finally
        {
            EndSession();
        }

        static SoundCannon MakeCannonAwayFromThePlayer(out Vector3 at)
        {
            // The spot is 60 units to the right of the local player's body.
            at = PlayerCamera.main.body.transform.position + new Vector3(60f, 0f, 0f);
            var cannon = new GameObject("SoundCannon").AddComponent<SoundCannon>();
            cannon.transform.position = at;
            return cannon;
        }
    }

    /// <summary>A middle click (the quick-stash key and the multiplayer point key) with the mouse over a world position.</summary>
    private static void MiddleClickAt(Vector3 world)
    {
        // The mouse moves in a frame of its own, so the click is read over the new spot. Three
        // frames after the release let any resulting message go out.
        HostInput.MousePosition = Camera.main.WorldToScreenPoint(world);
        HostLoop.Step();
        HostInput.Press(KeyCode.Mouse2);
        HostLoop.Step();
        HostInput.Release(KeyCode.Mouse2);
        HostLoop.Steps(3);
    }

    [Fact]
    public void QuickStashSendsNoPointPing()
    {
        try
        {
            Connect(Net.NetType.Server, "Hank");
            GameHost.StartRun();
            var body = PlayerCamera.main.body;
            var ground = body.transform.position + new Vector3(1f, 0f, 0f);
            int sent = Net.Sent.Count;
            // A middle click 5 units above empty ground sends a PointFinger message.
            MiddleClickAt(ground + new Vector3(0f, 5f, 0f));
            Assert.Contains(Net.Sent.Skip(sent), p => p.name == "Together.PointFinger");

            // With a knife under the pointer, the middle click becomes a stash: the knife is
            // picked up, no PointFinger is sent, and no point target is set.
            DropKnife(ground);
            // The point target is cleared first, so the null check below shows the stash set none.
            Net.HostPlayer.pointingAt = null;
            sent = Net.Sent.Count;
            MiddleClickAt(ground);
            Assert.True(Carries(body, "knife"));
            Assert.DoesNotContain(Net.Sent.Skip(sent), p => p.name == "Together.PointFinger");
            Assert.Null(Net.HostPlayer.pointingAt);
        }
        finally
        {
            // ReleaseAll runs in finally, so a failed assert does not leave a key held down for
            // later tests.
            HostInput.ReleaseAll();
            EndSession();
        }
    }

    private static GameObject DropKnife(Vector3 at)
    {
        var knife = Utils.Create("knife", at, 0f);
        // The created knife is put on the Item layer and given a 2D collider, which the stash
        // tests need in order to click it.
        knife.layer = LayerMask.NameToLayer("Item");
        knife.AddComponent<BoxCollider2D>();
        return knife;
    }

    [Fact]
    public void InventoryMovesGoThroughTheItemSync()
    {
        try
        {
            // A client may not move an item the host has not registered: the stash is refused.
            JoinAndEnterWorld();
            var ground = PlayerCamera.main.body.transform.position + new Vector3(1f, 0f, 0f);
            DropKnife(ground);
            MiddleClickAt(ground);
            Assert.False(Carries(PlayerCamera.main.body, "knife"));
            // The session ends between the two halves, so the second half hosts from the main
            // menu.
            EndSession();

            // The host registers it, and the move is announced with a round-trip ignore time.
            Connect(Net.NetType.Server, "Hank");
            GameHost.StartRun();
            ground = PlayerCamera.main.body.transform.position + new Vector3(1f, 0f, 0f);
            var knife = DropKnife(ground);
            MiddleClickAt(ground);
            Assert.True(Carries(PlayerCamera.main.body, "knife"));
            // The move is recorded in ItemContainerChanged exactly once for this knife, with an
            // ignore time still in the future just after the move.
            var info = ItemSync.ItemContainerChanged.Single(i => i.gameObject == knife);
            Assert.True(info.ignoreUntil > Time.realtimeSinceStartup);
        }
        finally
        {
            HostInput.ReleaseAll();
            EndSession();
        }
    }

    [Fact]
    public void ClientAutocraftAsksTheHostForEachCraftInOrder()
    {
        try
        {
            JoinAndEnterWorld();
            var camera = PlayerCamera.main;
            // No rope is given, so asking for the spear must first craft a rope.
            foreach (var id in new[] { "fiber", "fiber", "stick", "knife" })
                GiveItem(camera.body, id);
            int rope = Recipes.recipes.FindIndex(r => r.result.id == "rope");
            int spear = Recipes.recipes.FindIndex(r => r.result.id == "spear");
            int crafted = CraftCommit.Crafted.Count;
            camera.SelectRecipe(spear);
            camera.craftButton.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            StepUntil(() => Carries(camera.body, "spear"), 600);
            // Crafted holds player name and recipe index; after the stored count it must be
            // exactly rope then spear, in that order.
            Assert.Equal(new[] { "Alice: " + rope, "Alice: " + spear }, CraftCommit.Crafted.Skip(crafted));
        }
        finally
        {
            EndSession();
        }
    }

    [Fact]
    public void AnItemDrawnAboveAPlayerKeepsTheHover()
    {
        try
        {
            HostWithRemoteClient("Bob");
            var bob = Net.ClientPlayer.body;
            var knife = CraftingAreaObjects.SpawnItem("knife", bob.transform.position);
            // The knife is drawn at order 5 over the player's spot, so pointing there first picks
            // the knife.
            knife.GetComponent<SpriteRenderer>().sortingOrder = 5;
            var hover = PlayerCamera.main.hoverSquare;
            HostInput.MousePosition = Camera.main.WorldToScreenPoint(bob.transform.position);
            HostLoop.Steps(2);
            Assert.True(hover.enabled);
            // The hover square sits on the knife, and the tooltip names it.
            Assert.Equal(knife.transform.position, hover.transform.position);
            Assert.Equal("knife", GlobalDark.main.tooltipText.name);

            // Once the player is drawn at 10, above the knife, the hover square turns off.
            bob.GetComponent<SpriteRenderer>().sortingOrder = 10;
            HostLoop.Steps(2);
            Assert.False(hover.enabled);
        }
        finally
        {
            EndSession();
        }
    }

    [Fact]
    public void AClientsSlotSaveIsALocalSnapshot()
    {
        ClearSaves();
        try
        {
            JoinAndEnterWorld();
            // This is the session's save path; it must be neither written to nor changed by a
            // client save.
            string session = SavesystemPatch.savedatapathreplacement;
            var row = PauseSlot(1);
            ClickSlot(row, "save");
            Assert.Contains("[Alert] Saved MP client snapshot to Slot 1", ClickSlot(row, "save"));
            Assert.True(File.Exists(Path.Combine(SaveFolder, "slot_1.sv")));
            Assert.True(File.Exists(Path.Combine(SaveFolder, "slot_1.sv.mpclient.json")));
            // No save.sv appears in the session folder: the snapshot is kept locally.
            Assert.False(File.Exists(Path.Combine(session, "save.sv")));
            Assert.Equal(session, SavesystemPatch.savedatapathreplacement);
        }
        finally
        {
            Unpause();
            EndSession();
            ClearSaves();
        }
    }

    [Fact]
    public void ALoadedSlotGivesNoSecondStarterLight()
    {
        ClearSaves();
        try
        {
            Connect(Net.NetType.Server, "Hank");
            GameHost.StartRun();
            // Counts the emergencylight items the local body carries, inactive ones included.
            int Lights() => PlayerCamera.main.body.GetComponentsInChildren<Item>(true).Count(i => i.id == "emergencylight");
            Assert.Equal(1, Lights());
            var row = PauseSlot(1);
            ClickSlot(row, "save");
            ClickSlot(row, "save");
            ClickSlot(row, "load");
            StepUntil(() => SceneManager.GetActiveScene().name == GameHost.MainMenuScene);
            StepUntil(() => WorldGeneration.world != null && WorldGeneration.world.worldExists);
            HostLoop.Steps(5);
            // Still one after loading the slot: the saved light is not joined by a second starter
            // light.
            Assert.Equal(1, Lights());
        }
        finally
        {
            Unpause();
            EndSession();
            ClearSaves();
        }
    }
}
