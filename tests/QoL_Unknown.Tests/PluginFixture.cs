// One shared start for every test: the plug-in is loaded the way the start (examples/Host) loads it, through
// the BepInEx stand-in's Chainloader, beside the two soft-dependency plug-ins' stand-ins (the multiplayer one
// stays offline until a test starts a session), and the game stand-in is opened at its main menu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public sealed class PluginFixture
{
    public PluginFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "qol-tests-" + Guid.NewGuid().ToString("N"));
        BepInEx.Logging.Logger.Listeners.Add(e => Log.Add(e.ToString()));
        // The version list is fetched from this machine, never from the internet.
        HostLoop.SetPaths(Path.Combine(Root, "AppData"), Path.Combine(Root, "Game_Data"));
        PlayerPrefs.SetString("qol.mods.versionsurl", "http://127.0.0.1:9/versions.json");
        HostStart.Boot(Root, HostStart.StandInPluginDlls.Prepend(HostStart.PluginDll).ToArray());
        GameHost.OpenMainMenu();
    }

    public string Root { get; }

    /// <summary>Every line the BepInEx log sources wrote since the start.</summary>
    public List<string> Log { get; } = new List<string>();
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

/// <summary>Base of every test: the shared start, no key held, and the console as a player types into it.</summary>
[Collection("plugin")]
public abstract class PluginTest
{
    protected PluginTest(PluginFixture fixture)
    {
        Fixture = fixture;
        HostInput.ReleaseAll();
        Time.timeScale = 1f;
    }

    protected PluginFixture Fixture { get; }

    /// <summary>Types a line into the game console, runs a few frames and returns what the console printed for it.</summary>
    protected static string Type(string line, int frames = 3)
    {
        var printed = ConsoleScript.instance.printed;
        int before = printed.Count;
        GameHost.TypeInConsole(line);
        HostLoop.Steps(frames);
        return string.Join("\n", printed.Skip(before));
    }
}
