// STAND-IN: not AutoCAD. Replaces AutoCAD's COM application and document objects so that the
// program's AutoCadComAdapter runs without AutoCAD (AUTOCAD_PROGID=AutoCadStandIn.AcadApplication,
// AutoCadStandIn). Every text received goes to journal.log; the drawing (entities, tables, system and
// LISP variables) lives in drawing.lsp, so processes share it. Both are in AUTOCAD_STANDIN_DIR
// (default <LocalApplicationData>/AutoCadStandIn).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace AutoCadStandIn;
public sealed class AcadApplication
{
    private readonly BlockingCollection<string> _queue = new();
    private readonly Lisp _lisp = new();
    private int _pending;

    public AcadApplication()
    {
        ActiveDocument = new AcadDocument(this);
        new Thread(Work) { IsBackground = true, Name = "AutoCadStandIn" }.Start();
    }

    public string Version => "1.0 (AutoCadStandIn)";
    public AcadDocument ActiveDocument { get; }
    public AcadState GetAcadState() => new(Volatile.Read(ref _pending) == 0);

    internal static string Folder => Directory.CreateDirectory(Environment.GetEnvironmentVariable("AUTOCAD_STANDIN_DIR") is { Length: > 0 } dir ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "AutoCadStandIn")).FullName;

    internal static void Journal(string mark, string text) =>
        File.AppendAllText(Path.Combine(Folder, "journal.log"), $"[{DateTime.Now:O}] {mark} {text.TrimEnd()}\n");

    internal void Enqueue(string text)
    {
        Journal(">", text);
        Interlocked.Increment(ref _pending);
        _queue.Add(text);
    }

    /// <summary>Loads the shared drawing under a lock file, runs the action and saves it if asked.</summary>
    internal T WithDrawing<T>(Func<Lisp, T> action, bool save = true)
    {
        lock (_lisp)
        {
            var file = Path.Combine(Folder, "drawing.lsp");
            using var _ = Lock(file + ".lock");
            _lisp.LoadDrawing(File.Exists(file) ? File.ReadAllText(file) : "");
            try { return action(_lisp); }
            finally { if (save) File.WriteAllText(file, _lisp.SaveDrawing()); }
        }
    }

    private static FileStream Lock(string path)
    {
        for (int i = 0; ; i++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 500) { Thread.Sleep(20); }
        }
    }

    private void Work()
    {
        foreach (var text in _queue.GetConsumingEnumerable())
        {
            try
            {
                var output = WithDrawing(l => { l.Out.Clear(); l.RunCommandLine(new Input(text)); return l.Out.ToString(); });
                if (output.Trim().Length > 0) Journal("<", output.Trim());
            }
            catch (Exception ex) { try { Journal("!", ex.Message); } catch (IOException) { } }
            finally { Interlocked.Decrement(ref _pending); }
        }
    }
}

public sealed class AcadDocument
{
    private readonly AcadApplication _app;
    internal AcadDocument(AcadApplication app) => _app = app;
    public string Name => _app.WithDrawing(l => l.GetVar("DWGNAME") as string ?? "", false);
    /// <summary>Queues the text as if typed at the command line; it runs in the background.</summary>
    public void SendCommand(string text) => _app.Enqueue(text ?? "");
    public object? GetVariable(string name) => _app.WithDrawing(l => l.GetVar(name), false);
    public void SetVariable(string name, object? value) => _app.WithDrawing(l => l.SetVar(name, value));
}

public sealed class AcadState { internal AcadState(bool quiescent) => IsQuiescent = quiescent; public bool IsQuiescent { get; } }

/// <summary>Pending command-line input: typed text, or the arguments of (command ...).</summary>
public sealed class Input
{
    public static readonly object End = new();
    private readonly Reader? _r;
    private readonly Queue<object?>? _q;
    public Input(string text) { _r = new Reader(text.Replace("\r", "")); }
    public Input(IEnumerable<object?> args) { _q = new(args); }

    /// <summary>
    /// Next answer: a token ("" is a bare Enter), a LISP value, or End. A space or line break ends
    /// a token; in line mode only a line break does. A LISP expression typed at the Command prompt
    /// is evaluated and its value printed; typed at another prompt its value is the answer.
    /// </summary>
    public object? Next(Lisp l, bool atCommand, bool line = false)
    {
        if (_q != null) return _q.Count > 0 ? _q.Dequeue() : End;
        while (true)
        {
            var s = _r!.S;
            if (_r.I >= s.Length) return End;
            if (s[_r.I] == '(' && !line)
            {
                var v = l.Eval(_r.Next());
                if (_r.I < s.Length && (s[_r.I] == ' ' || s[_r.I] == '\n')) _r.I++;
                if (!atCommand) return v;
                l.Out.Append(Lisp.Str(v, true)).Append('\n');
                continue;
            }
            int st = _r.I;
            while (_r.I < s.Length && s[_r.I] != '\n' && (line || s[_r.I] != ' ')) _r.I++;
            var token = s.Substring(st, _r.I - st);
            if (_r.I < s.Length) _r.I++;
            return token;
        }
    }
}
