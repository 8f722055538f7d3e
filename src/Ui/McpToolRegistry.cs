/*
 * Builds a fixed catalog of MCP tools for the UI and runs them by reflection. The static
 * constructor first builds the spec table, then collects the public static methods of
 * AutoCadMcpTools keyed by their McpServerTool name, and joins the two by name, ignoring case.
 * Invoke fills a bound method's parameters: the bridge by type, the rest from a JSON object by
 * parameter name. AtomicJobReader separately turns a job manager's private job dictionary into
 * plain summaries and returns an empty list when anything fails.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;

namespace AutocadMcpAi.Ui;

/// <summary>Maklumat seorang pengawal MCP, cermin daripada AutoCadMcpTools.</summary>
public sealed class McpToolInfo
{
    /// <summary>
    /// Matched against the McpServerTool attribute name, ignoring case, so this spelling decides
    /// which method is bound.
    /// </summary>
    public required string Name { get; init; }
    public required string Group { get; init; }
    /// <summary>"both" atau "desktop".</summary>
    public required string Side { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Taken from the spec table for display; Invoke never reads it and uses ClrParameters instead.
    /// </summary>
    public required ParamSpec[] Parameters { get; init; }
    /// <summary>
    /// Null when no attribute name matched; Invoke refuses to run such a tool.
    /// </summary>
    public MethodInfo? Method { get; init; }
    /// <summary>Ralat pengikatan (kaedah tidak dijumpai).
    /// null jika berjaya diikat.</summary>
    public string? BindingError { get; init; }
    /// <summary>Senarai parameter CLR kaedah yang diikat.</summary>
    public ParameterInfo[] ClrParameters { get; init; } = Array.Empty<ParameterInfo>();
}

/// <summary>
/// Senarai pengawal MCP daripada AutoCadMcpTools beserta <see cref="MethodInfo"/>
/// yang mengendalikan setiap satu (diambil daripada metadata [McpServerTool]/[Description]).
/// </summary>
public static class McpToolRegistry
{
    /// <summary>
    /// Keyed by attribute name, ignoring case; if two methods share a name, the later one in
    /// reflection order overwrites the earlier.
    /// </summary>
    private static readonly Dictionary<string, MethodInfo> Methods;
    /// <summary>
    /// The order of entries here is the order of All and of anything the UI lists from it.
    /// </summary>
    private static readonly (string Name, string Group, string Side, ParamSpec[] Params)[] Specs;

    /// <summary>
    /// Holds exactly one entry per spec, unbound ones included, so a typo in a spec name still
    /// shows as a tool with a BindingError.
    /// </summary>
    public static IReadOnlyList<McpToolInfo> All { get; }

    /// <summary>
    /// Runs once, before the first use of any member. Specs must exist before the projection below
    /// reads them.
    /// </summary>
    static McpToolRegistry()
    {
        Specs = BuildSpecs();
        Methods = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in typeof(AutoCadMcpTools).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            // Methods with no attribute, or with a null or empty Name, are skipped, so they can
            // never be bound or reported.
            var attr = m.GetCustomAttribute<McpServerToolAttribute>()?.Name;
            if (!string.IsNullOrEmpty(attr)) Methods[attr] = m;
        }

        All = Specs.Select(s =>
        {
            // A miss leaves method null, which sets the placeholder description, the empty
            // ClrParameters and the BindingError below.
            Methods.TryGetValue(s.Name, out var method);
            return new McpToolInfo
            {
                Name = s.Name,
                Group = s.Group,
                Side = s.Side,
                Description = method is not null
                    ? method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "(tiada perihalan)"
                    : "(alat tidak dijumpai dalam McpTools.cs)",
                Parameters = s.Params,
                Method = method,
                ClrParameters = (method?.GetParameters() ?? Array.Empty<ParameterInfo>()),
                BindingError = method is null
                    ? $"Kaedah untuk '{s.Name}' tidak dijumpai dalam {nameof(AutoCadMcpTools)}."
                    : null,
            };
        }).ToArray();
    }

    /// <summary>
    /// Linear scan that returns null for an unknown name; with duplicate spec names only the first
    /// is found.
    /// </summary>
    public static McpToolInfo? Find(string name) =>
        All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pemeriksaan pendawaian: pengawal yang ditakrif oleh pelayan tetapi tiada dalam
    /// senarai, dan pengawal dalam senarai yang tiada kaedah.
    /// </summary>
    public static object Diagnose()
    {
        // Compares both sides by name, ignoring case, in the same way binding does.
        var registered = All.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Lists server methods that no spec references, sorted so the report is stable.
        var missingRegistry = Methods.Keys.Where(k => !registered.Contains(k)).OrderBy(k => k).ToArray();
        var unbound = All.Where(t => t.Method is null).Select(t => t.Name).ToArray();
        // With all 24 specs bound, this reports registry = 24, bound = 24 and two empty arrays.
        return new { registry = All.Count, bound = All.Count(t => t.Method is not null), missingRegistry, unbound };
    }

    /// <summary>
    /// Memanggil kaedah C# tool ini melalui reflection pada kaedah yang sama yang
    /// dieksport sebagai pengawal MCP. BridgeService diikat mengikut JENIS, nilai lain
    /// diambil daripada argumen JSON mengikut nama parameter.
    /// </summary>
    public static object? Invoke(McpToolInfo tool, JsonObject args, BridgeService bridge)
    {
        // Raises the recorded binding message, so callers see which name failed to bind.
        if (tool.Method is null)
            throw new InvalidOperationException(tool.BindingError ?? "tool not bound");

        var ps = tool.ClrParameters;
        var callArgs = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            var p = ps[i];
            // The bridge is matched by type, so that parameter can have any name and is never read
            // from the JSON.
            if (p.ParameterType == typeof(BridgeService)) { callArgs[i] = bridge; continue; }

            JsonNode? node = args[p.Name];
            if (node is null && args.TryGetPropertyValue(p.Name, out var rawNode)) node = rawNode;
            // Both a missing key and an explicit JSON null reach this branch.
            if (node is null)
            {
                // A declared default wins. Otherwise reference types and Nullable<T> get null, and
                // a plain value type such as an int without a default makes the call fail.
                if (p.HasDefaultValue) { callArgs[i] = p.DefaultValue; continue; }
                if (!p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) is not null)
                { callArgs[i] = null; continue; }
                throw new ArgumentException($"Parameter '{p.Name}' diperlukan.");
            }

            // Matching is by exact CLR parameter name, so a JSON key that differs in case or
            // spelling is treated as absent.
            callArgs[i] = ConvertNode(node, p.ParameterType, p.Name);
        }
        // A static call, so the target is null; exceptions thrown inside the tool arrive wrapped
        // in TargetInvocationException.
        return tool.Method.Invoke(null, callArgs);
    }

    private static object? ConvertNode(JsonNode node, Type target, string name)
    {
        try
        {
            // GetValue needs a value node of a matching kind: a JSON string "5" for an int, or an
            // array for a string, throws and is rewrapped below.
            if (target == typeof(string)) return node.GetValue<string>();
            if (target == typeof(bool)) return node.GetValue<bool>();
            if (target == typeof(int)) return node.GetValue<int>();
            if (target == typeof(long)) return node.GetValue<long>();
            if (target == typeof(double)) return node.GetValue<double>();
            if (target == typeof(decimal)) return node.GetValue<decimal>();
            // array/object/enum/lainnya komposit.
            return JsonSerializer.Deserialize(node, target);
        }
        catch (Exception ex)
        {
            // Only the inner message is kept in the new ArgumentException, so every conversion
            // failure surfaces as a parameter error.
            throw new ArgumentException($"Parameter '{name}' tidak sepadan dengan jenis {target.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Each tuple holds the tool name, a UI group label, the side, and ParamSpecs built from a
    /// parameter name, a JSON type word, a boolean flag and a description. Parameter names here are
    /// display data and are not checked against the CLR signature.
    /// </summary>
    private static (string Name, string Group, string Side, ParamSpec[] Params)[] BuildSpecs() =>
    [
        // Asas
        ("autocad_status", "AutoCAD", "both", []),
        ("send_autocad_command", "AutoCAD", "desktop", [
            new("command", "string", true, "Satu arahan asli ringkas, cth. CIRCLE 0,0 1000."),
        ]),
        ("zoom_extents", "AutoCAD", "desktop", []),
        ("cad_verify_drawing", "AutoCAD", "both", [
            new("professional", "boolean", false, "Guna peraturan pengesahan profesional."),
        ]),
        ("autocad_eval", "AutoCAD", "desktop", [
            new("lisp", "string", true, "Kod AutoLISP untuk dinilai."),
            new("timeout_seconds", "number", false, "Masa tunggu dalam saat (lalai 30)."),
        ]),
        ("autocad_command_protocol", "AutoCAD", "both", [
            new("command", "string", false, "Nama arahan, cth. TEXT atau RECTANG."),
        ]),
        ("autocad_command_library", "AutoCAD", "both", [
            new("query", "string", false, "Teks carian, cth. circle."),
            new("limit", "number", false, "Bilangan hasil (1-200)."),
        ]),

        // CAD
        ("cad_plan", "CAD", "both", [
            new("intent", "string", true, "Niat CAD dalam bahasa semula jadi."),
            new("professional", "boolean", false, "Utamakan lapisan profesional."),
        ]),
        ("cad_compile_plan", "CAD", "both", [
            new("plan", "string", true, "JSON pelan, cth. {\"plan\":[...]}."),
            new("name", "string", false, "Nama kerja."),
            new("dry_run", "boolean", false, "true = kompil sahaja dan pulangkan LISP."),
        ]),
        ("cad_capabilities", "CAD", "both", []),
        ("cad_source_status", "CAD", "both", []),
        ("cad_apply_professional_layers", "CAD", "desktop", []),
        ("cad_execute_workflow", "CAD", "desktop", [
            new("intent", "string", true, "Niat CAD."),
            new("task", "string", false, "Tugasan aliran kerja."),
        ]),
        ("start_cad_drawing_job", "Jobs", "both", [
            new("name", "string", true, "Nama kerja."),
            new("operations", "array", true, "Operasi atomik berurutan (JSON array)."),
        ]),
        ("get_cad_drawing_job_status", "Jobs", "both", [
            new("job_id", "string", true, "ID kerja."),
        ]),

        // Knowledge (YQArch + sumber rasmi)
        ("yqarch_status", "YQArch", "both", []),
        ("yqarch_search", "YQArch", "both", [
            new("query", "string", true, "Pertanyaan."),
            new("limit", "number", false, "Bilangan padanan."),
        ]),
        ("yqarch_help", "YQArch", "both", [
            new("command_or_alias", "string", true, "Nama atau alias YQArch."),
        ]),
        ("yqarch_execute", "YQArch", "desktop", [
            new("command_or_alias", "string", true, "Nama atau alias YQArch."),
            new("ensure_loaded", "boolean", false, "Pastikan YQArch dimuatkan dahulu."),
        ]),
        ("yqarch_bootstrap", "YQArch", "desktop", []),
        ("yqarch_find_resource", "YQArch", "both", [
            new("query", "string", true, "Pertanyaan sumber."),
            new("limit", "number", false, "Bilangan hasil."),
        ]),
        ("yqarch_house_recipe", "YQArch", "both", [
            new("width_mm", "number", false, "Lebar rumah (mm).")
            , new("depth_mm", "number", false, "Kedalaman rumah (mm)."),
        ]),
        ("yqarch_build_house_3bed", "YQArch", "both", [
            new("width_mm", "number", false, "Lebar (mm)."),
        ]),
        ("yqarch_build_house_3bed_staged", "YQArch", "desktop", [
            new("phase", "string", true, "Fasa: prepare, walls, openings, dimensions, labels, finish."),
            new("step", "number", false, "Indeks langkah (0 = pertama)."),
        ]),
    ];
}

/// <summary>
/// Membaca keadaan jobs atom daripada pengurus kerja melalui reflection (medan _jobs).
/// Kegagalan pembacaan tidak memecahkan UI — ia memulangkan senarai kosong.
/// </summary>
public static class AtomicJobReader
{
    /// <summary>
    /// GetField on the runtime type with NonPublic finds only a field declared on that exact type,
    /// not one inherited from a base class. Entries come out in the dictionary's own enumeration
    /// order.
    /// </summary>
    public static IReadOnlyList<object> ListRecent(object manager)
    {
        try
        {
            var field = manager.GetType().GetField("_jobs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // A missing field, a null value or a value that is not an IDictionary all give an
            // empty result rather than an error.
            if (field?.GetValue(manager) is not System.Collections.IDictionary dict) return Array.Empty<object>();
            var list = new List<object>();
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                var j = entry.Value;
                if (j is null) continue;
                string status = "UNKNOWN"; string name = ""; int total = 0;
                // Failures are handled per job, so one bad job keeps its default values instead of
                // dropping the whole list.
                try
                {
                    var t = j.GetType();
                    status = t.GetProperty("Status")?.GetValue(j)?.ToString() ?? "UNKNOWN";
                    name = t.GetProperty("Name")?.GetValue(j)?.ToString() ?? "";
                    // Unboxing through int? accepts only an int or null. A long value throws and
                    // is caught, leaving total at 0 while status and name keep what was already
                    // read.
                    total = (int?)t.GetProperty("TotalOperations")?.GetValue(j) ?? 0;
                }
                catch { }
                list.Add(new { id = entry.Key?.ToString() ?? "", name, status, total });
            }
            return list;
        }
        catch { return Array.Empty<object>(); }
    }
}
