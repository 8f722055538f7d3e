/*
 * Runs the program with --gemini-api as a child process, feeding scripted stdin lines that end in
 * /exit. GEMINI_API_BASE_URL points at the shared fixture's server or at an unused port, and the
 * tests check console output, error text and exit code. AiApiClient's "Local AI" provider is also
 * called in-process for two model names.
 */
namespace AutocadMcpAi.Tests;

/// <summary>The Gemini agent (--gemini-api) and AiApiClient's "Local AI", against the stand-in server.</summary>
[Collection("stand-in")]
public sealed class GeminiAgentTests(StandInFixture fixture) : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Each input line is one prompt, and /exit ends the loop.
    /// </summary>
    private (int Exit, string Out, string Err) RunAgent(string input) =>
        _host.RunFile(TestHost.Program, input, "--gemini-api");

    [Fact]
    public void AgentRunsTheToolAndAnswersWithItsResult()
    {
        // The fixture URL plus /v1beta becomes the API base, so requests go to the local fixture
        // server.
        _host.Env["GEMINI_API_BASE_URL"] = fixture.Url + "/v1beta";
        _host.Env["GEMINI_API_KEY"] = "test";
        _host.Env["AUTOCAD_PROGID"] = "AutoCadStandIn.AcadApplication, AutoCadStandIn";
        var (exit, output, error) = RunAgent("Semak status AutoCAD.\n/exit\n");

        Assert.Equal(0, exit);
        Assert.Equal("", error);
        Assert.Contains("AutoCAD   : ", output);
        // The tool-start line must come before the done line. The tool's result is then searched
        // for only in the text after the done line.
        int tool = output.IndexOf("[TOOL] autocad_status"), done = output.IndexOf("[DONE] autocad_status");
        Assert.True(tool >= 0 && done > tool, output);
        Assert.Contains("Keputusan autocad_status: AutoCAD 1.0 (AutoCadStandIn) | lukisan aktif: ", output[done..]);
    }

    [Fact]
    public void StoredKeyAndModelAreUsedAndAnHttpErrorKeepsTheLoopGoing()
    {
        var dir = Path.Combine(_host.DataDir, "AutocadMcpAi");
        Directory.CreateDirectory(dir);
        // With the key variable set empty, the key and model must come from the stored
        // ai-connection.json.
        File.WriteAllText(Path.Combine(dir, "ai-connection.json"),
            """{"provider":"Gemini Web","model":"gemini-simpan","keys":{"Gemini Web":"k"}}""");
        _host.Env["GEMINI_API_KEY"] = "";
        // The base URL uses a port from FreePort, so both prompts fail with an HTTP error. The
        // loop keeps reading, which gives two GEMINI ERROR lines and still exit code 0.
        _host.Env["GEMINI_API_BASE_URL"] = $"http://127.0.0.1:{TestHost.FreePort()}/v1beta";
        var (exit, output, error) = RunAgent("satu\ndua\n/exit\n");

        Assert.Equal(0, exit);
        Assert.Contains("Model     : gemini-simpan", output);
        Assert.Equal(2, error.Split("GEMINI ERROR: ").Length - 1);
    }

    [Fact]
    public void MissingKeyGivesAMessageAndNonZeroExit()
    {
        _host.Env["GEMINI_API_KEY"] = "";
        var (exit, output, error) = RunAgent("/exit\n");

        Assert.NotEqual(0, exit);
        Assert.Contains("Kunci API Gemini tidak ditemui", error);
        // A missing key must be reported as a message, with no exception text on either stream.
        Assert.DoesNotContain("Exception", error + output);
    }

    [Theory]
    [InlineData("llama3.2")]
    [InlineData("lmstudio:auto")]
    public async Task LocalAiAnswersThroughItsServer(string model)
    {
        // TestAsync with an empty key must report success for both model names.
        Assert.True((await AiApiClient.TestAsync("Local AI", model, "")).Success);
        Assert.Equal("hello", await AiApiClient.CompleteAsync("Local AI", model, "", "hello"));
        // A call with a blank prompt would come back empty and throw InvalidOperationException.
        await Assert.ThrowsAsync<ArgumentException>(() => AiApiClient.CompleteAsync("Local AI", model, "", " "));
    }
}
