// STAND-IN: not AutoCAD. The AutoCAD stand-in's drawing (DXF-list entities, table records, system
// variables), its drawing and prompt functions, and its command line: the native commands the
// program sends (LINE CIRCLE ZOOM DIMLINEAR DIMALIGNED TEXT DIMSTYLE LAYER AUDIT REGEN) and c:NAME.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AutoCadStandIn;
public sealed partial class Lisp
{
    private static readonly string[] TableNames = { "LAYER", "STYLE", "DIMSTYLE" };
    private const string NewDrawing = "(SYSVAR \"DWGNAME\" \"Drawing1.dwg\") (SYSVAR \"CLAYER\" \"0\") (SYSVAR \"TEXTSTYLE\" \"Standard\") " +
        "(SYSVAR \"DIMSTYLE\" \"Standard\") (SYSVAR \"TEXTSIZE\" 2.5) (SYSVAR \"USERS1\" \"\") (TABLE ((0 . \"LAYER\") (2 . \"0\") (70 . 0) (62 . 7) (6 . \"Continuous\"))) " +
        "(TABLE ((0 . \"STYLE\") (2 . \"Standard\") (70 . 0) (40 . 0.0) (3 . \"txt\"))) (TABLE ((0 . \"DIMSTYLE\") (2 . \"Standard\") (70 . 0)))\n";
    private readonly Dictionary<string, object?> _sysvars = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, Cons>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Cons> _entities = new();
    private static readonly Dictionary<string, int[]> Required = new()
        { ["LINE"] = new[] { 10, 11 }, ["CIRCLE"] = new[] { 10, 40 }, ["TEXT"] = new[] { 10, 40, 1 }, ["LWPOLYLINE"] = new[] { 10 }, ["DIMENSION"] = new[] { 13, 14, 10 } };
    private Input? _in;
    private string[]? _keywords;

    public Lisp() { AddCore(); AddDrawing(); }

    public object? GetVar(string name) => _sysvars.TryGetValue(name, out var v) ? v : null;
    public object? SetVar(string name, object? value) => _sysvars[name] = value;

    /// <summary>Reads the shared drawing file: (SYSVAR n v), (TABLE t rec), (ENTITY rec), (VAR sym v).</summary>
    public void LoadDrawing(string text)
    {
        Vars.Clear(); _sysvars.Clear(); _entities.Clear(); _tables.Clear();
        foreach (var t in TableNames) _tables[t] = new(StringComparer.OrdinalIgnoreCase);
        foreach (var form in Reader.ReadAll(NewDrawing + text).OfType<Cons>())
        {
            var kind = ((Sym)form.Car!).Name;
            if (kind == "SYSVAR") _sysvars[S(Nth(form, 1))] = Nth(form, 2);
            else if (kind == "TABLE") AddRecord((Cons)Nth(form, 1)!);
            else if (kind == "ENTITY") _entities.Add((Cons)Nth(form, 1)!);
            else if (kind == "VAR") Vars[(Sym)Nth(form, 1)!] = Nth(form, 2);
        }
    }

    public string SaveDrawing()
    {
        var sb = new StringBuilder(";; AutoCadStandIn drawing (not a DWG file)\n");
        foreach (var kv in _sysvars.Where(kv => Savable(kv.Value))) sb.Append($"(SYSVAR {Str(kv.Key, true)} {Str(kv.Value, true, true)})\n");
        foreach (var rec in _tables.Values.SelectMany(t => t.Values)) sb.Append($"(TABLE {Str(rec, true, true)})\n");
        foreach (var e in _entities) sb.Append($"(ENTITY {Str(e, true, true)})\n");
        foreach (var kv in Vars.Where(kv => Savable(kv.Value))) sb.Append($"(VAR {kv.Key.Name} {Str(kv.Value, true, true)})\n");
        return sb.ToString();
    }

    private static Cons Dxf(string type, params (int Code, object Value)[] groups) =>
        (Cons)List(new object?[] { new Cons(0, type) }.Concat(groups.Select(g => (object?)new Cons(g.Code, g.Value))).ToList(), null)!;

    private static object? Group(Cons rec, int code) => (Assoc(code, rec) is Cons p) ? p.Cdr : null;

