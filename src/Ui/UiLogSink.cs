namespace AutocadMcpAi.Ui;

public sealed class UiLogSink
{
    public void Add(string level, string source, string message) => throw new NotImplementedException();
    public IReadOnlyList<UiLogEntry> Recent() => throw new NotImplementedException();
}
