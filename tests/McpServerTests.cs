/*
 * Starts the built program as an HTTP MCP server on a free local port inside a per-test TestHost
 * and waits for /health. The nested Mcp client then sends initialize and the initialized
 * notification, followed by tools/list and tools/call. The session ID from the Mcp-Session-Id
 * header is carried on every later request. Tests cover the 24-tool full mode and the 9-tool web
 * mode, and drawing jobs polled until COMPLETED or FAILED. They also cover the YQArch staged
 * phases and the session record file in the data folder. A final case runs a job in-process
 * through McpToolRegistry against an adapter that throws on every call.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutocadMcpAi.Ui;

namespace AutocadMcpAi.Tests;

/// <summary>
/// The MCP HTTP servers as a client sees them: build/Autocad_MCP_Ai --mcp-http-full / --mcp-http
/// with the AutoCAD stand-in, spoken to in plain JSON-RPC over streamable HTTP.
/// </summary>
public sealed class McpServerTests : IDisposable
{
    /// <summary>
    /// One host per test. Its Env, Home and DataDir keep each server process apart from the others.
    /// </summary>
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<(Mcp Client, Process Server)> StartAsync(string mode)
    {
        // Environment for the server process: the AutoCAD ProgID, the YQArch sys folder under
        // stubs, and TMPDIR inside the host's home so temp files land in the per-test folder.
        _host.Env["AUTOCAD_PROGID"] = "AutoCadStandIn.AcadApplication, AutoCadStandIn";
        _host.Env["YQARCH_SYS_PATH"] = Path.Combine(TestHost.Root, "stubs", "YQArch", "sys");
        _host.Env["TMPDIR"] = _host.Home;
        // The URL is passed with --url so the server binds to the port FreePort picked.
        string url = $"http://127.0.0.1:{TestHost.FreePort()}";
        var server = _host.Start(TestHost.Program, mode, "--url=" + url);
        // Empty handlers plus the two Begin…ReadLine calls keep draining the server's output and
        // error streams while it runs.
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        // No MCP call is made until /health answers.
        Assert.True(await TestHost.WaitForHttpAsync(url + "/health"), "server did not answer /health");
        var client = new Mcp(url);
        // InitializeAsync stores the session ID from the reply header, and every later call needs
        // it.
        await client.InitializeAsync();
        return (client, server);
    }

    /// <summary>
    /// The server's record of open web sessions, kept under the host's data folder.
    /// </summary>
    private string SessionsFile => Path.Combine(_host.DataDir, "AutocadMcpAi", "web-sessions.json");

    [Fact]
    public async Task FullServerListsTwentyFourToolsAndDrivesAutoCad()
    {
        var (mcp, _) = await StartAsync("--mcp-http-full");
        var names = await mcp.ToolNamesAsync();
        Assert.Equal(24, names.Count);
        Assert.Contains("autocad_eval", names);
        // After initialize, the session ID must already be written to web-sessions.json.
        Assert.Contains(mcp.Session!, File.ReadAllText(SessionsFile));

        Assert.DoesNotContain("DISCONNECTED", await mcp.CallAsync("autocad_status"));
        await mcp.CallAsync("send_autocad_command", new { command = "CIRCLE 0,0 500" });
        Assert.Equal("3", await mcp.CallAsync("autocad_eval", new { lisp = "(+ 1 2)" }));
        // An unknown LISP function yields no result. With timeout_seconds 1 the tool returns error
        // text starting with RALAT, not a JSON-RPC error, since CallAsync asserts that error is
        // null.
        Assert.StartsWith("RALAT (autocad_eval): Tiada hasil", await mcp.CallAsync("autocad_eval", new { lisp = "(tiadafungsi 1)", timeout_seconds = 1 }));
        var report = JsonNode.Parse(await mcp.CallAsync("cad_verify_drawing", new { professional = true }))!;
        // The circle drawn by send_autocad_command must be the only CIRCLE counted, and the
        // professional check must report PERLU_SEMAKAN.
        Assert.Equal(1, (int)report["entitiesByType"]!["CIRCLE"]!);
        Assert.Equal("PERLU_SEMAKAN", (string?)report["status"]);

        var layers = JsonNode.Parse(await mcp.CallAsync("cad_apply_professional_layers"))!;
        // After the layers are applied, every flag under professionalLayers must be true.
        Assert.All(layers["verification"]!["professionalLayers"]!.AsObject(), kv => Assert.True((bool)kv.Value!));

        // Alias c must resolve to CIRCLE, whose prompt text includes "Specify center point".
        Assert.Contains("Specify center point", await mcp.CallAsync("autocad_command_protocol", new { command = "c" }));
        var library = JsonNode.Parse(await mcp.CallAsync("autocad_command_library", new { query = "bulatan", limit = 3 }))!;
        Assert.Equal("CIRCLE", (string?)library["commands"]![0]!["name"]);

        await mcp.DeleteAsync();
        // DELETE on the session must remove its record from the file.
        Assert.DoesNotContain(mcp.Session!, File.ReadAllText(SessionsFile));
    }

    [Fact]
    public async Task CadToolsPlanCompileAndRunJobs()
    {
        var (mcp, _) = await StartAsync("--mcp-http-full");
        var plan = JsonNode.Parse(await mcp.CallAsync("cad_plan", new { intent = "Bina rumah 3 bilik 12m x 9m" }))!;
        // The 12m in the intent must come back as width_mm 12000.
        Assert.Equal(12000, (double)plan["dimensionsGiven"]!["width_mm"]!);
        Assert.Equal("YQArch", (string?)plan["engine"]);
        Assert.Contains("bedroom_depth_mm", plan["dimensionsNeeded"]!.AsArray().Select(n => (string?)n));

        // Two operations, a circle and a zoom. With dry_run the plan is compiled into chunks
        // without running it.
        string circle = """{"plan":[{"op":"circle","center":[0,0],"radius":500},{"op":"zoom"}]}""";
        var dry = JsonNode.Parse(await mcp.CallAsync("cad_compile_plan", new { plan = circle, dry_run = true }))!;
        Assert.True((bool)dry["ok"]!);
        Assert.NotEmpty(dry["chunks"]!.AsArray());

        var sources = JsonNode.Parse(await mcp.CallAsync("cad_source_status"))!;
        Assert.Equal("YQArch", (string?)sources["active"]);
        Assert.Contains("\"op\":\"wallLoop\"", (string?)JsonNode.Parse(await mcp.CallAsync("cad_capabilities"))!["planBrief"]);

        // The job takes the plan array itself, not the wrapping object.
        var job = JsonNode.Parse(await mcp.CallAsync("start_cad_drawing_job", new { name = "bulatan", operations = JsonNode.Parse(circle)!["plan"] }))!;
        var done = await WaitForJobAsync(mcp, (string)job["jobId"]!);
        Assert.Equal("COMPLETED", (string?)done["status"]);
        // Every chunk must be complete, and totalOperations must count both operations.
        Assert.Equal((int)done["totalChunks"]!, (int)done["completedChunks"]!);
        Assert.Equal(2, (int)done["totalOperations"]!);
    }

    [Fact]
    public async Task JobsRejectBadPlansAndUnknownIds()
    {
        var (mcp, _) = await StartAsync("--mcp-http-full");
        // The unknown op "spiral" fails the job when it starts. The first reply is already FAILED
        // and names the op, and polling shows it stays FAILED.
        var bad = JsonNode.Parse(await mcp.CallAsync("start_cad_drawing_job",
            new { name = "salah", operations = new object[] { new { op = "spiral", radius = 5 } } }))!;
        Assert.Equal("FAILED", (string?)bad["status"]);
        Assert.Contains("spiral", (string?)bad["error"]);
        Assert.Equal("FAILED", (string?)(await WaitForJobAsync(mcp, (string)bad["jobId"]!))["status"]);

        // An unknown job ID and an empty operations list both come back as tool error text, not
        // JSON-RPC errors.
        Assert.StartsWith("RALAT (get_cad_drawing_job_status)", await mcp.CallAsync("get_cad_drawing_job_status", new { job_id = "tiada" }));
        Assert.StartsWith("RALAT (start_cad_drawing_job)", await mcp.CallAsync("start_cad_drawing_job", new { name = "x", operations = Array.Empty<object>() }));
    }

    [Fact]
    public async Task YqArchToolsSearchExecuteAndBuildTheHouseStepByStep()
    {
        var (mcp, _) = await StartAsync("--mcp-http-full");
        var search = JsonNode.Parse(await mcp.CallAsync("yqarch_search", new { query = "pintu", limit = 3 }))!;
        Assert.Equal("yq_door", (string?)search["results"]![0]!["command"]);
        Assert.Equal("yq_wall", (string?)JsonNode.Parse(await mcp.CallAsync("yqarch_help", new { command_or_alias = "ww" }))!["command"]);
        Assert.Contains("YQARCH_BOOTSTRAP_STATUS=LOADED", await mcp.CallAsync("yqarch_bootstrap"));
        // The same ww inputs as the in-process wall test, but ending at 5000,0.
        Assert.Contains("YQARCH_COMMAND=yq_wall", await mcp.CallAsync("yqarch_execute",
            new { command_or_alias = "ww", input_sequence = new[] { "T", "200", "0,0", "5000,0", "" } }));

        // The single-shot house tool only answers STAGED_EXECUTION_REQUIRED; the staged tool does
        // the building.
        var staged = JsonNode.Parse(await mcp.CallAsync("yqarch_build_house_3bed"))!;
        Assert.Equal("STAGED_EXECUTION_REQUIRED", (string?)staged["status"]);
        var prepare = JsonNode.Parse(await mcp.CallAsync("yqarch_build_house_3bed_staged", new { phase = "prepare", step = 0 }))!;
        Assert.Equal("walls", (string?)prepare["nextPhase"]);
        // Step 8 is the last wall step, so its nextPhase is openings. Step 9 is then refused, and
        // prepare accepts only step 0.
        var lastWall = JsonNode.Parse(await mcp.CallAsync("yqarch_build_house_3bed_staged", new { phase = "walls", step = 8 }))!;
        Assert.Equal("openings", (string?)lastWall["nextPhase"]);
        Assert.StartsWith("RALAT", await mcp.CallAsync("yqarch_build_house_3bed_staged", new { phase = "walls", step = 9 }));
        Assert.StartsWith("RALAT", await mcp.CallAsync("yqarch_build_house_3bed_staged", new { phase = "prepare", step = 1 }));
        // A recipe given only width_mm 5000 is refused.
        Assert.StartsWith("RALAT", await mcp.CallAsync("yqarch_house_recipe", new { width_mm = 5000 }));
    }

    [Fact]
    public async Task WebServerOffersNineToolsRefusesEvalAndForeignOrigins()
    {
        var (mcp, server) = await StartAsync("--mcp-http");
        var names = await mcp.ToolNamesAsync();
        // Web mode offers 9 tools without autocad_eval. RpcAsync is used for the eval call because
        // calling it may give either a JSON-RPC error or a result flagged isError, and CallAsync
        // would fail on the first.
        Assert.Equal(9, names.Count);
        Assert.DoesNotContain("autocad_eval", names);
        var eval = await mcp.RpcAsync("tools/call", new { name = "autocad_eval", arguments = new { lisp = "(+ 1 2)" } });
        Assert.True(eval["error"] is not null || (bool?)eval["result"]?["isError"] == true);

        using var http = new HttpClient();
        // A POST carrying a foreign Origin header must be answered 403 Forbidden.
        var foreign = new HttpRequestMessage(HttpMethod.Post, mcp.Url + "/mcp") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        foreign.Headers.Add("Origin", "https://evil.example");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(foreign)).StatusCode);

        // A normal stop (SIGTERM) clears every session record.
        Assert.Contains(mcp.Session!, File.ReadAllText(SessionsFile));
        // kill -TERM sends SIGTERM to the server. It must exit within 15 seconds and leave only an
        // empty JSON object in the sessions file.
        Process.Start("kill", ["-TERM", server.Id.ToString()])!.WaitForExit();
        Assert.True(server.WaitForExit(15000));
        Assert.Equal("{}", File.ReadAllText(SessionsFile).Trim());
    }

    [Fact]
    public void RegistryBindsAllTwentyFourTools()
    {
        // Diagnose is serialized to JSON so its bound, unbound and missingRegistry members can be
        // read by name.
        var d = JsonSerializer.SerializeToNode(McpToolRegistry.Diagnose())!;
        Assert.Equal(24, (int)d["bound"]!);
        Assert.Empty(d["unbound"]!.AsArray());
        Assert.Empty(d["missingRegistry"]!.AsArray());
    }

    [Fact]
    public async Task JobFailsWithTheErrorWhenAutoCadRejectsAChunk()
    {
        // No server process here: the registry invokes start_cad_drawing_job directly with a
        // bridge over FailingAdapter.
        using var bridge = new BridgeService(new FailingAdapter());
        var args = JsonNode.Parse("""{"name":"r","operations":[{"op":"rect","at":[0,0],"width":10,"height":5}]}""")!.AsObject();
        var started = JsonNode.Parse((string)McpToolRegistry.Invoke(McpToolRegistry.Find("start_cad_drawing_job")!, args, bridge)!)!;
        var job = bridge.Jobs.Get((string)started["jobId"]!)!;
        // Polls up to 50 times, 100 ms apart (about 5 s), while the job is still QUEUED or
        // RUNNING.
        for (int i = 0; i < 50 && job.Status is "QUEUED" or "RUNNING"; i++) await Task.Delay(100);
        Assert.Equal("FAILED", job.Status);
        // The error names chunk 1 of 1 and carries the adapter's exception message.
        Assert.Equal("bahagian 1/1 gagal: AutoCAD tidak berjalan", job.Error);
        Assert.Equal(0, job.CompletedChunks);
        // ListRecent must show the single failed job with a total of 1.
        var listed = JsonSerializer.SerializeToNode(AtomicJobReader.ListRecent(bridge.Jobs))!.AsArray().Single()!;
        Assert.Equal("FAILED", (string?)listed["status"]);
        Assert.Equal(1, (int)listed["total"]!);
    }

    /// <summary>
    /// Every member routes through GetConnectionStatus, so every call throws the same
    /// InvalidOperationException.
    /// </summary>
    private sealed class FailingAdapter : AutoCAD.IAutoCadAdapter
    {
        public string GetConnectionStatus() => throw new InvalidOperationException("AutoCAD tidak berjalan");
        public string Execute(string request) => GetConnectionStatus();
        public string ExecuteNoWait(string request) => GetConnectionStatus();
        public string ExecuteSequence(string command, IReadOnlyList<string> answers) => GetConnectionStatus();
    }

    private static async Task<JsonNode> WaitForJobAsync(Mcp mcp, string id)
    {
        // Up to 100 polls, 100 ms apart (about 10 s), before giving up with TimeoutException.
        for (int i = 0; i < 100; i++)
        {
            var status = JsonNode.Parse(await mcp.CallAsync("get_cad_drawing_job_status", new { job_id = id }))!;
            if ((string?)status["status"] is "COMPLETED" or "FAILED") return status;
            await Task.Delay(100);
        }
        throw new TimeoutException("job " + id);
    }

    /// <summary>A minimal streamable-HTTP MCP client: JSON-RPC POSTs, SSE replies, session header.</summary>
    private sealed class Mcp(string url)
    {
        /// <summary>
        /// A 60-second timeout per request, applied to every call made through this client.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// The JSON-RPC request id is incremented before each request, so the first request is 1.
        /// </summary>
        private int _id;
        public string Url { get; } = url;
        public string? Session { get; private set; }

        public async Task InitializeAsync()
        {
            // Sends initialize with the protocol version, then the initialized notification, which
            // has no id.
            await RpcAsync("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "tests", version = "1" } });
            await SendAsync(new { jsonrpc = "2.0", method = "notifications/initialized" });
        }

        public async Task<List<string>> ToolNamesAsync() =>
            (await RpcAsync("tools/list"))["result"]!["tools"]!.AsArray().Select(t => (string)t!["name"]!).ToList();

        public async Task<string> CallAsync(string tool, object? args = null)
        {
            // Arguments default to an empty object, and the returned text is the first content
            // item of the result.
            var reply = await RpcAsync("tools/call", new { name = tool, arguments = args ?? new { } });
            Assert.True(reply["error"] is null, reply.ToJsonString());
            return (string)reply["result"]!["content"]![0]!["text"]!;
        }

        public async Task<JsonNode> RpcAsync(string method, object? parameters = null)
        {
            string body = await SendAsync(new { jsonrpc = "2.0", id = ++_id, method, @params = parameters ?? new { } });
            // The body is either plain JSON or an SSE stream. For SSE, the "data:" prefix is cut
            // from each data line, and the last line holding an "id" is kept, which skips
            // notifications. Example: data: {"jsonrpc":"2.0","id":3,...} gives the JSON after the
            // prefix.
            string json = body.TrimStart().StartsWith('{') ? body
                : body.Split('\n').Where(l => l.StartsWith("data:")).Select(l => l[5..].Trim()).Last(l => l.Contains("\"id\""));
            return JsonNode.Parse(json)!;
        }

        public async Task DeleteAsync()
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, Url + "/mcp");
            // The DELETE names the session to end through its Mcp-Session-Id header.
            request.Headers.Add("Mcp-Session-Id", Session);
            (await _http.SendAsync(request)).EnsureSuccessStatusCode();
        }

        private async Task<string> SendAsync(object message)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Url + "/mcp")
            {
                Content = new StringContent(JsonSerializer.Serialize(message), Encoding.UTF8, "application/json"),
            };
            // Accept lists both JSON and event-stream, so the server may answer in either form.
            request.Headers.Add("Accept", "application/json, text/event-stream");
            if (Session is not null) request.Headers.Add("Mcp-Session-Id", Session);
            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            // Any session ID the server returns replaces the stored one. The initialize reply is
            // the first to set it.
            if (response.Headers.TryGetValues("Mcp-Session-Id", out var ids)) Session = ids.First();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
