using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AutocadMcpAi;

/// <summary>
/// What .NET Framework 4.8 lacks and the shared src/ files use, supplied as C# 14 extension
/// members so those files compile unchanged for the legacy window.
/// </summary>
internal static class Compat
{
    /// <summary>
    /// Under Mono an exception left unhandled in an event handler ends the program (Mono prints
    /// it and exits), where .NET Framework reports it and lets the user carry on; here it is
    /// shown in a message box and the window stays open.
    /// </summary>
    [ModuleInitializer]
    internal static void ShowUiExceptionsUnderMono()
    {
        if (Type.GetType("Mono.Runtime") == null) return;
        Application.ThreadException += (_, e) =>
            MessageBox.Show("Ralat: " + e.Exception.Message, "AutoCAD MCP AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    extension(Environment)
    {
        /// <summary>The main program's apphost beside this exe (Autocad_MCP_Ai.exe on Windows).</summary>
        public static string? ProcessPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            Environment.OSVersion.Platform == PlatformID.Win32NT ? "Autocad_MCP_Ai.exe" : "Autocad_MCP_Ai");
    }

    extension(Process process)
    {
        /// <summary>Ends the process; its own children end with it (the main program watches its parent).</summary>
        public void Kill(bool entireProcessTree) => process.Kill();
    }

    extension(string text)
    {
        public bool StartsWith(char value) => text.Length > 0 && text[0] == value;
        public bool Contains(char value) => text.IndexOf(value) >= 0;
    }

    extension(string)
    {
        public static string Join(char separator, params string[] values) => string.Join(separator.ToString(), values);
    }
}
