using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests : PluginTest
{
    public StartTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void StartLogsEveryPatcherAndAnswersATypedLine()
    {
        string output = Start("start", "--run --mp --join Bob", "worldrates", "getlimbfield Head muscleHealth Bob");
        Assert.Matches(@"Initialized (\d+)/\1 patchers! We're all good to go\.", output);
        // With both soft-dependency stand-ins loaded only the version list, unreachable here, fails.
        Assert.DoesNotMatch("Failed to (?!fetch or parse Nexus mod versions)", output);
        Assert.Contains("Loot: 100% | Traps: 100%", output);
        Assert.Contains("Bob/Head.muscleHealth</color> = <color=yellow>100", output);
    }

    // What bind wrote to console.json is read again at the next start.
    [Fact]
    public void BindsAndCustomCommandsComeBackAtTheNextStart()
    {
        Start("restart", "", "addcustomcommand rates Show_rates worldrates", "bind add F9 worldrates");
        string output = Start("restart", "", "bind list", "listcustomcommands");
        Assert.Contains("\"F9\" bound to", output);
        Assert.Contains("rates</color> - Show rates", output);
    }

    /// <summary>Runs the start in its own process in a game folder under the fixture's root, types the lines and returns what it printed.</summary>
    private string Start(string folder, string options, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "Host.dll")}\" {options} --root \"{Path.Combine(Fixture.Root, folder)}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var host = Process.Start(start);
        foreach (string line in lines)
            host.StandardInput.WriteLine(line);
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }
}
