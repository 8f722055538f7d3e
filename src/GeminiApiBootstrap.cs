using AutocadMcpAi.AutoCAD;

namespace AutocadMcpAi;

/// <summary>
/// Starts the Gemini agent for --gemini-api. The key and model come from the settings
/// GEMINI_API_KEY and GEMINI_MODEL, else from what the user stored for "Gemini Web".
/// </summary>
public static class GeminiApiBootstrap
{
    private const string Provider = "Gemini Web";

    public static async Task RunAsync()
    {
        string apiKey = Setting("GEMINI_API_KEY") ?? AiConnectionStore.ReadApiKey(Provider);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Console.Error.WriteLine("Kunci API Gemini tidak ditemui. Tetapkan GEMINI_API_KEY, atau simpan kunci untuk \"Gemini Web\" dalam aplikasi, kemudian cuba lagi.");
            Environment.ExitCode = 2;
            return;
        }

        // The stored model counts only when the stored selection is Gemini; a blank model gives
        // the agent's default.
        var selection = AiConnectionStore.ReadSelection();
        string? model = Setting("GEMINI_MODEL") ?? (selection.Provider == Provider ? selection.Model : null);

        using var bridge = new BridgeService(new AutoCadComAdapter());
        using var http = new HttpClient();
        var agent = new GeminiApiAgent(http, bridge, apiKey, model);
        await agent.RunInteractiveAsync();
    }

    private static string? Setting(string name) =>
        Environment.GetEnvironmentVariable(name) is { } value && !string.IsNullOrWhiteSpace(value) ? value : null;
}
