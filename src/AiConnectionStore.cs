namespace AutocadMcpAi;

/// <summary>
/// Settings and state kept as files in the user's local application data folder: the AI
/// connection the user selected and the web MCP sessions that MpcServer records.
/// </summary>
public static class AiConnectionStore
{
    public sealed record Selection(string Provider, string Model, string ApiKey);

    public static string StorageDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutocadMcpAi");

    public static Selection ReadSelection() => throw new NotImplementedException();
    public static void WriteWebSession(string sessionId, string provider, string model, string transport, string clientInfo, bool active) => throw new NotImplementedException();
    public static void ClearWebSession(string? sessionId) => throw new NotImplementedException();
}
