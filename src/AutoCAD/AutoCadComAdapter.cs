using System.Runtime.InteropServices;

namespace AutocadMcpAi.AutoCAD;

/// <summary>
/// Reaches AutoCAD by COM automation, late-bound through dynamic. The ProgID comes from the
/// setting AUTOCAD_PROGID (default AutoCAD.Application). On Windows it attaches to the running
/// AutoCAD; when the setting names a .NET type instead (no COM here), that type is created once per
/// process and kept.
/// </summary>
public sealed class AutoCadComAdapter : IAutoCadAdapter
{
    private const string DefaultProgId = "AutoCAD.Application";
    // Execute gives AutoCAD this long to become idle again after the text was sent.
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
    private static readonly Dictionary<string, object> DotNetApps = new(StringComparer.Ordinal);
    // One LISP reply at a time: USERS1 is shared by every caller in the process.
    private static readonly object ReplyGate = new();

    public string GetConnectionStatus()
    {
        dynamic app = Application();
        dynamic doc = app.ActiveDocument;
        return $"AutoCAD {app.Version} | lukisan aktif: {doc.Name}";
    }

    /// <summary>
    /// A LISP expression is wrapped so that its value lands in USERS1, which is read back as the
    /// reply once AutoCAD is idle. Other text is sent as typed at the command line.
    /// </summary>
    public string Execute(string request)
    {
        var text = (request ?? string.Empty).Trim();
        if (text.Length == 0) throw new ArgumentException("Arahan kosong.", nameof(request));
        dynamic app = Application();
        dynamic doc = app.ActiveDocument;
        if (!text.StartsWith('('))
        {
            Send(app, doc, request!, wait: true);
            return "SELESAI | " + OneLine(text);
        }
        string value;
        lock (ReplyGate)
        {
            doc.SetVariable("USERS1", "");
            // The line break ends a trailing ; comment before the closing parentheses.
            Send(app, doc, $"(setvar \"USERS1\" (vl-princ-to-string (progn {text}\n)))", wait: true);
            value = Convert.ToString(doc.GetVariable("USERS1")) ?? string.Empty;
        }
        return value.Length == 0 ? "SELESAI | tiada nilai dipulangkan" : "SELESAI | " + OneLine(value);
    }

    public string ExecuteNoWait(string request)
    {
        if (string.IsNullOrWhiteSpace(request)) throw new ArgumentException("Arahan kosong.", nameof(request));
        dynamic app = Application();
        Send(app, app.ActiveDocument, request, wait: false);
        return "DIBARISKAN | " + OneLine(request.Trim());
    }

    /// <summary>Each answer is entered on its own line; an empty answer is a bare Enter.</summary>
    public string ExecuteSequence(string command, IReadOnlyList<string> answers)
    {
        if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("Arahan kosong.", nameof(command));
        var text = command.Trim() + "\n" + string.Concat((answers ?? []).Select(a => a + "\n"));
        dynamic app = Application();
        Send(app, app.ActiveDocument, text, wait: true);
        return "SELESAI | " + OneLine(text);
    }

    /// <summary>
    /// The command line needs a terminating Enter; text that already ends in a space or line break
    /// is sent unchanged, since one more Enter would repeat the last command.
    /// </summary>
    private static void Send(dynamic app, dynamic doc, string text, bool wait)
    {
        if (!text.EndsWith(" ", StringComparison.Ordinal) && !text.EndsWith("\n", StringComparison.Ordinal)) text += "\n";
        doc.SendCommand(text);
        if (!wait) return;
        var deadline = DateTime.UtcNow + IdleTimeout;
        while (true)
        {
            try { if ((bool)app.GetAcadState().IsQuiescent) return; }
            catch (COMException) { } // AutoCAD rejects calls while it is busy.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"AutoCAD masih sibuk selepas {IdleTimeout.TotalSeconds:0} saat.");
            Thread.Sleep(50);
        }
    }

    private static object Application()
    {
        var progId = Environment.GetEnvironmentVariable("AUTOCAD_PROGID");
        if (string.IsNullOrWhiteSpace(progId)) progId = DefaultProgId;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && CLSIDFromProgID(progId!, out var clsid) >= 0)
        {
            if (GetActiveObject(ref clsid, IntPtr.Zero, out var running) < 0 || running is null)
                throw new InvalidOperationException($"AutoCAD ({progId}) tidak berjalan.");
            return running;
        }
        lock (DotNetApps)
        {
            if (DotNetApps.TryGetValue(progId!, out var app)) return app;
            var type = Type.GetType(progId!, throwOnError: false)
                ?? throw new InvalidOperationException($"AutoCAD tidak dapat dicapai: '{progId}' tiada pada mesin ini.");
            return DotNetApps[progId!] = Activator.CreateInstance(type)!;
        }
    }

    private static string OneLine(string text)
    {
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length <= 300 ? text : text.Substring(0, 300) + "…";
    }

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object? app);
}
