using System.Text.Json;

namespace AutocadMcpAi.Ui;

/// <summary>
/// One declared parameter of a tool, as a flat row.
/// </summary>
public sealed record ParamSpec(
    string Name,
    string Type,
    bool   Required,
    string Description);