    private void AddRecord(Cons rec) => _tables[S(Group(rec, 0))][S(Group(rec, 2))] = rec;
    private void NewLayer(string name) { if (Record("LAYER", name) == null) AddRecord(Dxf("LAYER", (2, name), (70, 0), (62, 7), (6, "Continuous"))); }

    private Cons? Record(string table, string? name) =>
        name != null && _tables.TryGetValue(table, out var t) && t.TryGetValue(name, out var r) ? r : null;

    /// <summary>entmake: table records by name, entities checked for their required groups.</summary>
    private object? EntMake(object? dxf)
    {
        if (!(dxf is Cons rec) || !(Group(rec, 0) is string type)) return null;
        type = type.ToUpperInvariant();
        if (TableNames.Contains(type)) { if (!(Group(rec, 2) is string)) return null; AddRecord(rec); return dxf; }
        // Only the entity types in Required can be made; entmake of any other type, such as ARC,
        // gives nil here, unlike AutoCAD.
        if (!Required.TryGetValue(type, out var need) || need.Any(c => Assoc(c, rec) == null)) return null;
        var layer = Group(rec, 8) as string ?? (string)GetVar("CLAYER")!;
        NewLayer(layer);
        var rest = Items(rec).OfType<Cons>().Where(g => !(g.Car is int c) || (c != 0 && c != 5 && c != 8 && c != -1));
        if (type == "TEXT")
        {
            var style = Group(rec, 7) as string ?? (string)GetVar("TEXTSTYLE")!;
            if (Record("STYLE", style) == null) return null;
            rest = rest.Where(g => !Equals(g.Car, 7)).Prepend(new Cons(7, style));
        }
        _entities.Add((Cons)List(new List<object?> { new Cons(0, type), new Cons(5, (_entities.Count + 1).ToString("X")), new Cons(8, layer) }.Concat(rest).ToList(), null)!);
        return dxf;
    }

    private object? AddEntity(string type, params (int, object)[] groups) =>
        EntMake(Dxf(type, new[] { (8, (object)GetVar("CLAYER")!) }.Concat(groups).ToArray()));

    private static object Pt(double[] p) => List(p[0], p[1], p.Length > 2 ? p[2] : 0.0)!;

