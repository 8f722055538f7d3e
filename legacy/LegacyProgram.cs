namespace AutocadMcpAi;

/// <summary>Start of the legacy WinForms window (net48, run under Mono off Windows).</summary>
internal static class LegacyProgram
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
