using System.Text.Json.Nodes;

namespace AutocadMcpAi;

/// <summary>
/// Window settings of the legacy GUI, kept in gui-settings.json in the storage folder, for example
/// {"uiScale": 0.9}. The file is written by hand; the window only reads it.
/// </summary>
public static class GuiSettings
{
    // 1 keeps MainForm's design sizes. Its scaling resizes the panels and fonts but leaves the
    // controls at their design positions, so another scale is used only when the file asks.
    public const float DefaultUiScale = 1f;

    public static string SettingsPath => Path.Combine(AiConnectionStore.StorageDirectory, "gui-settings.json");

    /// <summary>
    /// The stored UI scale. A missing or unreadable file, a value that is not a number, or one
    /// outside 0.5 to 2 gives the default 1.
    /// </summary>
    public static float LoadUiScale()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return DefaultUiScale;
            double value = JsonNode.Parse(File.ReadAllText(SettingsPath))!["uiScale"]!.GetValue<double>();
            return value >= 0.5 && value <= 2 ? (float)value : DefaultUiScale;
        }
        catch (Exception) { return DefaultUiScale; }
    }
}
