/*
 * Hosts a loopback web app that serves a static page and a JSON API through which the page reads
 * status, runs registered tools, edits per-tool toggles and an auto-start flag kept in a JSON
 * settings file, manages AI connection and licence calls, and starts or stops a child copy of this
 * program that runs the MCP HTTP server. The constructor builds and maps the app, and RunAsync may
 * start the child from the saved autoStart flag, runs the app until it stops, then stops the child
 * in a finally block. A middleware registered first rejects any /api request whose token does not
 * match. The child process handle is shared between handlers and read or swapped only under
 * _mcpLock, while its output lines and exit are forwarded to the log sink.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutocadMcpAi.CAD;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace AutocadMcpAi.Ui;

/// <summary>Body of the AI connection calls (save, test, prompt).</summary>
public sealed record AiRequest(string? provider, string? model, string? apiKey, string? prompt);

/// <summary>
/// The modern UI host: serves the page from <c>root</c> and a JSON API under <c>/api</c> on
/// loopback. Every API call must carry the token (header X-UI-Token or ?token=), else 401.
/// </summary>
public sealed class UiHostServer
{
    /// <summary>
    /// Health endpoint of the child MCP server on its fixed local port; McpStateAsync probes it on
    /// every state request.
    /// </summary>
    private const string McpHealthUrl = "http://127.0.0.1:8765/health";
    /// <summary>
    /// One shared client with a short timeout, so a state request waits under a second when nothing
    /// is listening and then reports the server offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMilliseconds(900) };

    /// <summary>The providers AiApiClient.Describe knows, in the order the page lists them.</summary>
    private static readonly string[] Providers =
    [
        "Gemini Web", "ChatGPT Web", "Claude Web", "Microsoft Copilot", "Perplexity Web",
        "OpenRouter", "Local AI", "Custom AI / MCP Client",
    ];

    private readonly BridgeService _bridge;
    private readonly UiLogSink _logs;
    private readonly string _root;
    private readonly string _token;
    private readonly int _port;
    private readonly WebApplication _app;
    /// <summary>
    /// Guards _mcp, which concurrent request handlers and RunAsync's shutdown can reach from
    /// different threads.
    /// </summary>
    private readonly object _mcpLock = new();
    /// <summary>
    /// The managed child process; null when none was started or after StopManagedMcpServer took it.
    /// </summary>
    private Process? _mcp;

    public UiHostServer(BridgeService bridge, UiLogSink logs, string root, string token, int port)
    {
        _bridge = bridge;
        _logs = logs;
        _root = root;
        _token = token;
        _port = port;

        // Content root is the program directory rather than the current directory, and empty Args
        // keep the command line out of the host configuration.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Framework logging is removed; the server reports through _logs instead.
        builder.Logging.ClearProviders();
        // BaseUrl reads _port, so this must come after the field assignments above.
        builder.WebHost.UseUrls(BaseUrl);
        _app = builder.Build();
        Map(_app);
    }

    public string BaseUrl => $"http://127.0.0.1:{_port}";
    /// <summary>
    /// The token is escaped and added as the token query value.
    /// </summary>
    public string LaunchUrl => BaseUrl + "/?token=" + Uri.EscapeDataString(_token);

    /// <summary>
    /// Kept beside the AI connection data; holds autoStart and a toggles object mapping tool names
    /// to booleans.
    /// </summary>
    private static string SettingsPath => Path.Combine(AiConnectionStore.StorageDirectory, "ui-mcp-settings.json");

    public async Task RunAsync()
    {
        try
        {
            // A missing autoStart key reads as null and leaves the child unstarted; if starting
            // throws, the app never runs and the exception leaves RunAsync after the finally
            // block.
            if ((bool?)ReadSettings()["autoStart"] == true)
                StartManagedMcpServer();
            await _app.RunAsync();
        }
        finally
        {
            // Runs after the app stops or fails, so a child started here or through the API does
            // not outlive the host.
            StopManagedMcpServer();
        }
    }

    public Task StopAsync() => _app.StopAsync();

    private void Map(WebApplication app)
    {
        // Registered first, so it runs before static files and every endpoint; only paths under
        // /api are checked.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api"))
            {
                // The header is used when present, otherwise the token query value.
                string? given = ctx.Request.Headers["X-UI-Token"].FirstOrDefault() ?? ctx.Request.Query["token"].FirstOrDefault();
                if (given != _token)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    // Returns without calling next, so the endpoint never runs.
                    await ctx.Response.WriteAsJsonAsync(new { error = "Token tidak sah." });
                    return;
                }
            }
            await next();
        });
        // Without the root folder only the API is served; UseDefaultFiles rewrites a folder
        // request to its default page, so it must come before UseStaticFiles.
        if (Directory.Exists(_root))
        {
            var files = new PhysicalFileProvider(_root);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = files });
        }

        // Every field is computed per request; the mcp part waits on the health probe, up to the
        // client timeout.
        app.MapGet("/api/status", async () => new
        {
            version = typeof(UiHostServer).Assembly.GetName().Version?.ToString(),
            autocad = AutoCadMcpTools.AutoCadStatus(_bridge),
            licence = LicenceInfo(),
            mcp = await McpStateAsync(),
        });

        app.MapGet("/api/tools", () =>
        {
            // Settings are re-read from disk on each call, so a saved toggle shows without a
            // restart.
            var toggles = ReadSettings()["toggles"] as JsonObject;
            return new
            {
                tools = McpToolRegistry.All.Select(t => new
                {
                    name = t.Name, group = t.Group, side = t.Side, description = t.Description,
                    parameters = t.Parameters, bindingError = t.BindingError, enabled = IsEnabled(toggles, t.Name),
                }),
                diagnose = McpToolRegistry.Diagnose(),
            };
        });

        // A missing JSON body arrives as null args and is replaced by an empty object below.
        app.MapPost("/api/tools/{name}", (string name, JsonObject? args) =>
        {
            var tool = McpToolRegistry.Find(name);
            if (tool is null) return Error(404, $"Alat '{name}' tidak wujud.");
            // Tools not named in toggles count as enabled; only an explicit false blocks the call
            // with 403.
            if (!IsEnabled(ReadSettings()["toggles"] as JsonObject, tool.Name))
                return Error(403, $"Alat '{tool.Name}' dimatikan dalam tetapan MCP.");
            try
            {
                var result = McpToolRegistry.Invoke(tool, args ?? new JsonObject(), _bridge);
                _logs.Add("INFO", "tool", tool.Name + " selesai");
                return Results.Json(new { ok = true, result });
            }
            catch (Exception ex)
            {
                // An exception wrapped in TargetInvocationException is unwrapped so the caller and
                // log get the inner message.
                string msg = (ex is TargetInvocationException { InnerException: { } inner } ? inner : ex).Message;
                _logs.Add("ERROR", "tool", tool.Name + ": " + msg);
                return Error(400, msg);
            }
        });

        app.MapGet("/api/logs", () => _logs.Recent());

        app.MapGet("/api/mcp/settings", () => ReadSettings());
        // Merges rather than replaces: autoStart changes only when given, each toggle pair sets
        // one key, and other keys stay as read.
        app.MapPost("/api/mcp/settings", (McpSettingsRequest req) =>
        {
            var settings = ReadSettings();
            if (req.autoStart is bool auto) settings["autoStart"] = auto;
            // A toggles value that is not a JSON object is replaced by a new empty one.
            var toggles = settings["toggles"] as JsonObject ?? new JsonObject();
            foreach (var t in req.toggles ?? [])
                toggles[t.key] = t.value;
            settings["toggles"] = toggles;
            // The storage directory may not exist yet on the first save.
            Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
            File.WriteAllText(SettingsPath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _logs.Add("INFO", "mcp", "Tetapan MCP disimpan");
            return settings;
        });

        app.MapGet("/api/mcp", McpStateAsync);
        app.MapPost("/api/mcp/start", async () =>
        {
            // Start errors, such as the program path not being found, return 500 instead of a
            // state.
            try { StartManagedMcpServer(); }
            catch (Exception ex) { return Error(500, ex.Message); }
            // The fixed delay gives a newly started child time to begin listening before its
            // health is probed; an already running child is left as it is.
            await Task.Delay(1500);
            return Results.Json(await McpStateAsync());
        });
        app.MapPost("/api/mcp/stop", async () =>
        {
            StopManagedMcpServer();
            return await McpStateAsync();
        });

        app.MapGet("/api/jobs", () =>
        {
            try { return Results.Json(AtomicJobReader.ListRecent(_bridge.Jobs)); }
            catch (Exception ex) { return Error(500, ex.Message); }
        });

        app.MapPost("/api/open", (OpenRequest req) =>
        {
            // Checked first so a missing path gives 404 rather than a shell error.
            if (!File.Exists(req.path) && !Directory.Exists(req.path))
                return Error(404, "Laluan tidak wujud: " + req.path);
            try
            {
                // The shell opens the path with its associated program; Start can return null when
                // no new process is created, and any handle is disposed since nothing tracks it.
                Process.Start(new ProcessStartInfo(req.path) { UseShellExecute = true })?.Dispose();
                return Results.Json(new { ok = true, path = req.path });
            }
            catch (Exception ex) { return Error(500, ex.Message); }
        });

        app.MapPost("/api/import", (ImportRequest req) =>
        {
            // The extension picks the kind, case-insensitively: a path ending in B.LSP gives
            // ".lsp" and so lisp, .json gives plan, anything else is refused before the file is
            // touched, including a null path.
            string ext = Path.GetExtension(req.path ?? "").ToLowerInvariant();
            string? kind = ext is ".lsp" or ".lisp" ? "lisp" : ext == ".json" ? "plan" : null;
            if (kind is null) return Error(400, "Hanya fail LISP (.lsp) atau pelan JSON (.json) boleh diimport.");
            if (!File.Exists(req.path)) return Error(404, "Fail tidak wujud: " + req.path);
            _logs.Add("INFO", "import", req.path);
            // The whole file text is returned to the page; nothing is run here.
            return Results.Json(new { path = req.path, kind, text = File.ReadAllText(req.path) });
        });

        // One gate instance serves both licence POST endpoints; LicenceCallAsync initializes it
        // again on each call.
        var gate = new LicenceGate();
        app.MapGet("/api/licence", () => LicenceInfo());
        // The key is trimmed, and a missing key becomes an empty string.
        app.MapPost("/api/licence/activate", async (LicenceKeyRequest req) =>
            await LicenceCallAsync(gate, "aktifkan", () => gate.ActivateAsync((req.key ?? "").Trim())));
        app.MapPost("/api/licence/check", async () =>
            await LicenceCallAsync(gate, "semak", () => gate.RefreshAsync()));

        app.MapGet("/api/ai", () =>
        {
            // Only whether a key exists is returned, never the key; each provider's description
            // uses the saved model only for the selected provider.
            var sel = AiConnectionStore.ReadSelection();
            return new
            {
                provider = sel.Provider,
                model = sel.Model,
                hasKey = sel.ApiKey.Length > 0,
                providers = Providers.Select(p => new { name = p, describe = AiApiClient.Describe(p, p == sel.Provider ? sel.Model : "") }),
                sessions = AiConnectionStore.ReadWebSessions(),
                brief = PlanCompilerBrief.Text,
            };
        });
        app.MapPost("/api/ai", (AiRequest req) =>
        {
            // An empty or missing apiKey is passed as null.
            AiConnectionStore.WriteSelection(req.provider ?? "", req.model ?? "", string.IsNullOrEmpty(req.apiKey) ? null : req.apiKey);
            _logs.Add("INFO", "ai", $"Sambungan AI disimpan: {req.provider} / {req.model}");
            return new { ok = true, describe = AiApiClient.Describe(req.provider ?? "", req.model ?? "") };
        });
        app.MapPost("/api/ai/test", async (AiRequest req) =>
        {
            var (provider, model, key) = AiArgs(req);
            try
            {
                var res = await AiApiClient.TestAsync(provider, model, key);
                // A failed test still answers 200 with the result and is logged as WARNING; only
                // an exception maps to 502.
                _logs.Add(res.Success ? "INFO" : "WARNING", "ai", $"Ujian {provider}: {res.Summary}");
                return Results.Json(res);
            }
            catch (Exception ex) { return Error(502, ex.Message); }
        });
        app.MapPost("/api/ai/prompt", async (AiRequest req) =>
        {
            var (provider, model, key) = AiArgs(req);
            try { return Results.Json(new { text = await AiApiClient.CompleteAsync(provider, model, key, req.prompt ?? "") }); }
            catch (Exception ex) { return Error(502, ex.Message); }
        });
    }

    /// <summary>
    /// Missing fields become empty strings, and an empty apiKey falls back to the key stored for
    /// that provider, so test and prompt calls need not resend it.
    /// </summary>
    private static (string Provider, string Model, string Key) AiArgs(AiRequest req)
    {
        string provider = req.provider ?? "";
        string key = string.IsNullOrEmpty(req.apiKey) ? AiConnectionStore.ReadApiKey(provider) : req.apiKey;
        return (provider, req.model ?? "", key);
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    /// <summary>
    /// Turns a throwing text builder into an error string, so one failing field does not fail the
    /// whole licence description.
    /// </summary>
    private static string Try(Func<string> f)
    {
        try { return f(); }
        catch (Exception ex) { return "Ralat: " + ex.Message; }
    }

    /// <summary>
    /// A missing toggles object or key gives null and so the default true; with toggles {"draw":
    /// false}, draw is disabled and every other tool stays on.
    /// </summary>
    private static bool IsEnabled(JsonObject? toggles, string name) => (bool?)toggles?[name] ?? true;

    /// <summary>
    /// A missing file, a read or parse error, or JSON that is not an object all yield an empty
    /// object, so callers fall back to defaults.
    /// </summary>
    private static JsonObject ReadSettings()
    {
        try { return File.Exists(SettingsPath) ? JsonNode.Parse(File.ReadAllText(SettingsPath)) as JsonObject ?? new() : new(); }
        catch (Exception) { return new JsonObject(); }
    }

    /// <summary>The licence state as read from the stored record (no server call).</summary>
    private static object LicenceInfo()
    {
        // A fresh gate per call, initialized from the stored record only.
        var gate = new LicenceGate();
        try { gate.Initialize(); }
        catch (Exception ex) { return new { state = "Ralat", canRun = false, message = ex.Message, text = "" }; }
        return Describe(gate);
    }

    private static object Describe(LicenceGate gate) => new
    {
        state = gate.State.ToString(),
        canRun = gate.CanRunMcp,
        message = gate.Message,
        plan = gate.Plan,
        daysLeft = gate.DaysLeft,
        text = Try(() => LicenceText.Describe(gate)),
    };

    /// <summary>
    /// Initializes the gate before each action, logs the action name, whether it succeeded and the
    /// gate message, and turns any exception into 500.
    /// </summary>
    private async Task<IResult> LicenceCallAsync(LicenceGate gate, string what, Func<Task<bool>> call)
    {
        try
        {
            gate.Initialize();
            bool ok = await call();
            _logs.Add(ok ? "INFO" : "WARNING", "lesen", $"{what}: {(ok ? "berjaya" : "ditolak")} - {gate.Message}");
            return Results.Json(new { ok, licence = Describe(gate) });
        }
        catch (Exception ex) { return Error(500, ex.Message); }
    }

    private async Task<object> McpStateAsync()
    {
        bool running = false; int? pid = null, exitCode = null;
        try
        {
            // Any exception while reading the process leaves the defaults, reported as not
            // running.
            lock (_mcpLock)
            {
                if (_mcp is { } p)
                {
                    pid = p.Id;
                    running = !p.HasExited;
                    if (!running) exitCode = p.ExitCode;
                }
            }
        }
        catch { }

        string health;
        bool healthy = false;
        try
        {
            // The probe does not depend on _mcp, so a server started outside this host also shows
            // as healthy.
            using var res = await Http.GetAsync(McpHealthUrl);
            health = await res.Content.ReadAsStringAsync();
            healthy = res.IsSuccessStatusCode;
        }
        catch (Exception ex) { health = "Luar talian: " + ex.Message; }

        return new { running, pid, exitCode, healthy, health, url = "http://127.0.0.1:8765/mcp", autoStart = (bool?)ReadSettings()["autoStart"] ?? false };
    }

    /// <summary>Starts this program as the child <c>--mcp-http-local</c>; its output goes to the log.</summary>
    private void StartManagedMcpServer()
    {
        lock (_mcpLock)
        {
            // A live child is kept, so repeated starts do nothing; an exited one is disposed and
            // replaced.
            if (_mcp is { HasExited: false }) return;
            _mcp?.Dispose();
            string exe = Environment.ProcessPath ?? "";
            // A null ProcessPath leads to this not-found error.
            if (!File.Exists(exe)) throw new InvalidOperationException("Program tidak ditemui: " + exe);
            // The child is this same executable with a mode switch; both output streams are
            // redirected so they can be read line by line.
            var psi = new ProcessStartInfo(exe, "--mcp-http-local")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The start time lets the exit handler ignore a blocked-licence file left by an
            // earlier run.
            var started = DateTime.Now;
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Both streams are logged at INFO; blank lines are dropped.
            DataReceivedEventHandler log = (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _logs.Add("INFO", "mcp", e.Data); };
            p.OutputDataReceived += log;
            p.ErrorDataReceived += log;
            // Raised only because EnableRaisingEvents is set, and may run on another thread; any
            // error in it is swallowed.
            p.Exited += (_, _) =>
            {
                try
                {
                    _logs.Add("WARNING", "mcp", $"Pelayan MCP keluar (kod {p.ExitCode})");
                    // A child refused by the licence gate exits quietly and writes why to this file.
                    string blocked = Path.Combine(Path.GetDirectoryName(exe)!, "MCP_LICENCE_BLOCKED.log");
                    // Only the last non-blank line of the file is logged.
                    if (File.Exists(blocked) && File.GetLastWriteTime(blocked) >= started)
                        _logs.Add("WARNING", "mcp", File.ReadLines(blocked).LastOrDefault(l => l.Trim().Length > 0) ?? "");
                }
                catch { }
            };
            // Asynchronous reading can begin only after Start; without these calls the data events
            // never fire.
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _mcp = p;
            _logs.Add("INFO", "mcp", $"Pelayan MCP dimulakan: PID {p.Id}");
        }
    }

    public void StopManagedMcpServer()
    {
        Process? p;
        // The handle is taken and cleared under the lock, then killed outside it, so state
        // requests are not blocked during the wait.
        lock (_mcpLock) { p = _mcp; _mcp = null; }
        if (p is null) return;
        try
        {
            if (!p.HasExited)
            {
                // Kills the child and its descendants, then waits up to 2.5 seconds; an already
                // exited child is only disposed.
                p.Kill(entireProcessTree: true);
                p.WaitForExit(2500);
                _logs.Add("INFO", "mcp", "Pelayan MCP dihentikan");
            }
            p.Dispose();
        }
        catch (Exception ex) { _logs.Add("WARNING", "mcp", "Gagal menghentikan pelayan MCP: " + ex.Message); }
    }
}
