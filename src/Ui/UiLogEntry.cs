using System.Collections.Concurrent;

namespace AutocadMcpAi.Ui;

/// <summary>
/// One row in the diagnostics log.
/// </summary>
public sealed record UiLogEntry(
    string Ts,
    string Level,
    string Source,
    string Message);

/// <summary>
/// Request bodies.
/// </summary>
public sealed record OpenRequest(string path);
/// <summary>
/// Same shape as OpenRequest; the lowercase name becomes the JSON property.
/// </summary>
public sealed record ImportRequest(string path);
/// <summary>
/// Binds a body holding a single key property.
/// </summary>
public sealed record LicenceKeyRequest(string key);
