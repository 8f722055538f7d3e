using Xunit.Abstractions;

namespace AutocadMcpAi.Tests;

/// <summary>The legacy window (build/Autocad_MCP_Ai.exe) started as a user would, under Mono and Xvfb.</summary>
[Collection("stand-in")]
public sealed class LegacyWindowTests(StandInFixture standIn, ITestOutputHelper output)
{
    private static bool OnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, name)));

    [Fact]
    public async Task WindowOpensAndStaysAlive()
    {
        if (!OnPath("mono") || !OnPath("xvfb-run"))
        {
            // xunit 2 has no run-time skip; CI installs both, so this only happens elsewhere.
            output.WriteLine("SKIPPED: mono or xvfb-run is not installed.");
            return;
        }
        using var host = new TestHost();
        host.Env["MONO_IOMAP"] = "all";
        host.Env["AUTOCAD_PROGID"] = "AutoCadStandIn.AcadApplication, AutoCadStandIn";
        // The refusing licence stand-in: no trial, so the window does not start the local MCP
        // server on its fixed port.
        host.Env["AUTOCAD_MCP_LICENCE_URL"] = standIn.Url + "/api";
        var window = host.Start("xvfb-run", "-a", "mono", Path.Combine(TestHost.Build, "Autocad_MCP_Ai.exe"));

        // Once shown, the window asks the licence server for a trial, which makes the install id.
        string installId = Path.Combine(host.DataDir, "AutocadMcpAi", "install-id.txt");
        for (int i = 0; i < 120 && !File.Exists(installId) && !window.HasExited; i++) await Task.Delay(250);

        Assert.True(File.Exists(installId), "the window was not shown");
        await Task.Delay(3000);
        Assert.False(window.HasExited, "the window closed: " + (window.HasExited ? await window.StandardError.ReadToEndAsync() : ""));
    }
}
