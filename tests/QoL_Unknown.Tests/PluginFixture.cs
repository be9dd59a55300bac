// One shared start for every test: the plug-in is loaded the way the start (examples/Host) loads it, through
// the BepInEx stand-in's Chainloader, and the game stand-in is opened at its main menu.
using System;
using System.IO;
using Xunit;

public sealed class PluginFixture
{
    public PluginFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "qol-tests-" + Guid.NewGuid().ToString("N"));
        HostStart.Boot(Root, HostStart.PluginDll);
        GameHost.OpenMainMenu();
    }

    public string Root { get; }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }
