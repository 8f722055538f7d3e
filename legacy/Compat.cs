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

    extension(System.Diagnostics.Process process)
    {
        /// <summary>Ends the process (the local MCP server it is used on starts no children).</summary>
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

/// <summary>
/// Mono cannot open a file, folder or web page through the desktop (shell execute fails with
/// "Cannot find the specified file"). In the legacy build this type stands in for
/// System.Diagnostics.Process in the shared files (it is found first by name) and hands such
/// requests to xdg-open off Windows.
/// </summary>
internal sealed class Process : System.Diagnostics.Process
{
    public static new Process? Start(ProcessStartInfo info)
    {
        if (info.UseShellExecute && Environment.OSVersion.Platform == PlatformID.Unix)
            info = new ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false };
        var process = new Process { StartInfo = info };
        process.Start();
        return process;
    }
}
