// Multiplayer jobs (J1-J18) with the multiplayer plug-in's stand-in: a session is started through that plug-in's
// own entry points, the process plays host and client in turn, and every test ends its session in finally.
using System;
using System.Collections.Generic;
using System.Linq;
using Together;
using UnityEngine;
using Xunit;

public class MultiplayerTests : PluginTest
{
    public MultiplayerTests(PluginFixture fixture) : base(fixture) { }

    /// <summary>Hosts (Server) or joins (Client) a session the way the multiplayer menu's direct connect does.</summary>
    private static void Connect(Net.NetType type, string playerName)
    {
        UIMainMenu.USERINPUT_NAME = playerName;
        Assert.True(TransportLiteNetLib.OnWantToConnect("127.0.0.1:7777", type));
    }

    /// <summary>Joins a host from the main menu and runs frames until the host has placed this client in its world.</summary>
    private static void JoinAndEnterWorld(string playerName = "Alice")
    {
        Connect(Net.NetType.Client, playerName);
        StepUntil(() => WorldGeneration.world != null && WorldGeneration.world.worldExists && Net.HostPlayer?.body != null);
        HostLoop.Steps(10);
    }

    private static void StepUntil(Func<bool> done, int maxFrames = 3000)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
            HostLoop.Step();
        Assert.True(done());
    }

    /// <summary>Ends the session and puts back what a test of this class changes.</summary>
    private static void EndSession()
    {
        Multiplayer._JustDisconnect();
        Multiplayer.rules = new Multiplayer.Rules();
        Multiplayer.showMultiplayerMenu = false;
        UIMainMenu.SetOpen(false);
        UIMainMenu.USERINPUT_NAME = "Player";
        GameHost.OpenMainMenu();
    }

    /// <summary>Runs an action and returns every Unity log line it and the following frames wrote.</summary>
    private static string Logged(Action action, int frames = 10)
    {
        var lines = new List<string>();
        Application.LogCallback listen = (text, trace, type) => lines.Add(text);
        Application.logMessageReceived += listen;
        try
        {
            action();
            HostLoop.Steps(frames);
        }
        finally
        {
            Application.logMessageReceived -= listen;
        }
        return string.Join("\n", lines);
    }

    [Fact]
    public void J8_ClientHealIsForwardedAndTheHostHealsThatBody()
    {
        try
        {
            JoinAndEnterWorld();
            Multiplayer.rules.sv_cheats = Multiplayer.rules.AllowClientCheatCommands = true;
            string log = Logged(() => Assert.Contains("Forwarded heal request to host.", Type("heal")));
            Assert.Equal(1, Net.ClientPlayer.timesHealed);
            Assert.Contains("[Alert] Healed player on host.", log);
        }
        finally
        {
            EndSession();
        }
    }

    /// <summary>Hosts a session from the main menu, starts its run, and lets a remote player join and be placed.</summary>
    private static void HostWithRemoteClient(string clientName = "Bob")
    {
        Connect(Net.NetType.Server, "Hank");
        GameHost.StartRun();
        Net.AddRemoteClient(clientName);
        StepUntil(() => Net.ClientPlayer?.body != null);
        HostLoop.Steps(5);
    }

    [Fact]
    public void J1_OfflineAndHostRunHealThemselves()
    {
        try
        {
            GameHost.StartRun();
            Assert.Contains("Healed.", Type("heal"));
            Connect(Net.NetType.Server, "Hank");
            HostLoop.Steps(3);
            int sent = Net.Sent.Count;
            Assert.Contains("Healed.", Type("heal"));
            Assert.DoesNotContain(Net.Sent.Skip(sent), p => p.name.Contains("Heal"));
        }
        finally
        {
            EndSession();
        }
    }

    [Fact]
    public void J8_ClientCommandsAreRefusedWithoutHostCheatsAndSpawnIsCreatedOnTheHost()
    {
        try
        {
            JoinAndEnterWorld();
            string refused = Type("heal");
            Assert.Contains("Host has sv_cheats or client commands disabled.", refused);
            Assert.DoesNotContain("Healed.", refused);
            Assert.Equal(0, Net.ClientPlayer.timesHealed);

            Multiplayer.rules.sv_cheats = Multiplayer.rules.AllowClientCheatCommands = true;
            var body = PlayerCamera.main.body;
            string log = Logged(() => Assert.Contains("Forwarded spawn request to host.", Type("spawn knife player 0.5 2")));
            Assert.Contains("Created \"knife\" (x2)", log);
            var knives = body.GetComponentsInChildren<Item>(true).Where(i => i.id == "knife").ToList();
            Assert.Equal(2, knives.Count);
            Assert.All(knives, k => Assert.Equal(0.5f, k.condition));
            Assert.All(knives, k => Assert.True(ItemSync.TryGetSyncInfo(k, out _)));

            Assert.Contains("Spawn forwarding accepts at most", Type("spawn knife player 1 1 extra"));
        }
        finally
        {
            EndSession();
        }
    }

    /// <summary>The seed as the run screen's seed field sets it (the field is gone once a world runs).</summary>
    private static void SetSeed(string text)
    {
        typeof(QoL_Unknown.QoLMenuButton).Assembly.GetType("QoL_Unknown.SeedManager").GetMethod("SetSeed").Invoke(null, new object[] { text });
    }

    [Fact]
    public void J3_HostSeedReachesTheJoiningClient()
    {
        try
        {
            GameObject.Find("SeedInput").GetComponent<TMPro.TMP_InputField>().text = "abc";
            Connect(Net.NetType.Server, "Hank");
            GameHost.StartRun();
            string hostSeed = Type("seed");
            Assert.Contains("Seed: abc (", hostSeed);
            Net.AddRemoteClient("Bob");
            StepUntil(() => Net.Sent.Any(p => p.name.EndsWith("SeedSync")));
            // In process both ends share the seed: the client end starts from none, as a fresh client would.
            SetSeed("");
            HostLoop.Steps(3);
            Assert.Equal(hostSeed, Type("seed"));
        }
        finally
        {
            SetSeed("");
            EndSession();
        }
    }

    [Fact]
    public void J14_BodyFieldsAreReadByPlayerName()
    {
        try
        {
            GameHost.StartRun();
            Assert.Contains("Only the local player can be read outside multiplayer", Type("getbodyfield conscious Bob"));
            EndSession();
            HostWithRemoteClient("Bob");
            Net.ClientPlayer.body.conscious = false;
            string read = Type("getbodyfield conscious bo");
            Assert.Contains("Bob/", read);
            Assert.Contains("false", read.ToLowerInvariant());
            Assert.Contains("No player matches \"Zed\"", Type("getbodyfield conscious Zed"));
        }
        finally
        {
            EndSession();
        }
    }

    [Fact]
    public void J16_QoLButtonIgnoresClicksWhileTheMultiplayerMenuIsOpen()
    {
        try
        {
            HostLoop.Steps(5);
            var button = UnityEngine.Object.FindObjectOfType<QoL_Unknown.QoLMenuButton>();
            HostInput.MousePosition = button.transform.position;
            HostLoop.Steps(2);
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

        static void Click()
        {
            HostInput.Press(KeyCode.Mouse0);
            HostLoop.Step();
            HostInput.Release(KeyCode.Mouse0);
            HostLoop.Step();
        }
    }
}
