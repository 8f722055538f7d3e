using System.Text.Json;
using System.Text.RegularExpressions;

namespace AutocadMcpAi.Tests;

/// <summary>The lang files against the keys the code looks up and against English's placeholders.</summary>
public sealed class LocalizationTests
{
    private static readonly string Src = Path.Combine(TestHost.Root, "src");

    private static Dictionary<string, string> Read(string code) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(Src, "lang", code + ".json")))!;

    private static string[] Placeholders(string text) =>
        Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(v => v).ToArray();

    private static IEnumerable<string> CodeLines() =>
        Directory.GetFiles(Src, "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar))
            .SelectMany(File.ReadLines);

    [Fact]
    public void EveryKeyTheCodeUsesIsInEnglishWithPlaceholdersWhereItFormats()
    {
        // Keys are the dotted literals on lines that look text up: Localization.T(...), the
        // Localized(...) menu items and the section title tuples.
        var used = new SortedSet<string>();
        var formatted = new SortedSet<string>();
        var plain = new SortedSet<string>();
        foreach (var line in CodeLines().Where(l => l.Contains("Localization.T(") || l.Contains("Localized") || l.Contains("Group(), \"")))
        {
            foreach (Match m in Regex.Matches(line, "\"([a-z]+(?:\\.[A-Za-z0-9]+)+)\"")) used.Add(m.Groups[1].Value);
            foreach (Match m in Regex.Matches(line, "Localization\\.T\\(\"([\\w.]+)\"(.)")) (m.Groups[2].Value == "," ? formatted : plain).Add(m.Groups[1].Value);
        }
        var en = Read("en");
        Assert.True(used.Count > 150, "keys found: " + used.Count);
        Assert.Empty(used.Where(k => !en.ContainsKey(k)));
        // Text formatted with arguments shows them; text looked up without arguments shows no "{0}".
        Assert.Empty(formatted.Where(k => Placeholders(en[k]).Length == 0));
        Assert.Empty(plain.Except(formatted).Where(k => Placeholders(en[k]).Length > 0));
    }

    [Fact]
    public void EveryLanguageParsesAndKeepsEnglishPlaceholders()
    {
        var en = Read("en");
        foreach (var lang in Localization.Languages)
        {
            var table = Read(lang.Code);
            foreach (var (key, text) in table)
                Assert.True(en.TryGetValue(key, out var english) && Placeholders(english).SequenceEqual(Placeholders(text)), lang.Code + ": " + key);
        }
    }
}
