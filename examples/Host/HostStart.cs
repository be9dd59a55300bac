// The start's host part, shared with the tests: lays out a BepInEx folder with the built plug-in (and any
// stand-in plug-ins asked for), sets the game's data folders, and loads the plug-ins the way BepInEx does.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

public static class HostStart
{
    public static string Root { get; private set; }

    /// <summary>The Discord client stand-in the plug-in's rich presence talks to (its socket is under root/ipc).</summary>
    public static DiscordStandIn.DiscordClientStandIn Discord { get; private set; }

    /// <summary>Copies each plug-in dll into root/BepInEx/plugins and runs the Chainloader over that folder.</summary>
    public static void Boot(string root, params string[] pluginDlls)
    {
        Root = root;
        var plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        foreach (var dll in pluginDlls)
            File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)), true);
        HostLoop.SetPaths(Path.Combine(root, "AppData"), Path.Combine(root, "Game_Data"));
        var ipc = Path.Combine(root, "ipc");
        Directory.CreateDirectory(ipc);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", ipc);
        Discord?.Dispose();
        Discord = new DiscordStandIn.DiscordClientStandIn();
        Discord.Start(ipc);
        Chainloader.Initialize(root);
        Chainloader.Start();
    }

    /// <summary>The plug-in built beside this program.</summary>
    public static string PluginDll => Path.Combine(AppContext.BaseDirectory, "QoL_Unknown.dll");

    /// <summary>The stand-ins of the two soft-dependency plug-ins (multiplayer, content library), built beside this program.</summary>
    public static string[] StandInPluginDlls => new[] { Path.Combine(AppContext.BaseDirectory, "CasualtiesMP.dll"), Path.Combine(AppContext.BaseDirectory, "CUCoreLib.dll") };
}
