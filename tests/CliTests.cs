/*
 * Runs the built program's command-line switches through a per-test TestHost and checks exit codes
 * and printed text. It covers version information, listing and setting AI sites, and the hardware
 * fingerprint. The --set-ai-sites case runs against a private copy of build/, so rewriting its
 * manifest leaves the shared build as it was.
 */
namespace AutocadMcpAi.Tests;

/// <summary>The command-line jobs of build/Autocad_MCP_Ai.</summary>
public sealed class CliTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void VersionPrintsProgramExtensionAndLicenceLines()
    {
        var (exit, output, _) = _host.Run("-v");
        Assert.Equal(0, exit);
        Assert.Contains("AutoCAD MCP AI 0.9.7.0", output);
        Assert.Matches(@"Extension  : .*manifest\.json \(v\d+\.\d+\.\d+\)", output);
        Assert.Matches(@"Lesen      : \w+ · ", output);
    }

    [Fact]
    public void ListAiSitesShowsEverySiteAndWhichAreActive()
    {
        var (exit, output, _) = _host.Run("--list-ai-sites");
        Assert.Equal(0, exit);
        Assert.Matches(@"gemini\s+YA\s+Gemini", output);
        Assert.Matches(@"deepseek\s+tidak\s+DeepSeek", output);
    }

    [Fact]
    public void SetAiSitesRewritesTheManifestOfItsOwnCopy()
    {
        // A copy of build/, so the manifest beside the program under test is the one rewritten.
        string copy = Path.Combine(_host.Home, "app");
        CopyDirectory(TestHost.Build, copy);
        string program = Path.Combine(copy, "Autocad_MCP_Ai");

        // RunFile starts the copied program instead of TestHost.Program, with no standard input.
        var (exit, output, _) = _host.RunFile(program, null, "--set-ai-sites", "gemini,claude");
        Assert.Equal(0, exit);
        Assert.Contains("Disimpan: 2 tapak AI, versi extension 0.3.1.", output);
        string manifest = File.ReadAllText(Path.Combine(copy, "chrome-extension", "manifest.json"));
        Assert.Contains("https://claude.ai/*", manifest);
        Assert.DoesNotContain("https://chatgpt.com/*", manifest);

        var (badExit, _, error) = _host.RunFile(program, null, "--set-ai-sites=gemini,nosuch");
        // Exit code 2 marks an unknown site ID. The error names the rejected ID and lists the
        // valid ones.
        Assert.Equal(2, badExit);
        Assert.Contains("ID tapak tidak dikenali: nosuch", error);
        Assert.Contains("ID yang sah: gemini, chatgpt, claude", error);
    }

    [Fact]
    public void HwidIsStableAndInstallIdIsKept()
    {
        var first = _host.Run("--hwid");
        // Two separate runs must print the same text. The fingerprint is 64 hex characters and the
        // InstallId is 32. The InstallId is kept in install-id.txt under the host's data folder,
        // so the second run reads back the same one.
        var second = _host.Run("--hwid");
        Assert.Equal(0, first.Exit);
        Assert.Matches(@"Cap jari perkakasan : [0-9a-f]{64}", first.Out);
        Assert.Matches(@"InstallId           : [0-9a-f]{32}", first.Out);
        Assert.Equal(first.Out, second.Out);
        Assert.True(File.Exists(Path.Combine(_host.DataDir, "AutocadMcpAi", "install-id.txt")));
    }

    private static void CopyDirectory(string from, string to)
    {
        // Directories are created before any file is copied, so every File.Copy target folder
        // exists. Paths are mapped by replacing the source prefix with the target folder.
        foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
        // Gives the copied program the same Unix permission bits as the built one, so it can be
        // started as an executable.
        File.SetUnixFileMode(Path.Combine(to, "Autocad_MCP_Ai"), File.GetUnixFileMode(Path.Combine(from, "Autocad_MCP_Ai")));
    }
}
