using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests : PluginTest
{
    public StartTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void StartLogsEveryPatcherAndAnswersATypedLine()
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "Host.dll")}\" --run --mp --join Bob --root \"{Path.Combine(Fixture.Root, "start")}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var host = Process.Start(start);
        host.StandardInput.WriteLine("worldrates");
        host.StandardInput.WriteLine("getlimbfield Head muscleHealth Bob");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Matches(@"Initialized (\d+)/\1 patchers! We're all good to go\.", output);
        // With both soft-dependency stand-ins loaded only the version list, unreachable here, fails.
        Assert.DoesNotMatch("Failed to (?!fetch or parse Nexus mod versions)", output);
        Assert.Contains("Loot: 100% | Traps: 100%", output);
        Assert.Contains("Bob/Head.muscleHealth</color> = <color=yellow>100", output);
    }
}
