using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AutocadMcpAi;

/// <summary>
/// MCP desktop clients (Claude Desktop, Cursor and the like) that start this program over stdio
/// with --mcp. The clients are listed under "clients" in ai-web-targets.json; the ones the user
/// picked are kept in desktop-clients.json in the storage folder.
/// </summary>
public static class DesktopClientConfig
{
    public sealed class Client
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public string Config { get; init; } = "";
        public string RootKey { get; init; } = "";
        public string Note { get; init; } = "";
    }

    /// <summary>The name of this program's entry under a client's root key.</summary>
    public const string ServerName = "autocad-mcp-ai";

    private static string EnabledPath => Path.Combine(AiConnectionStore.StorageDirectory, "desktop-clients.json");

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Every client in ai-web-targets.json; a missing file throws, as AiSiteConfig.LoadSites does.</summary>
    public static List<Client> LoadClients()
    {
        var path = AiSiteConfig.TargetsPath;
        if (!File.Exists(path)) throw new FileNotFoundException("ai-web-targets.json tidak ditemui.", path);
        var list = new List<Client>();
        if (JsonNode.Parse(File.ReadAllText(path))?["clients"] is not JsonArray clients) return list;
        foreach (var c in clients)
        {
            list.Add(new Client
            {
                Id = (string?)c?["id"] ?? "",
                Label = (string?)c?["label"] ?? "",
                Config = (string?)c?["config"] ?? "",
                RootKey = (string?)c?["rootKey"] ?? "mcpServers",
                Note = (string?)c?["note"] ?? "",
            });
        }
        return list;
    }

    /// <summary>The ids the user picked; until a choice is saved (or if it cannot be read), every client.</summary>
    public static List<string> LoadEnabled()
    {
        try
        {
            if (File.Exists(EnabledPath)
                && JsonNode.Parse(File.ReadAllText(EnabledPath))?["enabled"] is JsonArray ids)
                return ids.Select(i => (string?)i).Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i!).ToList();
        }
        catch (Exception) { }
        try { return LoadClients().Select(c => c.Id).ToList(); }
        catch (Exception) { return new List<string>(); }
    }

    public static (bool ok, string message) SaveEnabled(IEnumerable<string> ids)
    {
        var list = ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        try
        {
            Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
            var root = new JsonObject { ["enabled"] = new JsonArray(list.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray()) };
            File.WriteAllText(EnabledPath, root.ToJsonString(Indented), new UTF8Encoding(false));
            return (true, list.Count + " klien Desktop AI disimpan.");
        }
        catch (Exception ex)
        {
            return (false, "Pilihan klien tidak dapat disimpan: " + ex.Message);
        }
    }

    /// <summary>
    /// Expands %NAME% parts (from the environment; %APPDATA%, %LOCALAPPDATA% and %USERPROFILE%
    /// fall back to the matching user folders where the variable is not set, e.g. ~/.config for
    /// %APPDATA% on Linux) and a leading ~, and uses this system's path separator.
    /// </summary>
    public static string ResolvePath(string config)
    {
        string path = Regex.Replace(config.Trim(), "%([^%]+)%", m => FolderFor(m.Groups[1].Value) ?? m.Value);
        if (path == "~" || path.StartsWith("~/") || path.StartsWith("~\\"))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
        path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(path);
    }

    private static string? FolderFor(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrEmpty(value)) return value;
        Environment.SpecialFolder? folder = name.ToUpperInvariant() switch
        {
            "APPDATA" => Environment.SpecialFolder.ApplicationData,
            "LOCALAPPDATA" => Environment.SpecialFolder.LocalApplicationData,
            "USERPROFILE" or "HOME" => Environment.SpecialFolder.UserProfile,
            _ => null,
        };
        return folder is { } f ? Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify) : null;
    }

    /// <summary>The main program beside this one: Autocad_MCP_Ai.exe on Windows, the apphost elsewhere.</summary>
    public static string ResolveExePath() => Path.Combine(AppContext.BaseDirectory,
        Environment.OSVersion.Platform == PlatformID.Win32NT ? "Autocad_MCP_Ai.exe" : "Autocad_MCP_Ai");

    private static JsonObject Entry() => new()
    {
        ["command"] = ResolveExePath(),
        ["args"] = new JsonArray("--mcp"),
    };

    private static string Snippet(string rootKey) =>
        new JsonObject { [rootKey] = new JsonObject { [ServerName] = Entry() } }.ToJsonString(Indented);

    /// <summary>The usual stdio config (under "mcpServers") that starts this program with --mcp.</summary>
    public static string BuildStdioConfig() => Snippet("mcpServers");

    public static string BuildSnippet(Client client) => Snippet(client.RootKey);

    /// <summary>
    /// Puts this program's entry under the client's root key in its config file, keeping every
    /// other key and server; the file and its folder are created when missing.
    /// </summary>
    public static (bool ok, string message, string path) Write(Client client)
    {
        string path = client.Config;
        try
        {
            path = ResolvePath(client.Config);
            var root = new JsonObject();
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            if (!string.IsNullOrWhiteSpace(text))
                root = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject
                    ?? throw new InvalidDataException("Fail konfigurasi bukan objek JSON; tidak diubah.");
            var servers = root[client.RootKey];
            if (servers == null) root[client.RootKey] = servers = new JsonObject();
            if (servers is not JsonObject serverList)
                throw new InvalidDataException($"\"{client.RootKey}\" dalam fail konfigurasi bukan objek JSON; tidak diubah.");
            serverList[ServerName] = Entry();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, root.ToJsonString(Indented), new UTF8Encoding(false));
            return (true, $"Entri \"{ServerName}\" ditulis di bawah \"{client.RootKey}\".", path);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, path);
        }
    }
}
