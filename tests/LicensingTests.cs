using AutocadMcpAi.Licensing;

namespace AutocadMcpAi.Tests;

/// <summary>
/// Licence and update tests that change HOME, XDG_DATA_HOME and the server URLs in-process. The
/// collection runs after all parallel ones, alone, so no other test sees those changes, and it
/// has its own stand-in server (the shared one has stopped by then).
/// </summary>
[CollectionDefinition("licence-update", DisableParallelization = true)]
public sealed class LicenceUpdateCollection : ICollectionFixture<StandInFixture> { }

/// <summary>A temp storage folder and the given settings for this process, restored on dispose.</summary>
public sealed class EnvScope : IDisposable
{
    private readonly Dictionary<string, string?> _old = new();
    public string Home { get; } = Directory.CreateTempSubdirectory("acadmcp-env-").FullName;

    public EnvScope(params (string Name, string Value)[] settings)
    {
        Set("HOME", Home);
        // The folder must exist, or the system answers "" for it.
        Set("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
        foreach (var (name, value) in settings) Set(name, value);
    }

    private void Set(string name, string value)
    {
        _old[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var kv in _old) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        try { Directory.Delete(Home, true); } catch { }
    }
}

[Collection("licence-update")]
public sealed class LicensingTests(StandInFixture standIn)
{
    private static string Unreachable => $"http://127.0.0.1:{TestHost.FreePort()}/api";

    [Fact]
    public void McpModesRefuseWithoutLicence()
    {
        using var host = new TestHost();
        host.Env["AUTOCAD_MCP_LICENCE_URL"] = standIn.Url + "/api";
        string log = Path.Combine(TestHost.Build, "MCP_LICENCE_BLOCKED.log");

        var (exit, _, err) = host.Run("--mcp");
        Assert.Equal(3, exit);
        Assert.Contains("AutoCAD MCP AI: lesen tidak sah (Unknown) - pelayan MCP enggan dimulakan.", err);
        Assert.Contains("Buka aplikasi dan aktifkan lesen, kemudian cuba lagi.", err);
        Assert.Contains("stdio MCP disekat: Unknown - Belum diaktifkan.", File.ReadAllText(log));

        (exit, _, _) = host.Run("--mcp-http-local");
        Assert.Equal(0, exit);
        Assert.Contains("] MCP disekat: Unknown - Belum diaktifkan.", File.ReadAllText(log));
        Assert.False(File.Exists(Path.Combine(host.DataDir, "AutocadMcpAi", "licence.json")));
    }

    [Fact]
    public async Task RefusingServerCodesReachTheGateAndNothingIsSaved()
    {
        using var env = new EnvScope(("AUTOCAD_MCP_LICENCE_URL", standIn.Url + "/api"));
        var gate = new LicenceGate();

        Assert.False(await gate.StartTrialAsync());
        Assert.Equal(LicenceState.DeviceLimit, gate.State);
        Assert.Equal("Cubaan tidak dapat diberikan kepada peranti ini.", gate.Message);
        Assert.False(await gate.ActivateAsync("BUKAN-KUNCI"));
        Assert.Equal(LicenceState.NotFound, gate.State);
        Assert.False(gate.CanRunMcp);

        var heartbeat = await new LicenceClient().HeartbeatAsync("bukan-token");
        Assert.False(heartbeat.Ok);
        Assert.Equal("TOKEN_INVALID", heartbeat.Code);
        Assert.Null(LicenceStore.Load());
    }

    [Fact]
    public async Task OfflineTrialStartsOnceAndExpiresAfterSevenDays()
    {
        using var env = new EnvScope(("AUTOCAD_MCP_LICENCE_URL", Unreachable));
        var gate = new LicenceGate();
        await gate.InitializeAsync();
        Assert.Equal(LicenceState.Trial, gate.State);
        Assert.True(gate.CanRunMcp);
        var record = LicenceStore.Load()!;
        Assert.NotNull(record.OfflineTrialStartedUtc);
        Assert.Null(record.Token);

        // Eight days later, still offline: the trial keeps its first start and has ended.
        record.OfflineTrialStartedUtc = record.OfflineTrialStartedUtc!.Value.AddDays(-8);
        record.FirstSeenUtc = record.FirstSeenUtc.AddDays(-8);
        LicenceStore.Save(record);
        gate = new LicenceGate();
        await gate.InitializeAsync();
        Assert.Equal(LicenceState.Expired, gate.State);
        Assert.False(gate.CanRunMcp);
        Assert.True(LicenceStore.Load()!.ExpiresOnUtc < DateTime.UtcNow);
    }

    [Fact]
    public async Task ClockEarlierThanRecordedTimeNeedsOnline()
    {
        using var env = new EnvScope(("AUTOCAD_MCP_LICENCE_URL", Unreachable));
        await new LicenceGate().InitializeAsync();
        var record = LicenceStore.Load()!;
        Assert.False(LicenceStore.ClockLooksRolledBack(record));

        // As if the clock was set back two days after the trial began.
        record.FirstSeenUtc = DateTime.UtcNow.AddDays(2);
        LicenceStore.Save(record);
        var gate = new LicenceGate();
        await gate.InitializeAsync();
        Assert.True(gate.ClockSuspect);
        Assert.Equal(LicenceState.NeedsOnline, gate.State);
        Assert.False(gate.CanRunMcp);
    }
}
