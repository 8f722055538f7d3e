namespace AutocadMcpAi;

/// <summary>
/// Per-language UI typography descriptor.
///
/// Each supported language gets one record describing
/// (a) its language Code,
/// (b) the human-readable NativeName,
/// (c) the FontFamily stack used to render it, and
/// (d) a RightToLeft flag for right-to-left scripts.
/// </summary>
public sealed record UiLanguage(
    string Code,
    string NativeName,
    string FontFamily,
    bool RightToLeft = false
);
