namespace AutocadMcpAi;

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
    public static List<Client> LoadClients() => throw new NotImplementedException();
    public static List<string> LoadEnabled() => throw new NotImplementedException();
    public static (bool ok, string message) SaveEnabled(IEnumerable<string> ids) => throw new NotImplementedException();
    public static string ResolvePath(string config) => throw new NotImplementedException();
    public static string ResolveExePath() => throw new NotImplementedException();
    public static string BuildStdioConfig() => throw new NotImplementedException();
    public static string BuildSnippet(Client client) => throw new NotImplementedException();
    public static (bool ok, string message, string path) Write(Client client) => throw new NotImplementedException();
}
