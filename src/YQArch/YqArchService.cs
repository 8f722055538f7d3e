/*
 * Wraps an AutoCAD adapter and the command catalog to report runtime status, search and run
 * catalog commands, load the runtime and list drawing and slide resources from its sys folder. The
 * catalog path is fixed at construction, while the catalog itself loads on first use of Catalog.
 * Whether the runtime is loaded is learned by sending a LISP form that writes a temp file and
 * polling for that file. BootstrapRuntime and Execute both build on this probe, and the sys folder
 * is looked up again on each call that needs it.
 */
using AutocadMcpAi.AutoCAD;
using System.Text;

namespace AutocadMcpAi.YQArch;

public sealed class YqArchService
{
    private readonly IAutoCadAdapter _adapter;
    private readonly string _catalogPath;
    /// <summary>
    /// Stays null until Catalog is first read; a failed load leaves it null, so the next read
    /// retries Load.
    /// </summary>
    private YqArchCatalog? _catalog;

    public YqArchService(IAutoCadAdapter adapter)
    {
        _adapter = adapter;
        _catalogPath = ResolveCatalogPath();
    }

    public YqArchCatalog Catalog => _catalog ??= YqArchCatalog.Load(_catalogPath);

    public object Status(bool probeLoaded)
    {
        var sys = ResolveSysPath();
        // Stays empty when no sys folder is found; otherwise maps each expected runtime file name
        // to whether it exists.
        var files = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (sys is not null)
        {
            foreach (var file in new[] { "yqarch.vlx", "yqarch.dll", "yqpanel.lsp", "yqstart.lsp", "yqshortcut.txt" })
                files[file] = File.Exists(Path.Combine(sys, file));
        }

        var autocad = false;
        string connection;
        try
        {
            // Any exception from the adapter counts as disconnected, and its message goes into the
            // reported connection text.
            connection = _adapter.GetConnectionStatus();
            autocad = true;
        }
        catch (Exception ex)
        {
            connection = "DISCONNECTED | " + ex.Message;
        }

        var loaded = "NOT_PROBED";
        // Probing sends LISP and can wait about 3 seconds, so it runs only on request, after the
        // adapter answered, and when a sys folder exists.
        if (probeLoaded && autocad && sys is not null) loaded = ProbeLoaded();
        // Reading command_count loads the catalog if needed; a failed load reports 0 instead of
        // throwing.
        return new
        {
            yqarch_sys_path = sys,
            sys_found = sys is not null,
            catalog_path = _catalogPath,
            catalog_found = File.Exists(_catalogPath),
            command_count = SafeCommandCount(),
            runtime_files = files,
            autocad_connection = connection,
            runtime_loaded = loaded
        };
    }

    public IReadOnlyList<YqArchCommandInfo> Search(string query, int limit) => Catalog.Search(query, limit).ToList();
    public YqArchCommandInfo? Help(string commandOrAlias) => Catalog.Resolve(commandOrAlias);