    private void AddDrawing()
    {
        _fn["GETVAR"] = a => GetVar(S(a[0]));
        _fn["SETVAR"] = a => SetVar(S(a[0]), a[1]);
        _fn["ENTMAKE"] = a => EntMake(a[0]);
        _fn["ENTLAST"] = a => _entities.Count == 0 ? null : new EName { Id = _entities.Count };
        _fn["ENTGET"] = a => a[0] is EName n && n.Id >= 1 && n.Id <= _entities.Count ? new Cons(new Cons(-1, n), _entities[n.Id - 1]) : null;
        _fn["SSGET"] = a =>
        {
            // Only the all-entities mode X is handled; any other mode, such as an interactive or
            // window selection, gives nil here, while AutoCAD would select. An empty result is
            // nil, as in AutoCAD.
            if (S(a[0]).TrimStart('_').ToUpperInvariant() != "X") return null;
            // Filter groups with code -4 are dropped, so AND/OR/NOT grouping and relational tests
            // are ignored and every other group must match, unlike AutoCAD's ssget, which
            // evaluates them.
            var filter = (a.Count > 1 ? Items(a[1]) : Enumerable.Empty<object?>()).OfType<Cons>().Where(f => !Equals(f.Car, -4)).ToList();
            var set = new SelSet();
            for (int i = 0; i < _entities.Count; i++)
                if (filter.All(f => Matches(Group(_entities[i], I(f.Car)), f.Cdr))) set.Items.Add(new EName { Id = i + 1 });
            return set.Items.Count == 0 ? null : set;
        };
        _fn["SSLENGTH"] = a => ((SelSet)a[0]!).Items.Count;
        _fn["SSNAME"] = a => ((SelSet)a[0]!).Items.ElementAtOrDefault(I(a[1]));
        _fn["TBLSEARCH"] = a => Record(S(a[0]).ToUpperInvariant(), S(a[1]));
        _fn["COMMAND"] = a => { RunCommandLine(new Input(a)); return null; };
        _fn["INITGET"] = a => { _keywords = a.OfType<string>().FirstOrDefault()?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); return null; };
        _fn["GETPOINT"] = a => Ask('P', a);
        _fn["GETDIST"] = _fn["GETREAL"] = a => Ask('R', a);
        _fn["GETINT"] = a => Ask('I', a);
        _fn["GETKWORD"] = a => Ask('K', a);
        _fn["GETSTRING"] = a => Ask(a.Count > 0 && !(a[0] is string) && a[0] != null ? 'L' : 'S', a);
    }

    // A filter string may list alternatives with commas; "*" matches anything.
    private static bool Matches(object? value, object? wanted) => wanted is string w
        ? value is string v && w.Split(',').Any(x => x == "*" || x.Equals(v, StringComparison.OrdinalIgnoreCase))
        : Equal(value, wanted);

    private static double[]? ParsePoint(object? v)
    {
        if (v is Cons && Items(v).All(IsNum) && Items(v).Count() >= 2) return Items(v).Select(D).ToArray();
        var parts = (v as string ?? "").Split(',');
        var nums = parts.Select(p => double.TryParse(p, NumberStyles.Float, Inv, out var d) ? d : double.NaN).ToArray();
        return parts.Length >= 2 && parts.Length <= 3 && !nums.Any(double.IsNaN) ? nums : null;
    }

    private static double? ParseReal(object? v) => IsNum(v) ? D(v)
        : double.TryParse(v as string, NumberStyles.Float, Inv, out var d) ? d : (double?)null;

    /// <summary>Prompts: P point, R real, I integer, K keyword, S word, L line. Enter or no more input
    /// gives nil; invalid input prints a message and asks again.</summary>
    private object? Ask(char kind, List<object?>? a = null)
    {
        foreach (var m in (a ?? new List<object?>()).OfType<string>()) Out.Append(m);
        var keywords = _keywords ?? new string[0]; _keywords = null;
        while (true)
        {
            var v = _in == null ? Input.End : _in.Next(this, false, kind == 'L');
            if (v == Input.End) return null;
            if (kind == 'S' || kind == 'L') return v as string ?? Str(v, false);
            if ("".Equals(v)) return null;
            var word = (v as string)?.TrimStart('_').ToUpperInvariant();
            if (keywords.FirstOrDefault(k => k.ToUpperInvariant() == word) is string kw) return kw;
            // An object snap override such as _non comes before the point itself.
            if (kind == 'P' && "NON NONE END MID INT CEN PER NEA".Split(' ').Contains(word)) continue;
            object? r = kind == 'P' ? (ParsePoint(v) is double[] p ? Pt(p) : null)
                : kind == 'R' ? ParseReal(v)
                : kind == 'I' ? (ParseReal(v) is double d && d == Math.Floor(d) ? (object)(int)d : null) : null;
            if (r != null) return r;
            Out.Append(kind == 'P' ? "\nInvalid point.\n" : kind == 'K' ? "\nInvalid option keyword.\n" : "\nRequires numeric value.\n");
        }
    }

    private double[]? Point() => ParsePoint(Ask('P'));
    private double? Real() => Ask('R') as double?;
    private string Word() => (Ask('S') as string ?? "").TrimStart('_');
    private string Option() => Word().ToUpperInvariant();

    /// <summary>Runs commands from the input until it ends; an error ends the current command only.</summary>
    public void RunCommandLine(Input input)
    {
        var saved = _in; _in = input;
        try
        {
            while (true)
            {
                try
                {
                    var token = input.Next(this, true);
                    if (token == Input.End) return;
                    if (token is string name && name.Length > 0) Command(name);
                }
                catch (Exception ex) { Out.Append("; error: ").Append(ex is LispError ? ex.Message : "bad argument type: " + ex.Message).Append('\n'); }
            }
        }
        finally { _in = saved; }
    }

    private void Command(string typed)
    {
        var name = typed.TrimStart('_', '.', '-', '\'').ToUpperInvariant();
        switch (name)
        {
            case "LINE":
                for (var p = Point(); p != null;)
                {
                    var q = Point();
                    if (q == null) break;
                    AddEntity("LINE", (10, Pt(p)), (11, Pt(q)));
                    p = q;
                }
                break;
            case "CIRCLE":
                if (Point() is double[] c && Real() is double r) AddEntity("CIRCLE", (10, Pt(c)), (40, r));
                break;
            case "ZOOM":
                Word();
                Out.Append("Regenerating model.\n");
                break;
            case "DIMLINEAR":
            case "DIMALIGNED":
                if (Point() is double[] p1 && Point() is double[] p2 && Point() is double[] p3)
                {
                    double dx = Math.Abs(p2[0] - p1[0]), dy = Math.Abs(p2[1] - p1[1]);
                    // The linear value is the larger of the X and Y extents whatever the dimension
                    // line point p3, whereas AutoCAD's DIMLINEAR picks horizontal or vertical from
                    // where p3 is placed; for example, p1 (0,0) and p2 (3,4) give 4 linear and 5
                    // aligned.
                    var value = name == "DIMALIGNED" ? Math.Sqrt(dx * dx + dy * dy) : Math.Max(dx, dy);
                    AddEntity("DIMENSION", (3, GetVar("DIMSTYLE")!), (70, name == "DIMALIGNED" ? 1 : 0), (13, Pt(p1)), (14, Pt(p2)), (10, Pt(p3)), (42, value));
                    Out.Append($"Dimension text = {Str(value, false)}\n");
                }
                break;
            case "TEXT":
                Text();
                break;
            case "DIMSTYLE": // _R name restores, _S name saves and makes current
                var option = Option();
                var styleName = Word();
                if (option == "S" && Record("DIMSTYLE", styleName) == null) AddRecord(Dxf("DIMSTYLE", (2, styleName), (70, 0)));
                if (Record("DIMSTYLE", styleName) == null || (option != "R" && option != "S")) Out.Append($"Dimension style \"{styleName}\" not found.\n");
                else SetVar("DIMSTYLE", styleName);
                break;
            case "LAYER": // _S name sets the current layer, _M name makes and sets it, _N name makes it; Enter ends
                // Only the S, M and N options are known; any other option, such as ON or OFF,
                // still consumes a name and prints the cannot-find message, unlike AutoCAD's
                // -LAYER.
                for (var o = Option(); o.Length > 0; o = Option())
                {
                    var layer = Word();
                    if (o == "M" || o == "N") NewLayer(layer);
                    if (o == "N") continue;
                    if (o == "S" && Record("LAYER", layer) == null || o != "S" && o != "M") Out.Append($"Cannot find layer \"{layer}\".\n");
                    else SetVar("CLAYER", layer);
                }
                break;
            case "AUDIT":
                Word();
                // Audit here only counts entities whose layer record is missing and reports them
                // with nothing fixed, unlike AutoCAD's AUDIT, which checks and can repair much
                // more.
                int bad = _entities.Count(e => Record("LAYER", Group(e, 8) as string) == null);
                Out.Append($"Auditing Entities: {_entities.Count} objects audited\nTotal errors found {bad} fixed 0\n");
                break;
            case "REGEN":
                Out.Append("Regenerating model.\n");
                break;
            default:
                if (Vars.TryGetValue(Sym.Of("C:" + name), out var fn) && fn is Cons lam && lam.Car == Lambda) Apply(lam, new List<object?>());
                else Out.Append($"Unknown command \"{name}\".  Press F1 for help.\n");
                break;
        }
    }

    /// <summary>-TEXT: [J justification | S style] start point, height (unless the style fixes it), rotation, text.</summary>
    private void Text()
    {
        var style = (string)GetVar("TEXTSTYLE")!;
        var just = "L";
        double[]? at;
        while (true)
        {
            _keywords = new[] { "J", "S" };
            var v = Ask('P');
            if ("J".Equals(v)) just = Option();
            else if ("S".Equals(v)) style = Word();
            else { at = ParsePoint(v); break; }
        }
        if (at == null) return;
        var fixedHeight = Record("STYLE", style) is Cons st && Group(st, 40) is object h && D(h) > 0 ? D(h) : (double?)null;
        var height = fixedHeight ?? Real() ?? D(GetVar("TEXTSIZE"));
        var rotation = Real() ?? 0.0;
        var text = Ask('L') as string ?? "";
        int horizontal = Math.Max(0, "LCR".IndexOf(just[just.Length - 1])), vertical = just.Length > 1 ? Math.Max(0, " BMT".IndexOf(just[0])) : 0;
        AddEntity("TEXT", (7, style), (10, Pt(at)), (11, Pt(at)), (40, height), (1, text), (50, rotation * Math.PI / 180), (72, horizontal), (73, vertical));
    }
}
