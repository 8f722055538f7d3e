using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutocadMcpAi;

/// <summary>
/// Settings and state kept as files in the user's local application data folder: the AI
/// connection the user selected (provider, model and an API key per provider) and the web MCP
/// sessions that MpcServer records.
/// </summary>
public static class AiConnectionStore
{
    public sealed record Selection(string Provider, string Model, string ApiKey);

    private static readonly object Gate = new();

    public static string StorageDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "AutocadMcpAi");

    private static string SelectionPath => Path.Combine(StorageDirectory, "ai-connection.json");
    private static string SessionsPath => Path.Combine(StorageDirectory, "web-sessions.json");

    /// <summary>The stored selection; blank fields when nothing was saved yet.</summary>
    public static Selection ReadSelection()
    {
        var root = ReadObject(SelectionPath);
        string provider = (string?)root["provider"] ?? "";
        string model = (string?)root["model"] ?? "";
        return new Selection(provider, model, ReadApiKey(provider));
    }

    /// <summary>The API key stored for one provider, or "".</summary>
    public static string ReadApiKey(string provider) =>
        (string?)ReadObject(SelectionPath)["keys"]?[provider] ?? "";

    /// <summary>Stores the selected provider and model, and the provider's key when one is given.</summary>
    public static void WriteSelection(string provider, string model, string? apiKey)
    {
        lock (Gate)
        {
            var root = ReadObject(SelectionPath);
            root["provider"] = provider;
            root["model"] = model;
            if (apiKey is not null)
            {
                var keys = root["keys"] as JsonObject ?? new JsonObject();
                keys[provider] = apiKey;
                root["keys"] = keys;
            }
            WriteObject(SelectionPath, root);
        }
    }

    /// <summary>The recorded web MCP sessions, keyed by session id.</summary>
    public static JsonObject ReadWebSessions() => ReadObject(SessionsPath);

    public static void WriteWebSession(string sessionId, string provider, string model, string transport, string clientInfo, bool active)
    {
        lock (Gate)
        {
            var root = ReadObject(SessionsPath);
            root[sessionId] = new JsonObject
            {
                ["provider"] = provider,
                ["model"] = model,
                ["transport"] = transport,
                ["clientInfo"] = clientInfo,
                ["active"] = active,
                ["updatedAt"] = DateTime.UtcNow.ToString("O"),
            };
            WriteObject(SessionsPath, root);
        }
    }

    /// <summary>Removes one session record, or all of them when sessionId is null.</summary>
    public static void ClearWebSession(string? sessionId)
    {
        lock (Gate)
        {
            var root = sessionId is null ? new JsonObject() : ReadObject(SessionsPath);
            if (sessionId is not null) root.Remove(sessionId);
            WriteObject(SessionsPath, root);
        }
    }

    private static JsonObject ReadObject(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject ?? new JsonObject()
                : new JsonObject();
        }
        catch (Exception) { return new JsonObject(); }
    }

    private static void WriteObject(string path, JsonObject root)
    {
        Directory.CreateDirectory(StorageDirectory);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }
}
