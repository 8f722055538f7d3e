/*
 * Resolves UI strings from per-language JSON files in a "lang" folder beside the program, layering
 * the chosen language over English so that missing keys fall back. Initialize loads English, reads
 * the saved choice from language.json in the AI connection storage directory, and builds the
 * active table; T runs it lazily on first use. SetLanguage rebuilds the active table under the
 * lock, saves the choice, then raises Changed. A lookup returns the key itself when neither table
 * holds a non-empty value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AutocadMcpAi;

public static class Localization
{
    public const string DefaultCode = "en";

    public static readonly UiLanguage[] Languages =
    [
        new UiLanguage("ms", "Bahasa Melayu Nusantara", "Segoe UI"),
        new UiLanguage("en", "English", "Segoe UI"),
        new UiLanguage("zh", "中文（普通话）", "Microsoft YaHei UI"),
        new UiLanguage("ta", "தமிழ்", "Nirmala UI"),
        new UiLanguage("ar", "العربية", "Segoe UI", true),
        new UiLanguage("th", "ไทย", "Leelawadee UI"),
        new UiLanguage("fil", "Filipino", "Segoe UI"),
    ];

    private static readonly object Gate = new();
    private static bool _initialised;
    private static Dictionary<string, string> _active = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _fallback = new(StringComparer.Ordinal);

    public static string CurrentCode { get; private set; } = DefaultCode;
    /// <summary>
    /// The match ignores case. When no entry matches, the first entry ("ms") is returned, not
    /// English.
    /// </summary>
    public static UiLanguage Current =>
        Languages.FirstOrDefault(l => string.Equals(l.Code, CurrentCode, StringComparison.OrdinalIgnoreCase))
        ?? Languages[0];

    public static event Action? Changed;

    private static string LangDirectory => Path.Combine(AppContext.BaseDirectory, "lang");
    private static string PreferencePath =>
        Path.Combine(AiConnectionStore.StorageDirectory, "language.json");

    public static void Initialize()
    {
        if (_initialised) return;
        _initialised = true;
        _fallback = Load(DefaultCode);
        var saved = ReadPreference();
        // A saved code with no matching JSON file falls back to "en".
        if (string.IsNullOrWhiteSpace(saved) || !Exists(saved)) saved = DefaultCode;
        CurrentCode = saved;
        // For English, the active and fallback tables are the same dictionary instance.
        _active = saved == DefaultCode ? _fallback : Merge(_fallback, Load(saved));
    }

    public static void SetLanguage(string code)
    {
        if (!Exists(code)) return;
        if (string.Equals(code, CurrentCode, StringComparison.OrdinalIgnoreCase)) return;
        lock (Gate)
        {
            CurrentCode = code;
            _active = code == DefaultCode ? _fallback : Merge(_fallback, Load(code));
            WritePreference(code);
        }
        // Handlers run after the new table and the saved preference are already in place.
        Changed?.Invoke();
    }

    public static string T(string key)
    {
        if (!_initialised) Initialize();
        lock (Gate)
        {
            // Empty values are skipped. For example, a key mapped to "" in ta.json yields the
            // English text.
            if (_active.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                return value;
            if (_fallback.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
                return value;
        }
        return key;
    }

    public static string T(string key, params object[] args)
    {
        var template = T(key);
        // A malformed template such as "{0" makes string.Format throw, and the template is then
        // returned unformatted. The same happens when a placeholder's index exceeds the argument
        // count.
        try { return string.Format(template, args); }
        catch (FormatException) { return template; }
    }

    /// <summary>
    /// Unlike Current, this comparison is case-sensitive.
    /// </summary>
    public static string DisplayName(string code)
        => Languages.FirstOrDefault(l => l.Code == code)?.NativeName ?? code;

    public static string GuideFileName(string baseName, string extension)
    {
        // For example, ("guide", ".md") with CurrentCode "zh" gives "guide.zh.md" when that file
        // exists in the base directory, and "guide.md" otherwise.
        var localised = baseName + "." + CurrentCode + extension;
        return File.Exists(Path.Combine(AppContext.BaseDirectory, localised))
            ? localised
            : baseName + extension;
    }

    public static bool Exists(string code)
        => !string.IsNullOrWhiteSpace(code) &&
           File.Exists(Path.Combine(LangDirectory, code + ".json"));

    private static Dictionary<string, string> Merge(Dictionary<string, string> fallback,
                                                    Dictionary<string, string> overlay)
    {
        var result = new Dictionary<string, string>(fallback, StringComparer.Ordinal);
        // Overlay values win, including empty strings, which T then passes over in favour of the
        // fallback.
        foreach (var kv in overlay) result[kv.Key] = kv.Value;
        return result;
    }

    private static Dictionary<string, string> Load(string code)
    {
        var path = Path.Combine(LangDirectory, code + ".json");
        try
        {
            // A missing file, unreadable JSON or non-string values all produce an empty table
            // rather than an error.
            if (!File.Exists(path)) return new(StringComparer.Ordinal);
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(path, Encoding.UTF8));
            return data == null ? new(StringComparer.Ordinal) : new(data, StringComparer.Ordinal);
        }
        catch (Exception) { return new(StringComparer.Ordinal); }
    }

    private static string? ReadPreference()
    {
        try
        {
            if (!File.Exists(PreferencePath)) return null;
            using var d = JsonDocument.Parse(File.ReadAllText(PreferencePath, Encoding.UTF8));
            // A non-string "language" value makes GetString throw, which the catch turns into
            // null.
            return d.RootElement.TryGetProperty("language", out var v) ? v.GetString() : null;
        }
        catch (Exception) { return null; }
    }

    private static void WritePreference(string code)
    {
        try
        {
            // Write failures are swallowed, so the language still changes in memory but is not
            // remembered.
            Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
            File.WriteAllText(PreferencePath,
                JsonSerializer.Serialize(new { language = code, updatedAt = DateTime.UtcNow },
                                         new JsonSerializerOptions { WriteIndented = true }),
                Encoding.UTF8);
        }
        catch (Exception) { }
    }
}
