/*
 * Positional record holding one command entry with its category, alias, description, rating and
 * tags.
 */
namespace AutocadMcpAi.YQArch;

/// <summary>
/// Generated equality compares Tags by array reference, not by array contents.
/// </summary>
public sealed record YqArchCommandInfo(
    int Line,
    string Category,
    string Alias,
    string Command,
    string Description,
    int Rating,
    string[] Tags);
