/*
 * Loads a JSON list of command entries into an in-memory catalog that answers exact lookups by
 * command or alias, category listings and ranked keyword searches. Load drops and orders entries
 * before the constructor builds a case-insensitive lookup. Every later result keeps that Line
 * order unless a score reorders it. Search splits the query into tokens and asks Score for each
 * entry. Score adds direct matches, token matches with keyword expansions, family bonuses from
 * ArchitecturalFamilyScore and the entry's clamped rating.
 */
using System.Text.Json;

namespace AutocadMcpAi.YQArch;

public sealed class YqArchCatalog
{
    /// <summary>
    /// Entries in ascending Line order; Commands, Search and Category all read them in this order.
    /// </summary>
    private readonly List<YqArchCommandInfo> _commands;
    private readonly Dictionary<string, YqArchCommandInfo> _lookup;

    private YqArchCatalog(List<YqArchCommandInfo> commands)
    {
        _commands = commands;
        _lookup = new Dictionary<string, YqArchCommandInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in commands)
        {
            // Only the first claimant of a key is kept, and each entry registers its command
            // before its alias, so an earlier entry's alias can take a key that a later entry uses
            // as its command; keys compare case-insensitively and blank aliases are skipped.
            if (!_lookup.ContainsKey(c.Command)) _lookup[c.Command] = c;
            if (!string.IsNullOrWhiteSpace(c.Alias) && !_lookup.ContainsKey(c.Alias)) _lookup[c.Alias] = c;
        }
    }

    public IReadOnlyList<YqArchCommandInfo> Commands => _commands;

    public static YqArchCatalog Load(string path)
    {
        // A missing file throws rather than giving an empty catalog, while a JSON null
        // deserializes to an empty list.
        if (!File.Exists(path)) throw new FileNotFoundException("YQArch catalog was not found.", path);
        var json = File.ReadAllText(path);
        var commands = JsonSerializer.Deserialize<List<YqArchCommandInfo>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
        // Entries with a blank Command are dropped and the rest sorted by Line, which the
        // constructor's first-wins rule and the tie-break in Search both depend on.
        return new YqArchCatalog(commands.Where(x => !string.IsNullOrWhiteSpace(x.Command)).OrderBy(x => x.Line).ToList());
    }

    /// <summary>
    /// Trims the input before lookup; blank input or an unknown key yields null rather than
    /// throwing.
    /// </summary>
    public YqArchCommandInfo? Resolve(string commandOrAlias)
        => string.IsNullOrWhiteSpace(commandOrAlias) ? null : _lookup.TryGetValue(commandOrAlias.Trim(), out var command) ? command : null;

    public IEnumerable<YqArchCommandInfo> Search(string query, int limit)
    {
        // Limit is forced into 1..50, so 0 becomes 1 and 200 becomes 50.
        limit = Math.Clamp(limit, 1, 50);
        query = (query ?? string.Empty).Trim();
        // An empty query skips scoring and returns the first entries in Line order.
        if (string.IsNullOrWhiteSpace(query)) return _commands.Take(limit);
        // Tokens keep the query's original casing, and SemanticExpansion matches them
        // case-sensitively, so only a token written exactly as one of its keys gets expanded.
        var parts = query.Split([' ', '\t', '-', '_', '/'], StringSplitOptions.RemoveEmptyEntries);
        return _commands
            .Select(item => new { Item = item, Score = Score(item, query, parts) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Item.Line)
            .Take(limit)
            .Select(x => x.Item);
    }

    public IEnumerable<YqArchCommandInfo> Category(string category, int limit)
    {
        limit = Math.Clamp(limit, 1, 100);
        // Category must equal the argument case-insensitively, not just contain it; limit is
        // clamped to 1..100 and results stay in Line order.
        return _commands.Where(x => x.Category.Equals(category, StringComparison.OrdinalIgnoreCase)).Take(limit);
    }

    private static int Score(YqArchCommandInfo item, string rawQuery, IReadOnlyList<string> parts)
    {
        var score = 0;
        // The haystack joins command, alias, category, description and tags, so a token found in
        // any of them counts.
        var haystack = string.Join(' ', item.Command, item.Alias, item.Category, item.Description, string.Join(' ', item.Tags)).ToLowerInvariant();
        var query = rawQuery.ToLowerInvariant();
        // An exact command match also passes the containment check below, so it gets at least 1000
        // + 200 = 1200, and an exact alias match at least 900 + 180 = 1080.
        if (item.Command.Equals(rawQuery, StringComparison.OrdinalIgnoreCase)) score += 1000;
        if (item.Alias.Equals(rawQuery, StringComparison.OrdinalIgnoreCase)) score += 900;
        if (item.Command.Contains(query, StringComparison.OrdinalIgnoreCase)) score += 200;
        if (item.Alias.Contains(query, StringComparison.OrdinalIgnoreCase)) score += 180;
        if (item.Category.Contains(query, StringComparison.OrdinalIgnoreCase)) score += 120;
        foreach (var part in parts)
        {
            // Each token adds 25 when found and 45 for each expansion found, e.g. a token that
            // occurs along with all three of its expansions adds 25 + 3 × 45 = 160.
            if (haystack.Contains(part, StringComparison.OrdinalIgnoreCase)) score += 25;
            foreach (var expanded in SemanticExpansion(part))
                if (haystack.Contains(expanded, StringComparison.OrdinalIgnoreCase)) score += 45;
        }

        // These checks test substrings of the whole lowercased query, so one query can trigger
        // several families and a longer word containing a keyword triggers it too.
        if (ContainsAny(query, "pintu", "door"))
        {
            score += ArchitecturalFamilyScore(item, "door");
            // The extra 140 needs the query to be exactly one keyword and the alias to equal one
            // listed value with the same casing.
            if ((query == "pintu" || query == "door") && item.Alias is "AD" or "AD2") score += 140;
        }
        if (ContainsAny(query, "tingkap", "window"))
        {
            score += ArchitecturalFamilyScore(item, "window");
            if ((query == "tingkap" || query == "window") && item.Alias is "AW" or "AW2" or "WD" or "WD2") score += 140;
        }
        if (ContainsAny(query, "dinding", "wall")) score += ArchitecturalFamilyScore(item, "wall");
        if (ContainsAny(query, "tiang", "column")) score += ArchitecturalFamilyScore(item, "column");
        if (ContainsAny(query, "tangga", "stair")) score += ArchitecturalFamilyScore(item, "stair");
        if (ContainsAny(query, "dimensi", "dimension", "ukuran")) score += ArchitecturalFamilyScore(item, "dimension");
        if (ContainsAny(query, "luas", "area", "keluasan")) score += ArchitecturalFamilyScore(item, "area");
        if (ContainsAny(query, "keliling", "perimeter")) score += ArchitecturalFamilyScore(item, "perimeter");
        if (ContainsAny(query, "lapisan", "layer")) score += ArchitecturalFamilyScore(item, "layer");
        if (ContainsAny(query, "teks", "text", "label")) score += ArchitecturalFamilyScore(item, "text");
        if (ContainsAny(query, "semak", "check", "betulkan", "correct", "clean")) score += ArchitecturalFamilyScore(item, "check");
        if (ContainsAny(query, "rumah", "house", "pelan", "plan")) score += ArchitecturalFamilyScore(item, "architectural");
        // Rating is clamped to 0..5, so it adds at most 5.
        score += Math.Clamp(item.Rating, 0, 5);
        return score;
    }

    /// <summary>
    /// Returns a fixed bonus for the family when the lowercased command holds a family substring,
    /// the lowercased alias is in the listed set or has the listed prefix, or the joined category,
    /// description and tags hold a listed term; unknown families give 0.
    /// </summary>
    private static int ArchitecturalFamilyScore(YqArchCommandInfo item, string family)
    {
        var command = item.Command.ToLowerInvariant();
        var alias = item.Alias.ToLowerInvariant();
        var metadata = string.Join(' ', item.Category, item.Description, string.Join(' ', item.Tags)).ToLowerInvariant();
        return family switch
        {
            "door" => command.Contains("door") || command.Contains("hole_door") || alias is "ad" or "ad2" or "adt" or "adt2" ? 90 : 0,
            "window" => command.Contains("win") || command.Contains("window") || command.Contains("cornerwindow") || alias is "aw" or "aw2" or "wd" or "wd2" or "wdz" ? 90 : 0,
            "wall" => command.Contains("wall") || command.Contains("line2wall") || alias is "ww" or "tw" or "xww" ? 90 : 0,
            "column" => command.Contains("column") || alias.StartsWith("zz", StringComparison.OrdinalIgnoreCase) ? 85 : 0,
            "stair" => command.Contains("stair") || alias.StartsWith("lt", StringComparison.OrdinalIgnoreCase) ? 85 : 0,
            "dimension" => command.Contains("dim") || ContainsAny(metadata, "尺寸", "标注") ? 90 : 0,
            "area" => command.Contains("area") || command.Contains("sumarea") || metadata.Contains("面积") ? 80 : 0,
            "perimeter" => command.Contains("perimeter") || command.Contains("calc_perimeter") || metadata.Contains("周长") ? 80 : 0,
            "layer" => command.Contains("layer") || metadata.Contains("图层") ? 70 : 0,
            "text" => command.Contains("text") || metadata.Contains("文字") ? 70 : 0,
            "check" => command.Contains("check") || command.Contains("clean") || command.Contains("union") || ContainsAny(metadata, "检查", "修正") ? 85 : 0,
            "architectural" => ContainsAny(metadata, "建筑", "构件", "墙柱", "门窗", "标注", "装饰", "建筑符号") ? 35 : 0,
            _ => 0
        };
    }

    /// <summary>
    /// Maps a token to extra search terms; any other token maps to an empty list and adds nothing.
    /// </summary>
    private static IEnumerable<string> SemanticExpansion(string token) => token switch
    {
        "pintu" => ["door", "门窗", "门"],
        "tingkap" => ["window", "窗", "门窗"],
        "dinding" => ["wall", "墙"],
        "tiang" => ["column", "柱"],
        "tangga" => ["stair", "楼梯"],
        "dimensi" => ["dimension", "dim", "尺寸", "标注"],
        "ukuran" => ["dimension", "尺寸", "标注"],
        "luas" => ["area", "面积"],
        "keluasan" => ["area", "面积"],
        "keliling" => ["perimeter", "周长"],
        "lapisan" => ["layer", "图层"],
        "teks" => ["text", "文字"],
        "bilik" => ["room", "space", "area", "wall"],
        "rumah" => ["building", "architectural", "wall", "door", "window"],
        "pelan" => ["plan", "wall", "door", "window", "dimension"],
        _ => []
    };

    /// <summary>
    /// True when any needle occurs as a substring, ignoring case.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
        => needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));
}
