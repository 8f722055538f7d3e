using System.Diagnostics;

namespace AutocadMcpAi.Tests;

/// <summary>
/// Starts build/StandInServer once for the tests of the "stand-in" collection (it also holds the
/// fixed Local AI ports 11434 and 1234, so only one may run). Its base URL is <see cref="Url"/>.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    public string Url { get; }
    private readonly Process _process;

    public StandInFixture()
    {
        int port = TestHost.FreePort();
        Url = $"http://127.0.0.1:{port}";
        var psi = new ProcessStartInfo(Path.Combine(TestHost.Build, "StandInServer"), "--urls=" + Url)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = TestHost.Build,
        };
        _process = Process.Start(psi)!;
        var output = new System.Text.StringBuilder();
        _process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!TestHost.WaitForHttpAsync(Url + "/health").GetAwaiter().GetResult())
            throw new InvalidOperationException("StandInServer did not start on " + Url + ": " + output);
    }

    public void Dispose()
    {
        try { _process.Kill(true); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture> { }
