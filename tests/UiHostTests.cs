/*
 * Runs one UiHostServer inside the test process through UiHostFixture and drives its HTTP API with
 * a client that adds the X-UI-Token header. The fixture points XDG_DATA_HOME at a temp folder
 * before it creates BridgeService and the host, and restores the old value on disposal. Because
 * that changes the process environment, the tests sit in the "process-env" collection. All tests
 * in the class share one host and one data folder, so settings written by one test, such as a
 * switched-off tool, stay in effect for the others.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AutocadMcpAi.AutoCAD;
using AutocadMcpAi.Ui;

namespace AutocadMcpAi.Tests;

/// <summary>
/// One UI host in this process, serving build/ui, with the storage folder (settings, licence)
/// in a temp XDG_DATA_HOME. It sits behind the licence gate, so it is constructed directly.
/// </summary>
public sealed class UiHostFixture : IAsyncLifetime
{
    /// <summary>
    /// Captured when the fixture is constructed, before InitializeAsync replaces it, so
    /// DisposeAsync can put the variable back.
    /// </summary>
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public string Data { get; } = Directory.CreateTempSubdirectory("acadmcp-ui-").FullName;
    public BridgeService Bridge { get; private set; } = null!;
    public UiHostServer Host { get; private set; } = null!;
    public UiLogSink Logs { get; } = new();
    public const string Token = "ujian-token-1234";
    private Task? _run;

    public async Task InitializeAsync()
    {
        // Set before BridgeService and UiHostServer are built, so the storage they use resolves
        // inside the temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Bridge = new BridgeService(new AutoCadComAdapter());
        Host = new UiHostServer(Bridge, Logs, Path.Combine(TestHost.Build, "ui"), Token, TestHost.FreePort());
        // The run task is kept and awaited after StopAsync in DisposeAsync, so the host has fully
        // stopped before the bridge is disposed and the folder deleted.
        _run = Host.RunAsync();
        // Waits up to 15 seconds for the launch page to answer before any test runs.
        Assert.True(await TestHost.WaitForHttpAsync(Host.LaunchUrl, 15));
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        await _run!;
        Bridge.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        try { Directory.Delete(Data, true); } catch { }
    }
}

[Collection("process-env")]
public sealed class UiHostTests(UiHostFixture ui) : IClassFixture<UiHostFixture>
{
    private readonly HttpClient _http = new(new HttpClientHandler()) { BaseAddress = new Uri(ui.Host.BaseUrl) };

    /// <summary>
    /// The token defaults to the fixture's; passing null sends no header, and any other string
    /// sends a wrong one.
    /// </summary>
    private HttpRequestMessage Req(HttpMethod method, string path, object? body = null, string? token = UiHostFixture.Token)
    {
        var req = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) req.Headers.Add("X-UI-Token", token);
        return req;
    }

    private async Task<(HttpStatusCode Code, JsonNode? Body)> Call(HttpMethod method, string path, object? body = null)
    {
        using var res = await _http.SendAsync(Req(method, path, body));
        // Every response body is parsed as JSON, error responses included, so an endpoint
        // returning non-JSON makes the call throw.
        return (res.StatusCode, JsonNode.Parse(await res.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task PageIsServedButEveryApiCallNeedsTheToken()
    {
        // The page itself is served to a plain request with no token.
        Assert.Contains("id=\"root\"", await _http.GetStringAsync(ui.Host.LaunchUrl));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(Req(HttpMethod.Get, "/api/status", token: null))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.SendAsync(Req(HttpMethod.Get, "/api/tools", token: "salah"))).StatusCode);
        // The logs endpoint also accepts the token as a query string instead of the header.
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/api/logs?token=" + UiHostFixture.Token)).StatusCode);
    }

    [Fact]
    public async Task StatusReportsVersionAutoCadLicenceAndMcpServer()
    {
        var (code, s) = await Call(HttpMethod.Get, "/api/status");
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Equal("0.9.7.0", (string?)s!["version"]);
        Assert.False(string.IsNullOrWhiteSpace((string?)s["autocad"]));
        // With a fresh data folder the licence cannot run and the MCP server is not started.
        Assert.False((bool)s["licence"]!["canRun"]!);
        Assert.False((bool)s["mcp"]!["running"]!);
    }

    [Fact]
    public async Task ToolsAreListedAndInvokedAndErrorsLogged()
    {
        var (_, list) = await Call(HttpMethod.Get, "/api/tools");
        Assert.Equal(24, list!["tools"]!.AsArray().Count);

        var (code, ok) = await Call(HttpMethod.Post, "/api/tools/autocad_command_library", new { query = "circle", limit = 3 });
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.Contains("CIRCLE", (string?)ok!["result"], StringComparison.OrdinalIgnoreCase);

        // A text value where limit expects a number gives 400, and the error names the field.
        var (bad, err) = await Call(HttpMethod.Post, "/api/tools/autocad_command_library", new { limit = "tiga" });
        Assert.Equal(HttpStatusCode.BadRequest, bad);
        Assert.Contains("limit", (string?)err!["error"]);

        // An unknown tool name gives 404 rather than 400.
        Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Post, "/api/tools/tiada_alat", new { })).Code);

        var (_, logs) = await Call(HttpMethod.Get, "/api/logs");
        // The failed call above must appear in the log with source "tool" and a message naming
        // limit.
        Assert.Contains(logs!.AsArray(), e => (string?)e!["source"] == "tool" && ((string?)e["message"])!.Contains("limit"));
    }

    [Fact]
    public async Task SwitchedOffToolIsShownOffAndRefused()
    {
        // Switches are sent as a list of key and value pairs, one per tool.
        var (code, _) = await Call(HttpMethod.Post, "/api/mcp/settings", new { toggles = new[] { new { key = "cad_capabilities", value = false } } });
        Assert.Equal(HttpStatusCode.OK, code);
        var (_, list) = await Call(HttpMethod.Get, "/api/tools");
        Assert.False((bool)list!["tools"]!.AsArray().First(t => (string?)t!["name"] == "cad_capabilities")!["enabled"]!);

        var (refused, err) = await Call(HttpMethod.Post, "/api/tools/cad_capabilities", new { });
        Assert.Equal(HttpStatusCode.Forbidden, refused);
        Assert.Contains("dimatikan", (string?)err!["error"]);
        // The switch is persisted to a settings file under the fixture's data folder.
        Assert.True(File.Exists(Path.Combine(ui.Data, "AutocadMcpAi", "ui-mcp-settings.json")));
    }

    [Fact]
    public async Task ImportReturnsLispOrPlanTextAndRefusesOtherFiles()
    {
        string dir = Directory.CreateTempSubdirectory("acadmcp-imp-").FullName;
        try
        {
            string lsp = Path.Combine(dir, "bulatan.lsp");
            File.WriteAllText(lsp, "(command \"CIRCLE\" \"0,0\" 500)");
            var (code, r) = await Call(HttpMethod.Post, "/api/import", new { path = lsp });
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.Equal("lisp", (string?)r!["kind"]);
            Assert.Equal("(command \"CIRCLE\" \"0,0\" 500)", (string?)r["text"]);

            string txt = Path.Combine(dir, "nota.txt");
            File.WriteAllText(txt, "x");
            // A file with another extension gives 400, while a missing .json file gives 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Post, "/api/import", new { path = txt })).Code);
            Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Post, "/api/import", new { path = Path.Combine(dir, "tiada.json") })).Code);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void DefaultModeWithoutLicenceDoesNotStartTheHost()
    {
        using var host = new TestHost();
        // Nothing listens on this freshly chosen port, so the licence check cannot succeed.
        host.Env["AUTOCAD_MCP_LICENCE_URL"] = $"http://127.0.0.1:{TestHost.FreePort()}/api";
        int port = TestHost.FreePort();
        var (_, _, err) = host.Run("--no-window", "--ui-port", port.ToString());
        Assert.Contains("Lesen tidak sah", err);
        // The run must report the licence failure on stderr and print no sign of the UI host
        // starting.
        Assert.DoesNotContain("UI host", err);
    }
}
