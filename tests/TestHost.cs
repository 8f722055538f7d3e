/*
 * Launches the built programs in the build folder as child processes with an isolated environment.
 * Each TestHost makes a temp home folder and points HOME, the XDG data and config folders and
 * AUTOCAD_STANDIN_DIR inside it. Start applies Env to every process it launches and records it, so
 * Dispose can kill any still running and then delete the home folder. The static helpers find the
 * repository root by walking up to the solution file, pick a free loopback port and poll a URL
 * until it answers. Changes to Env take effect only for processes started afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AutocadMcpAi.Tests;

/// <summary>
/// Starts the built programs in build/ as a user would, each with its own HOME and
/// XDG_DATA_HOME, so settings and licence state never touch the real user's folders.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Set once per test process at type initialization; if FindRoot throws, the failure shows up
    /// as a type initializer exception on first use of TestHost.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Build = Path.Combine(Root, "build");
    public static readonly string Program = Path.Combine(Build, "Autocad_MCP_Ai");

    /// <summary>
    /// Each instance gets its own new temp folder, so tests running side by side never share
    /// settings.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("acadmcp-test-").FullName;
    public Dictionary<string, string?> Env { get; } = new();
    private readonly List<Process> _started = new();

    public TestHost()
    {
        Env["HOME"] = Home;
        Env["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        Env["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        Env["AUTOCAD_STANDIN_DIR"] = Path.Combine(Home, "acad");
        Env["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
    }

    public string DataDir => Path.Combine(Home, ".local", "share");

    public Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = Build,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Entries in Env override the variables the child would otherwise inherit from the test
        // process.
        foreach (var kv in Env) psi.Environment[kv.Key] = kv.Value;
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    /// <summary>Runs build/Autocad_MCP_Ai with the arguments to its end.</summary>
    public (int Exit, string Out, string Err) Run(params string[] args) => RunFile(Program, null, args);

    public (int Exit, string Out, string Err) RunFile(string file, string? input, params string[] args)
    {
        using var p = Start(file, args);
        // Both output streams are read asynchronously before input is written and the wait begins,
        // so a child that fills one pipe cannot block while the test waits for it to exit.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (input is not null) p.StandardInput.Write(input);
        // Stdin is always closed, even with no input, so a child reading to the end of its input
        // sees end-of-file.
        p.StandardInput.Close();
        // After 120 seconds the whole process tree is killed and the exception names the
        // arguments.
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        return (p.ExitCode, stdout.Result, stderr.Result);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped right away, so the
        // port is only reported, not held.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static async Task<bool> WaitForHttpAsync(string url, int seconds = 30)
    {
        // Each attempt is capped at 3 seconds, and the loop stops at the overall deadline.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Refused connections, timeouts and non-success responses all lead to another try
            // after 200 ms, so a server that is still starting is simply polled again.
            try { if ((await http.GetAsync(url)).IsSuccessStatusCode) return true; } catch { }
            await Task.Delay(200);
        }
        return false;
    }

    public void Dispose()
    {
        foreach (var p in _started)
            try { if (!p.HasExited) p.Kill(true); p.Dispose(); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The search starts at the test assembly's output folder and climbs parent by parent;
        // reaching the file system root without the solution file throws.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Autocad_MCP_Ai.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Autocad_MCP_Ai.slnx not found above the test folder.");
    }
}
