/*
 * Reads the list of selectable AI sites from ai-web-targets.json beside the executable, and reads
 * and rewrites the Chrome extension's manifest.json to see or change which URLs the content script
 * runs on. Describe joins the two sources into a console table, matching a site as active when its
 * URL equals a manifest entry ignoring case. ResolveIds turns site IDs into URLs; Apply then
 * writes those URLs into both host_permissions and the first content_scripts entry and bumps the
 * version. Every path is recomputed on each access, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutocadMcpAi;

/// <summary>
/// Konfigurasi tapak AI web untuk extension Chrome.
///
/// Senarai semua tapak yang boleh dilanggan terletak di ai-web-targets.json.
/// Tapak yang benar-benar aktif ditentukan oleh chrome-extension\manifest.json:
///   - content_scripts.matches   => skrip injecksi jalan di sini
///   - host_permissions          => pelayar benarkan skrip ini berjalan di sini
///
/// Selepas tukar versi manifest, reload extension di chrome://extensions
/// dan muat semula tab AI.
/// </summary>
public static class AiSiteConfig
{
    /// <summary>
    /// One entry of the targets file's sites array; a JSON null value becomes an empty string.
    /// </summary>
    public sealed class Site
    {
        public string Id { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Url { get; init; } = string.Empty;
    }

    /// <summary>
    /// Recomputed on every access, so a chrome-extension folder created beside the executable later
    /// is picked up.
    /// </summary>
    public static string ExtensionFolder => ResolveExtensionFolder();
    public static string ManifestPath => Path.Combine(ExtensionFolder, "manifest.json");
    public static string TargetsPath => Path.Combine(AppContext.BaseDirectory, "ai-web-targets.json");

    // ---------------------------------------------------------------- baca

    public static List<Site> LoadSites()
    {
        // A missing targets file throws instead of giving an empty list; Describe and ResolveIds
        // catch it and show its message.
        if (!File.Exists(TargetsPath))
        {
            throw new FileNotFoundException("ai-web-targets.json tidak ditemui.", TargetsPath);
        }
        var list = new List<Site>();
        using var doc = JsonDocument.Parse(File.ReadAllText(TargetsPath));
        // GetProperty throws when "sites" or any id, label or url key is absent, so one malformed
        // entry fails the whole load.
        foreach (var item in doc.RootElement.GetProperty("sites").EnumerateArray())
        {
            list.Add(new Site
            {
                Id = item.GetProperty("id").GetString() ?? string.Empty,
                Label = item.GetProperty("label").GetString() ?? string.Empty,
                Url = item.GetProperty("url").GetString() ?? string.Empty,
            });
        }
        return list;
    }

    /// URL yang sedang aktif dalam manifest.json (content_scripts.matches).
    public static List<string> LoadEnabled()
    {
        var enabled = new List<string>();
        // A missing manifest counts as nothing enabled, but a manifest that is present and
        // malformed still throws from Parse.
        if (!File.Exists(ManifestPath)) return enabled;
        using var doc = JsonDocument.Parse(File.ReadAllText(ManifestPath));
        // Only the first content_scripts entry is read, the same one Apply writes; blank match
        // strings are skipped.
        if (doc.RootElement.TryGetProperty("content_scripts", out var cs)
            && cs.GetArrayLength() > 0
            && cs[0].TryGetProperty("matches", out var matches))
        {
            foreach (var m in matches.EnumerateArray())
            {
                var value = m.GetString();
                if (!string.IsNullOrWhiteSpace(value)) enabled.Add(value!);
            }
        }
        return enabled;
    }

    public static string CurrentVersion()
    {
        // The "0.0.0" fallback covers a missing file, a missing version and a null version;
        // BumpVersion turns it into "0.0.1".
        if (!File.Exists(ManifestPath)) return "0.0.0";
        using var doc = JsonDocument.Parse(File.ReadAllText(ManifestPath));
        return doc.RootElement.TryGetProperty("version", out var v)
            ? (v.GetString() ?? "0.0.0") : "0.0.0";
    }

    // ------------------------------------------------------------- tulis

    /// Naik versi secara automatik supaya chrome://extensions membaca manifest baru.
    public static string BumpVersion(string version)
    {
        // The last dot-separated part is incremented: "0.3.7" gives "0.3.8" and "1.9" gives
        // "1.10". A single part such as "5", or a non-numeric last part, falls through to the
        // fixed "0.3.1".
        var parts = version.Split('.');
        if (parts.Length >= 2 && int.TryParse(parts[^1], out var last))
        {
            parts[^1] = (last + 1).ToString();
            return string.Join('.', parts);
        }
        return "0.3.1";
    }

    /// Tulis senarai URL terpilih ke dalam content_scripts.matches + host_permissions.
    public static (bool ok, string message) Apply(IEnumerable<string> urls)
    {
        // Blank URLs are dropped and case-insensitive duplicates removed, keeping the first
        // spelling and the input order.
        var selected = urls.Where(u => !string.IsNullOrWhiteSpace(u))
                           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Both checks return before the manifest is parsed, so a rejected call never touches the
        // file.
        if (selected.Count == 0)
            return (false, "Tiada tapak dipilih. Pilih sekurang-kurangnya satu.");
        if (!File.Exists(ManifestPath))
            return (false, "manifest.json extension tidak ditemui di " + ExtensionFolder);

        try
        {
            // An unparsable manifest, a non-object root, a missing content_scripts or an empty
            // content_scripts array all throw here or below and come back as the catch's failure
            // message.
            var root = JsonNode.Parse(File.ReadAllText(ManifestPath))?.AsObject()
                       ?? throw new InvalidOperationException("manifest.json tidak boleh dihurai.");
            var csNode = root["content_scripts"]?.AsArray()
                         ?? throw new InvalidOperationException("manifest.json tiada content_scripts.");

            // A new array is built for each property because a JsonNode can have only one parent;
            // assigning one array twice would throw.
            JsonArray UrlArray() => new(selected.Select(u => (JsonNode)JsonValue.Create(u)!).ToArray());

            root["host_permissions"] = UrlArray();
            csNode[0]!.AsObject()["matches"] = UrlArray();
            // The version is read again from disk, so each successful save bumps the stored value
            // once.
            root["version"] = BumpVersion(CurrentVersion());

            // The whole file is rewritten indented, keeping the other properties;
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(
                ManifestPath,
                root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));

            return (true, $"Disimpan: {selected.Count} tapak AI, versi extension {root["version"]}.");
        }
        catch (Exception ex)
        {
            return (false, "Gagal menulis manifest: " + ex.Message);
        }
    }

    // ------------------------------------------------------------- CLI

    public static string Describe()
    {
        var sb = new StringBuilder();
        sb.AppendLine("AutoCAD MCP Bridge - tapak AI web");
        sb.AppendLine("Manifest : " + ManifestPath);
        sb.AppendLine("Versi    : " + CurrentVersion());
        sb.AppendLine();

        var enabled = LoadEnabled();
        List<Site> sites;
        // If the targets file cannot be loaded, the output stops after the header with the error
        // line.
        try { sites = LoadSites(); }
        catch (Exception ex)
        {
            sb.AppendLine("RALAT: " + ex.Message);
            return sb.ToString();
        }

        sb.AppendLine("ID            AKTIF  TAPAK");
        foreach (var site in sites)
        {
            bool on = enabled.Any(e => string.Equals(e, site.Url, StringComparison.OrdinalIgnoreCase));
            // The ID is padded to 13 characters and the active column to 6, lining up under the
            // header row.
            sb.AppendLine($"{site.Id,-13} {(on ? "  YA " : " tidak"),-6} {site.Label}  {site.Url}");
        }

        // Manifest URLs that match no listed site, such as ones edited in by hand, are listed
        // separately so they are not hidden.
        var extras = enabled.Where(e => sites.All(s => !string.Equals(s.Url, e, StringComparison.OrdinalIgnoreCase))).ToList();
        if (extras.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("URL aktif yang tiada dalam ai-web-targets.json:");
            foreach (var e in extras) sb.AppendLine("  " + e);
        }

        sb.AppendLine();
        sb.AppendLine("Tukar pilihan:  Autocad_MCP_Ai.exe --set-ai-sites gemini,chatgpt,claude");
        sb.AppendLine("Selepas itu    : Reload di chrome://extensions, kemudian Ctrl+R pada tab AI.");
        return sb.ToString();
    }

    /// Terjemah ID yang dibaca daripada ai-web-targets.json (sumber tunggal)
    /// kepada URL. Urutan ID dikekalkan; ID yang tidak sah melaporkan ralat
    /// dengan senarai ID yang dijangka.
    public static (bool ok, List<string> urls, string error) ResolveIds(IEnumerable<string> ids)
    {
        List<Site> sites;
        try { sites = LoadSites(); }
        catch (Exception ex) { return (false, new List<string>(), ex.Message); }

        var urls = new List<string>();
        var unknown = new List<string>();
        foreach (var raw in ids)
        {
            // Trimming and skipping empties lets a comma-split input like "gemini, ,claude" give
            // two IDs; repeated IDs give repeated URLs, which Apply later removes.
            var id = raw.Trim();
            if (id.Length == 0) continue;
            // IDs match ignoring case, and the first site wins if the file repeats an ID.
            var site = sites.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            if (site is null) unknown.Add(id);
            else urls.Add(site.Url);
        }
        // The URLs that did resolve are still returned, but ok is false so callers should not
        // apply them.
        if (unknown.Count > 0)
        {
            return (false, urls,
                "ID tapak tidak dikenali: " + string.Join(", ", unknown) + Environment.NewLine +
                "ID yang sah: " + string.Join(", ", sites.Select(s => s.Id)));
        }
        return (true, urls, string.Empty);
    }

    // -------------------------------------------------------------- util

    public static string ResolveExtensionFolder()
    {
        // The folder beside the executable is preferred; otherwise the parent-level path is
        // returned without checking it exists, which the manifest readers and Apply handle as a
        // missing file.
        var direct = Path.Combine(AppContext.BaseDirectory, "chrome-extension");
        if (Directory.Exists(direct)) return Path.GetFullPath(direct);
        // Jika tiada di sini, cuba folder induk
        var sibling = Path.Combine(AppContext.BaseDirectory, "..", "chrome-extension");
        return Path.GetFullPath(sibling);
    }
}
