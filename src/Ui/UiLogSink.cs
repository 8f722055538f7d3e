using System.Collections.Concurrent;

namespace AutocadMcpAi.Ui;

/// <summary>
/// Keeps the most recent log rows of the UI host in memory for the page's log view; the oldest
/// rows are dropped once the limit is reached.
/// </summary>
public sealed class UiLogSink
{
    private const int Limit = 500;
    private readonly ConcurrentQueue<UiLogEntry> _entries = new();

    public void Add(string level, string source, string message)
    {
        _entries.Enqueue(new UiLogEntry(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), level, source, message));
        while (_entries.Count > Limit && _entries.TryDequeue(out _)) { }
    }

    public IReadOnlyList<UiLogEntry> Recent() => _entries.ToArray();
}