    public string Execute(string commandOrAlias, IReadOnlyList<string>? inputSequence, bool ensureLoaded)
    {
        var item = Catalog.Resolve(commandOrAlias)
            ?? throw new InvalidOperationException($"Unknown YQArch command/alias '{commandOrAlias}'. Use yqarch_search or yqarch_help first.");
        // When the probe does not report LOADED, the runtime is bootstrapped and the status line
        // appended by BootstrapRuntime decides whether to continue.
        if (ensureLoaded && !ProbeLoaded().Equals("LOADED", StringComparison.OrdinalIgnoreCase))
        {
            var bootstrap = BootstrapRuntime();
            if (!bootstrap.Contains("YQARCH_BOOTSTRAP_STATUS=LOADED", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("YQArch could not be loaded into AutoCAD. " + bootstrap);
        }

        var sequence = inputSequence ?? [];
        // Each value is one prompt answer, so carriage returns, line feeds and NUL are rejected
        // before anything is sent.
        foreach (var value in sequence)
            if (value.Contains('\r') || value.Contains('\n') || value.Contains('\0'))
                throw new ArgumentException("input_sequence values must be single AutoCAD prompt answers (no embedded newlines).", nameof(inputSequence));
        // The line is the command followed by its answers separated by spaces and always ends in a
        // space: command LT with answers ["100","200"] gives "LT 100 200 ", and with no answers
        // "LT ".
        var builder = new StringBuilder(item.Command.Trim());
        if (sequence.Count > 0)
        {
            builder.Append(' ');
            for (var i = 0; i < sequence.Count; i++)
            {
                if (i > 0) builder.Append(' ');
                builder.Append(sequence[i]);
            }
        }
        builder.Append(' ');

        var output = _adapter.Execute(builder.ToString());
        // Header lines naming the resolved entry come before the adapter's output.
        return $"YQARCH_COMMAND={item.Command}\nALIAS={item.Alias}\nCATEGORY={item.Category}\n{output}";
    }

    public string BootstrapRuntime()
    {
        // Needs a sys folder with yqarch.vlx in it; yqpanel.lsp is loaded only when present.
        var sys = ResolveSysPath() ?? throw new InvalidOperationException("YQARCH_SYS_PATH is not configured and no YQArch sys folder was found.");
        var vlx = Path.Combine(sys, "yqarch.vlx");
        var panel = Path.Combine(sys, "yqpanel.lsp");
        if (!File.Exists(vlx)) throw new FileNotFoundException("YQArch runtime yqarch.vlx was not found.", vlx);
        // One progn loads the runtime, then the panel if found, then prints a marker; paths go
        // through ToLispPath so they hold up as LISP string literals.
        var lisp = $$"""(progn (load "{{ToLispPath(vlx)}}") {{(File.Exists(panel) ? $"(load \"{ToLispPath(panel)}\") " : string.Empty)}}(princ "\nYQARCH_MCP_BOOTSTRAPPED"))""";
        // The form is sent without waiting and WaitForLoaded then polls; the returned text ends
        // with the status line that Execute checks for LOADED.
        var output = _adapter.ExecuteNoWait(lisp);
        var loaded = WaitForLoaded();
        return output + "\nYQARCH_BOOTSTRAP_STATUS=" + loaded;
    }

    public IReadOnlyList<object> FindResources(string query, int limit)
    {
        var sys = ResolveSysPath() ?? throw new InvalidOperationException("YQARCH_SYS_PATH is not configured and no YQArch sys folder was found.");
        // Limit is clamped to 1..100; an empty query matches every resource file.
        limit = Math.Clamp(limit, 1, 100);
        query = (query ?? string.Empty).Trim();
        var roots = new[] { sys };
        var list = new List<object>();
        foreach (var root in roots)
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(IsResourceFile))
            {
                // The query is tested against the file name or the path relative to sys with
                // forward slashes, ignoring case, and the walk stops as soon as limit entries are
                // collected.
                var rel = Path.GetRelativePath(sys, file).Replace('\\', '/');
                var name = Path.GetFileName(file);
                if (!string.IsNullOrWhiteSpace(query) && !name.Contains(query, StringComparison.OrdinalIgnoreCase) && !rel.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(new { file = name, type = Path.GetExtension(file).TrimStart('.').ToLowerInvariant(), path = rel, bytes = new FileInfo(file).Length });
                if (list.Count >= limit) return list;
            }
        return list;
    }

    private int SafeCommandCount()
    {
        // Any load error becomes 0 so Status can still report.
        try { return Catalog.Commands.Count; } catch { return 0; }
    }

    private string WaitForLoaded()
    {
        // Polls every 150 ms until a probe says LOADED or 4 seconds pass; each probe may itself
        // wait 3 seconds, so one started just before the deadline stretches the total to about 7
        // seconds, and the last result, such as NOT_LOADED, UNKNOWN or PROBE_FAILED text, is
        // returned.
        var deadline = DateTime.UtcNow.AddSeconds(4);
        var last = "UNKNOWN";
        while (DateTime.UtcNow < deadline)
        {
            last = ProbeLoaded();
            if (last.Equals("LOADED", StringComparison.OrdinalIgnoreCase)) return last;
            Thread.Sleep(150);
        }
        return last;
    }

    private string ProbeLoaded()
    {
        // A new GUID per call gives each probe its own temp file.
        var id = Guid.NewGuid().ToString("N");
        var temp = Path.Combine(Path.GetTempPath(), "autocad_yqarch_probe_" + id + ".txt");
        try
        {
            File.Delete(temp);
            var path = ToLispPath(temp);
            // The form writes LOADED when the symbol c:yq_about has a non-nil value, otherwise
            // NOT_LOADED.
            var lisp = $$"""(progn (setq __yq_mcp_file (open "{{path}}" "w")) (write-line (if c:yq_about "LOADED" "NOT_LOADED") __yq_mcp_file) (close __yq_mcp_file) (princ))""";
            _adapter.ExecuteNoWait(lisp);
            // Waits up to 3 seconds, checking every 100 ms for a non-empty file, and returns
            // UNKNOWN when nothing arrives.
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(temp)) { var value = File.ReadAllText(temp).Trim(); if (!string.IsNullOrWhiteSpace(value)) return value; }
                Thread.Sleep(100);
            }
            return "UNKNOWN";
        }
        catch (Exception ex) { return "PROBE_FAILED | " + ex.Message; }
        finally { try { File.Delete(temp); } catch { } }
    }

