/*
 * Records how a UI launch turned out; any mode except Failed counts as opened.
 */
namespace AutocadMcpAi.Ui;

public sealed record UiLaunchResult(
    UiLaunchMode Mode,
    string? Browser,
    int? ProcessId,
    string Note)
{
    public bool Opened => Mode != UiLaunchMode.Failed;
}
