using System.Diagnostics;

namespace AutocadMcpAi;

/// <summary>
/// What .NET Framework 4.8 lacks and the shared src/ files use, supplied as C# 14 extension
/// members so those files compile unchanged for the legacy window.
/// </summary>
internal static class Compat
{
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