    private static bool IsResourceFile(string path)
    {
        var ext = Path.GetExtension(path);
        // Only .dwg, .sld and .sldd files count, compared case-insensitively.
        return ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase) || ext.Equals(".sld", StringComparison.OrdinalIgnoreCase) || ext.Equals(".sldd", StringComparison.OrdinalIgnoreCase);
    }

    public string? ResolveSysPath()
    {
        // YQARCH_SYS_PATH wins when it names a valid sys folder; otherwise the first valid folder
        // among the app-relative and Program Files candidates is used, or null when none
        // qualifies.
        var env = Environment.GetEnvironmentVariable("YQARCH_SYS_PATH");
        if (IsSysPath(env)) return Path.GetFullPath(env!);
        var baseDir = AppContext.BaseDirectory;
        return new[]
        {
            Path.Combine(baseDir, "YQArch", "sys"),
            Path.Combine(baseDir, "third_party", "YQArch", "sys"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "YQArch", "sys"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "YQArch", "sys")
        }.FirstOrDefault(IsSysPath);
    }

    private static string ResolveCatalogPath()
    {
        var env = Environment.GetEnvironmentVariable("YQARCH_CATALOG_PATH");
        // The variable is used only if its file exists; the last fallback goes four levels above
        // the base directory and is returned even when no file is there, so Load then throws
        // FileNotFoundException.
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return Path.GetFullPath(env);
        var baseDir = AppContext.BaseDirectory;
        var deployed = Path.Combine(baseDir, "third_party", "YQArch", "yqarch_catalog.json");
        if (File.Exists(deployed)) return deployed;
        return Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "third_party", "YQArch", "yqarch_catalog.json"));
    }

    /// <summary>
    /// A folder counts as sys only if it exists and holds yqarch.vlx or yqarch.dll.
    /// </summary>
    private static bool IsSysPath(string? path)
        => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && (File.Exists(Path.Combine(path, "yqarch.vlx")) || File.Exists(Path.Combine(path, "yqarch.dll")));

    /// <summary>
    /// Backslashes become forward slashes so LISP does not read them as escapes, and double quotes
    /// are escaped, e.g. C:\a\b.vlx becomes C:/a/b.vlx.
    /// </summary>
    private static string ToLispPath(string path) => path.Replace('\\', '/').Replace("\"", "\\\"");
}
