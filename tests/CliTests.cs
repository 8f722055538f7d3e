namespace AutocadMcpAi.Tests;

/// <summary>The command-line jobs of build/Autocad_MCP_Ai.</summary>
public sealed class CliTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void VersionPrintsProgramExtensionAndLicenceLines()
    {
        var (exit, output, _) = _host.Run("--version");
        Assert.Equal(0, exit);
        Assert.Contains("AutoCAD MCP AI 0.9.7.0", output);
        Assert.Contains("Extension  : ", output);
        Assert.Contains("(v0.3.0)", output);
        Assert.Contains("Lesen      : ", output);
    }
}
