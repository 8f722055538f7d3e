/*
 * Checks DesktopClientConfig against files in a temp folder. Write must merge a server entry under
 * the client's root key and keep all other keys. It must create missing files and folders. When
 * the content is not an object, has a non-object root key or does not parse, it must refuse and
 * leave the file exactly as it was. ResolvePath is checked for %VAR%, ~ and mixed separators.
 * GuiSettingsTests runs in the serial "licence-update" collection and uses EnvScope to point HOME
 * at a temp folder. It checks UI scale loading with its fallback to the default, and the saved
 * choice of enabled clients.
 */
using System.Text.Json.Nodes;

namespace AutocadMcpAi.Tests;

/// <summary>Desktop MCP client configs: the entry written, kept keys, refusals, path resolution.</summary>
public sealed class DesktopClientConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("acadmcp-clients-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A client whose Config is an absolute path and whose RootKey names the object holding server
    /// entries, "mcpServers" or "servers" below.
    /// </summary>
    private static DesktopClientConfig.Client Client(string config, string rootKey) =>
        new() { Id = "t", Label = "T", Config = config, RootKey = rootKey };

    private static void AssertEntry(JsonNode? entry)
    {
        // The written entry must launch this program's own executable path, with --mcp as the
        // first argument.
        Assert.Equal(DesktopClientConfig.ResolveExePath(), (string?)entry?["command"]);
        Assert.Equal("--mcp", (string?)entry?["args"]?[0]);
    }

    [Fact]
    public void WriteMergesEntryAndKeepsEverythingElse()
    {
        string path = Path.Combine(_dir, "mcp.json");
        // An existing file with an unrelated top-level key and another server. Both must survive
        // the merge.
        File.WriteAllText(path, """{ "theme": "dark", "mcpServers": { "other": { "command": "x" } } }""");

        var (ok, _, written) = DesktopClientConfig.Write(Client(path, "mcpServers"));

        Assert.True(ok);
        Assert.Equal(path, written);
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal("dark", (string?)root["theme"]);
        Assert.Equal("x", (string?)root["mcpServers"]!["other"]!["command"]);
        AssertEntry(root["mcpServers"]![DesktopClientConfig.ServerName]);
    }

    [Fact]
    public void WriteCreatesMissingFileUnderTheClientsRootKey()
    {
        // Neither Code nor User exists yet, so Write must create the folders as well as the file.
        string path = Path.Combine(_dir, "Code", "User", "mcp.json");

        Assert.True(DesktopClientConfig.Write(Client(path, "servers")).ok);

        AssertEntry(JsonNode.Parse(File.ReadAllText(path))!["servers"]![DesktopClientConfig.ServerName]);
        // The snippet for copying has the same shape.
        AssertEntry(JsonNode.Parse(DesktopClientConfig.BuildSnippet(Client(path, "servers")))!["servers"]![DesktopClientConfig.ServerName]);
    }

    /// <summary>
    /// Three refusals: a root that is an array, a root key whose value is an array, and text that
    /// is not JSON.
    /// </summary>
    [Theory]
    [InlineData("[1, 2]")]
    [InlineData("""{ "mcpServers": [] }""")]
    [InlineData("{ broken")]
    public void WriteLeavesAConfigItCannotMergeUntouched(string content)
    {
        string path = Path.Combine(_dir, "bad.json");
        File.WriteAllText(path, content);

        var (ok, message, _) = DesktopClientConfig.Write(Client(path, "mcpServers"));

        Assert.False(ok);
        Assert.NotEmpty(message);
        // The content must be unchanged, so a refused merge writes nothing.
        Assert.Equal(content, File.ReadAllText(path));
    }

    [Fact]
    public void ResolvePathExpandsVariablesHomeAndSeparators()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The expected APPDATA is the variable when set and non-empty. Otherwise it is the
        // ApplicationData folder, taken without checking that it exists.
        string appData = Environment.GetEnvironmentVariable("APPDATA") is { Length: > 0 } a
            ? a : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

        Assert.Equal(Path.Combine(appData, "Claude", "claude_desktop_config.json"),
            DesktopClientConfig.ResolvePath(@"%APPDATA%\Claude\claude_desktop_config.json"));
        Assert.Equal(Path.Combine(home, ".cursor", "mcp.json"), DesktopClientConfig.ResolvePath("~/.cursor/mcp.json"));
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "a", "b.json"),
            DesktopClientConfig.ResolvePath("%HOME%/a\\b.json"));
        // An unknown variable is left in the path as written.
        Assert.Contains("%NO_SUCH_VAR_ACADMCP%", DesktopClientConfig.ResolvePath("%NO_SUCH_VAR_ACADMCP%/x.json"));
    }
}

/// <summary>Settings kept in the storage folder (HOME changed in-process, so in the serial collection).</summary>
[Collection("licence-update")]
public sealed class GuiSettingsTests
{
    [Fact]
    public void StoredUiScaleIsReadBack()
    {
        using var env = new EnvScope();
        Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
        // uiScale is written straight into the settings file, and LoadUiScale must read it back as
        // the float 0.9.
        File.WriteAllText(GuiSettings.SettingsPath, """{ "uiScale": 0.9 }""");
        Assert.Equal(0.9f, GuiSettings.LoadUiScale());
    }

    /// <summary>
    /// No file, unparseable JSON and a value of 5 all give DefaultUiScale, so 5 lies outside the
    /// range LoadUiScale accepts.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("not json")]
    [InlineData("""{ "uiScale": 5 }""")]
    public void MissingOrInvalidSettingGivesTheDefault(string? content)
    {
        using var env = new EnvScope();
        Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
        if (content != null) File.WriteAllText(GuiSettings.SettingsPath, content);
        Assert.Equal(GuiSettings.DefaultUiScale, GuiSettings.LoadUiScale());
    }

    [Fact]
    public void ClientChoiceDefaultsToAllShippedClientsAndIsSaved()
    {
        using var env = new EnvScope();
        var ids = DesktopClientConfig.LoadClients().Select(c => c.Id).ToList();
        // With nothing saved, the enabled list equals every shipped client ID in the same order.
        Assert.Equal(["claude-desktop", "cursor", "windsurf", "vscode"], ids);
        Assert.Equal(ids, DesktopClientConfig.LoadEnabled());

        // IDs that differ only in case count as one. The first spelling and the given order are
        // kept, so three inputs save as two.
        Assert.True(DesktopClientConfig.SaveEnabled(["cursor", "CURSOR", "vscode"]).ok);

        Assert.Equal(["cursor", "vscode"], DesktopClientConfig.LoadEnabled());
    }
}
