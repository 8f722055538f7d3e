/*
 * Turns a JSON drawing plan into AutoLISP text for AutoCAD, or into a list of errors. Compile
 * resets the per-call fields, parses the JSON, and for each op checks its fields against OpFields
 * before passing it to CompileOp. The op handlers read values through the field helpers, which
 * throw PlanException, and add AutoLISP statements through Table, Entity or Dimension. Those calls
 * also update shared state: the sets of created styles and layers, named rectangles, counters and
 * extents. Only an error-free plan has its statements packed into chunks. Every call on one
 * instance reuses these fields, so calls must not overlap.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AutocadMcpAi.CAD;

/// <summary>
/// Compiles a JSON drawing plan (the contract in <see cref="PlanCompilerBrief.Text"/>) into AutoLISP
/// chunks: entmake of literal DXF lists for entities and table records, and (command ...) for
/// dimensions and zoom. Any error rejects the whole plan, so a rejected plan yields no chunks; a
/// value that is missing or not a real number is never guessed.
/// </summary>
public sealed class PlanCompiler
{
    /// <summary>
    /// Ok is false whenever Errors is non-empty. The counts, Chunks, CharacterCount and Extents are
    /// filled only when Ok is true.
    /// </summary>
    public sealed class CompileResult
    {
        public bool Ok { get; set; }
        public List<string> Errors { get; } = new();
        public int Entities { get; set; }
        public int Layers { get; set; }
        public int TextStyles { get; set; }
        public int DimensionStyles { get; set; }
        public List<string> Chunks { get; } = new();
        public int CharacterCount { get; set; }
        /// <summary>
        /// Holds [minX, minY, maxX, maxY] over every point passed to Extend. It stays null when the
        /// plan makes no entity or dimension.
        /// </summary>
        public double[]? Extents { get; set; }
    }

    // A chunk is sent as one command-line input. A single statement longer than this still goes
    // alone in its own chunk.
    private const int MaxChunkLength = 1500;

    // The ops and the fields each accepts, exactly as the brief lists them.
    /// <summary>The ops a plan may use.</summary>
    public static IEnumerable<string> Ops => OpFields.Keys;

    /// <summary>
    /// CheckFields also uses these lists to reject unknown fields. The "op" key itself is always
    /// allowed, so "zoom" accepts nothing else.
    /// </summary>
    private static readonly Dictionary<string, string[]> OpFields = new Dictionary<string, string[]>
    {
        ["style"] = new[] { "name", "font", "widthFactor" },
        ["dimstyle"] = new[] { "name", "arrowSize", "textHeight", "textGap", "extensionLineExtend", "decimals", "scale" },
        ["layer"] = new[] { "name", "color", "linetype" },
        ["line"] = new[] { "from", "to", "layer" },
        ["polyline"] = new[] { "points", "closed", "layer" },
        ["rect"] = new[] { "at", "width", "height", "layer", "named", "relative" },
        ["wall"] = new[] { "from", "to", "thickness", "layer", "capEnds" },
        ["wallLoop"] = new[] { "points", "closed", "thickness", "layer" },
        ["circle"] = new[] { "center", "radius", "layer" },
        ["text"] = new[] { "at", "height", "text", "style", "layer", "rotation" },
        ["dimlinear"] = new[] { "from", "to", "at", "dimStyle", "style", "layer" },
        ["dimaligned"] = new[] { "from", "to", "at", "dimStyle", "style", "layer" },
        ["zoom"] = new string[0],
    };

    /// <summary>
    /// These are the only keys allowed inside a rect's "relative" object.
    /// </summary>
    private static readonly string[] RelativeFields = { "to", "edge", "gap" };

    /// <summary>
    /// Field readers throw this to report a plan mistake. Compile catches only this type and
    /// records it against the current op.
    /// </summary>
    private sealed class PlanException : Exception
    {
        public PlanException(string message) : base(message) { }
    }

    // State of one Compile call.
    private readonly List<string> _statements = new();
    /// <summary>
    /// Names are compared ignoring case, so "Dim1" satisfies a later reference to "DIM1".
    /// </summary>
    private readonly HashSet<string> _styles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _dimStyles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// "0" is added at reset, so Dimension never emits an entmake for that layer.
    /// </summary>
    private readonly HashSet<string> _layers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a rect's "named" value to [x, y, width, height]. Matching is case-sensitive, unlike the
    /// style and layer sets.
    /// </summary>
    private readonly Dictionary<string, double[]> _named = new(StringComparer.Ordinal);
    private int _entities, _layerCount, _styleCount, _dimStyleCount;
    private double[]? _extents;

    public CompileResult Compile(string planJson)
    {
        // Every set, map and counter is cleared, so nothing from an earlier plan leaks into this
        // one.
        _statements.Clear(); _styles.Clear(); _dimStyles.Clear(); _layers.Clear(); _named.Clear();
        _layers.Add("0");
        _entities = _layerCount = _styleCount = _dimStyleCount = 0;
        _extents = null;

        var result = new CompileResult();
        JsonElement root;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(planJson ?? "");
            // Clone detaches the element from the JsonDocument, which is disposed when the using
            // scope ends.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            result.Errors.Add("JSON tidak sah: " + ex.Message);
            return result;
        }
        // A valid plan has the form {"plan":[...]}. Any other shape gets one error and no per-op
        // checks.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("plan", out JsonElement ops) || ops.ValueKind != JsonValueKind.Array)
        {
            result.Errors.Add("Pelan mesti satu objek JSON berbentuk {\"plan\":[ ...op... ]}.");
            return result;
        }

        int index = 0;
        foreach (JsonElement op in ops.EnumerateArray())
        {
            // The name is read before the try block so the error message can include it.
            string? name = op.ValueKind == JsonValueKind.Object && op.TryGetProperty("op", out JsonElement o)
                && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
            try
            {
                if (name == null) throw new PlanException("setiap langkah mesti objek dengan \"op\" berbentuk teks");
                if (!OpFields.TryGetValue(name, out string[]? fields))
                    throw new PlanException($"op \"{name}\" tidak disokong (op yang tidak dikenali tidak diteka)");
                CheckFields(op, fields, true);
                CompileOp(name, op);
            }
            catch (PlanException ex)
            {
                // Messages look like "plan[2] (rect): ...". The loop goes on after a failure, so
                // all mistakes are reported together. Any statements a failed op already added are
                // never chunked, because one error rejects the whole plan.
                result.Errors.Add($"plan[{index}]" + (name == null ? "" : $" ({name})") + ": " + ex.Message);
            }
            index++;
        }

        result.Ok = result.Errors.Count == 0;
        if (!result.Ok) return result;

        result.Entities = _entities;
        result.Layers = _layerCount;
        result.TextStyles = _styleCount;
        result.DimensionStyles = _dimStyleCount;
        result.Extents = _extents;
        // Statements are grouped into (progn ... (princ)) chunks; the wrapper adds 15 characters.
        var body = new StringBuilder();
        foreach (string statement in _statements)
        {
            // The extra 16 characters are the 15 of the progn wrapper plus the space after the
            // statement. With a 1400-character body and a 90-character statement, 1400+90+16=1506
            // exceeds 1500, so the body is flushed first. An oversized statement arriving on an
            // empty body is still appended alone.
            if (body.Length > 0 && body.Length + statement.Length + 16 > MaxChunkLength)
            {
                result.Chunks.Add("(progn " + body + "(princ))");
                body.Clear();
            }
            body.Append(statement).Append(' ');
        }
        // A plan with an empty "plan" array is Ok but produces no chunks.
        if (body.Length > 0) result.Chunks.Add("(progn " + body + "(princ))");
        result.CharacterCount = result.Chunks.Sum(c => c.Length);
        return result;
    }

    private void CompileOp(string name, JsonElement op)
    {
        // Compile only passes names found in OpFields, so no default case is needed.
        switch (name)
        {
            case "style":
            {
                string style = Text(op, "name", null);
                // widthFactor defaults to 1 when absent, but an explicit 0 or negative value is
                // rejected.
                double width = Positive(Optional(op, "widthFactor") ?? 1, "widthFactor");
                // Height 40 is fixed at 0.0 and the font name is required.
                Table($"(0 . \"STYLE\") (100 . \"AcDbSymbolTableRecord\") (100 . \"AcDbTextStyleTableRecord\") (2 . {Q(style)}) (70 . 0) (40 . 0.0) (41 . {N(width)}) (3 . {Q(Text(op, "font", null))})");
                _styles.Add(style);
                _styleCount++;
                break;
            }
            case "dimstyle":
            {
                string style = Text(op, "name", null);
                var dxf = new StringBuilder($"(0 . \"DIMSTYLE\") (100 . \"AcDbSymbolTableRecord\") (100 . \"AcDbDimStyleTableRecord\") (2 . {Q(style)}) (70 . 0)");
                // DIMSCALE 40, DIMASZ 41, DIMEXE 44, DIMTXT 140, DIMGAP 147; only the values given.
                foreach (var (field, code) in new[] { ("scale", 40), ("arrowSize", 41), ("extensionLineExtend", 44), ("textHeight", 140), ("textGap", 147) })
                {
                    // Only the fields present are written, each of which must be positive.
                    double? value = Optional(op, field);
                    if (value != null) dxf.Append($" ({code} . {N(Positive(value.Value, field))})");
                }
                // decimals must be a whole number; its sign is not checked.
                if (Get(op, "decimals") != null) dxf.Append($" (271 . {Integer(op, "decimals", 0)})");
                Table(dxf.ToString());
                _dimStyles.Add(style);
                _dimStyleCount++;
                break;
            }
            case "layer":
            {
                string layer = Text(op, "name", null);
                // A layer defaults to color 7 and linetype "Continuous". The linetype is written
                // as given, without any lookup.
                Table(LayerRecord(layer, Integer(op, "color", 7), Text(op, "linetype", "Continuous")));
                _layers.Add(layer);
                _layerCount++;
                break;
            }
            case "line":
                Line(Layer(op), Point(op, "from"), Point(op, "to"));
                break;
            case "polyline":
            {
                List<double[]> points = Points(op, "points");
                // At least 2 points are required, and a closed polyline needs no extra point.
                if (points.Count < 2) throw new PlanException("\"points\" perlu sekurang-kurangnya 2 titik");
                Polyline(Layer(op), points, Flag(op, "closed", false));
                break;
            }
            case "rect":
                Rect(op);
                break;
            case "wall":
                Wall(op);
                break;
            case "wallLoop":
                WallLoop(op);
                break;
            case "circle":
            {
                double[] c = Point(op, "center");
                double r = Positive(Required(op, "radius"), "radius");
                // The circle's bounding box corners feed the extents; for center [5,5] and radius
                // 2 they are [3,3] and [7,7].
                Entity($"(0 . \"CIRCLE\") (8 . {Q(Layer(op))}) {P(10, c)} (40 . {N(r)})",
                    new[] { c[0] - r, c[1] - r }, new[] { c[0] + r, c[1] + r });
                break;
            }
            case "text":
            {
                double[] at = Point(op, "at");
                double height = Positive(Required(op, "height"), "height");
                string text = Text(op, "text", null);
                string? style = Defined(op, "style", _styles, "gaya teks", "style");
                // Degrees become radians, so 90 becomes about 1.5707963268 after N rounds it.
                double rotation = (Optional(op, "rotation") ?? 0) * Math.PI / 180;
                // Only the insertion point reaches the extents; the text's own size is ignored.
                Entity($"(0 . \"TEXT\") (8 . {Q(Layer(op))}) " + (style == null ? "" : $"(7 . {Q(style)}) ")
                    + $"{P(10, at)} (40 . {N(height)}) (1 . {Q(text)}) (50 . {N(rotation)})", at);
                break;
            }
            case "dimlinear":
            case "dimaligned":
                Dimension(name, op);
                break;
            case "zoom":
                // Zoom adds a command statement but is not counted as an entity.
                _statements.Add("(command \"._ZOOM\" \"_E\")");
                break;
        }
    }

    /// <summary>
    /// A rect is placed either at an absolute "at" corner or relative to an earlier named rect,
    /// never both. For example, with A at [0,0] and size 4×3, {"to":"A","edge":"right","gap":1}
    /// places the new rect at [5,0] with A's size.
    /// </summary>
    private void Rect(JsonElement op)
    {
        double x, y, width, height;
        JsonElement? relative = Get(op, "relative");
        if (relative != null)
        {
            if (Get(op, "at") != null) throw new PlanException("beri \"at\" atau \"relative\", bukan kedua-duanya");
            JsonElement rel = relative.Value;
            if (rel.ValueKind != JsonValueKind.Object) throw new PlanException("\"relative\" mesti objek {\"to\",\"edge\",\"gap\"}");
            CheckFields(rel, RelativeFields, false);
            string to = Text(rel, "to", null);
            // The name must belong to a rect that appeared earlier, so the order of ops matters.
            if (!_named.TryGetValue(to, out double[]? r))
                throw new PlanException($"rujukan \"{to}\" tidak dikenali (tiada rect \"named\" dengan nama itu sebelum ini)");
            // Width and height not given fall back to the referenced rect's size.
            width = Optional(op, "width") ?? r[2];
            height = Optional(op, "height") ?? r[3];
            double gap = Required(rel, "gap");
            switch (Text(rel, "edge", null))
            {
                case "right": x = r[0] + r[2] + gap; y = r[1]; break;
                case "left": x = r[0] - gap - width; y = r[1]; break;
                case "top": x = r[0]; y = r[1] + r[3] + gap; break;
                case "bottom": x = r[0]; y = r[1] - gap - height; break;
                default: throw new PlanException("\"edge\" mesti right, left, top atau bottom");
            }
        }
        else
        {
            double[] at = Point(op, "at");
            x = at[0];
            y = at[1];
            width = Required(op, "width");
            height = Required(op, "height");
        }
        // These checks apply to inherited sizes too; the return value is discarded, because only
        // the throw matters.
        Positive(width, "width");
        Positive(height, "height");
        // The rect is registered only after its values pass validation. It is stored by its
        // lower-left corner and size, which later relative rects read.
        if (Get(op, "named") != null)
        {
            string named = Text(op, "named", null);
            if (_named.ContainsKey(named)) throw new PlanException($"nama \"{named}\" sudah digunakan");
            _named[named] = new[] { x, y, width, height };
        }
        Polyline(Layer(op), new List<double[]>
        {
            new[] { x, y }, new[] { x + width, y }, new[] { x + width, y + height }, new[] { x, y + height },
        }, true);
    }

    /// <summary>
    /// A wall is two lines parallel to the axis, plus optional end caps. From [0,0] to [10,0] with
    /// thickness 2, half is 1, the normal is (0,1), and the faces run along y=1 and y=-1.
    /// </summary>
    private void Wall(JsonElement op)
    {
        double[] a = Point(op, "from"), b = Point(op, "to");
        double half = Positive(Required(op, "thickness"), "thickness") / 2;
        string layer = Layer(op);
        double length = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
        if (length == 0) throw new PlanException("\"from\" dan \"to\" adalah titik yang sama");
        // Offset of each face: the axis's left normal scaled to half the thickness.
        double nx = -(b[1] - a[1]) / length * half, ny = (b[0] - a[0]) / length * half;
        double[] a1 = { a[0] + nx, a[1] + ny }, b1 = { b[0] + nx, b[1] + ny };
        double[] a2 = { a[0] - nx, a[1] - ny }, b2 = { b[0] - nx, b[1] - ny };
        Line(layer, a1, b1);
        Line(layer, a2, b2);
        // The faces are already added when capEnds is read, but a bad value still rejects the
        // plan.
        if (Flag(op, "capEnds", false))
        {
            Line(layer, a1, a2);
            Line(layer, b1, b2);
        }
    }

    /// <summary>
    /// Two polylines offset by half the thickness each side of the axis. Each vertex sits where the
    /// offset faces of its two segments meet: v + s·(n1 + n2) / (1 + d1·d2) for unit directions d
    /// and left normals n. The ends of an open loop use their one segment's normal.
    /// </summary>
    private void WallLoop(JsonElement op)
    {
        List<double[]> p = Points(op, "points");
        bool closed = Flag(op, "closed", true);
        double half = Positive(Required(op, "thickness"), "thickness") / 2;
        string layer = Layer(op);
        // A closed loop may repeat its first point at the end; the closing segment is implied.
        if (closed && p.Count > 3 && p[0][0] == p[p.Count - 1][0] && p[0][1] == p[p.Count - 1][1]) p.RemoveAt(p.Count - 1);
        if (p.Count < (closed ? 3 : 2)) throw new PlanException($"\"points\" perlu sekurang-kurangnya {(closed ? 3 : 2)} titik");

        // A closed loop has one segment per point, including the wrap-around; an open one has one
        // fewer.
        int n = p.Count, segments = closed ? n : n - 1;
        var dir = new double[segments][];
        for (int i = 0; i < segments; i++)
        {
            double[] a = p[i], b = p[(i + 1) % n];
            double length = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
            if (length == 0) throw new PlanException($"titik {i} dan {(i + 1) % n} dalam \"points\" adalah sama");
            dir[i] = new[] { (b[0] - a[0]) / length, (b[1] - a[1]) / length };
        }

        var faces = new List<double[]>[2];
        for (int f = 0; f < 2; f++)
        {
            double s = f == 0 ? half : -half;
            faces[f] = new List<double[]>();
            for (int i = 0; i < n; i++)
            {
                // At the open ends both directions are the same segment, so the vertex is offset
                // along that segment's normal only.
                double[] d1 = dir[closed ? (i + n - 1) % n : Math.Max(i - 1, 0)];
                double[] d2 = dir[closed ? i : Math.Min(i, segments - 1)];
                // k is 1 plus the cosine of the turn. A straight run gives 2 and a right angle
                // gives 1, placing the corner s·√2 out on the bisector. A full reversal gives 0
                // and is rejected.
                double k = 1 + d1[0] * d2[0] + d1[1] * d2[1];
                if (k < 1e-9) throw new PlanException($"dinding berpatah balik pada titik {i} dalam \"points\"");
                // (-d1y - d2y, d1x + d2x) is the sum of the two left normals, n1 + n2.
                faces[f].Add(new[] { p[i][0] + s * (-d1[1] - d2[1]) / k, p[i][1] + s * (d1[0] + d2[0]) / k });
            }
        }
        // The outer face (larger area) is drawn first.
        if (Math.Abs(Area(faces[1])) > Math.Abs(Area(faces[0]))) faces = new[] { faces[1], faces[0] };
        Polyline(layer, faces[0], closed);
        Polyline(layer, faces[1], closed);
    }

    /// <summary>
    /// A dimension is drawn by the DIMLINEAR/DIMALIGNED command on its layer, with its dimension
    /// style restored and its text style set; the current layer is put back afterwards.
    /// </summary>
    private void Dimension(string name, JsonElement op)
    {
        // All three points are required; "at" is where the dimension line sits.
        double[] from = Point(op, "from"), to = Point(op, "to"), at = Point(op, "at");
        string? dimStyle = Defined(op, "dimStyle", _dimStyles, "gaya dimensi", "dimstyle");
        string? style = Defined(op, "style", _styles, "gaya teks", "style");
        string layer = Layer(op);
        // The current layer is saved in the LISP variable mcp-cl so it can be restored at the end
        // of the statement.
        var s = new StringBuilder("(setq mcp-cl (getvar \"CLAYER\"))");
        // CLAYER only accepts an existing layer, so a layer the plan did not create is made if missing.
        if (!_layers.Contains(layer)) s.Append($" (if (not (tblsearch \"LAYER\" {Q(layer)})) (entmake '({LayerRecord(layer, 7, "Continuous")})))");
        s.Append($" (setvar \"CLAYER\" {Q(layer)})");
        // -DIMSTYLE with _R makes the named style current before the dimension command runs.
        if (dimStyle != null) s.Append($" (command \"._-DIMSTYLE\" \"_R\" {Q(dimStyle)})");
        if (style != null) s.Append($" (setvar \"DIMTXSTY\" {Q(style)})");
        // Each point is preceded by "_non" so running object snaps cannot move it.
        s.Append($" (command \"._{name.ToUpperInvariant()}\" \"_non\" '({N(from[0])} {N(from[1])}) \"_non\" '({N(to[0])} {N(to[1])}) \"_non\" '({N(at[0])} {N(at[1])}))");
        s.Append(" (setvar \"CLAYER\" mcp-cl)");
        _statements.Add(s.ToString());
        // One dimension counts as one entity, and all three points extend the drawing's extents.
        _entities++;
        Extend(from);
        Extend(to);
        Extend(at);
    }

    /// <summary>
    /// Table records are not counted as entities and do not affect the extents.
    /// </summary>
    private void Table(string dxf) => _statements.Add("(entmake '(" + dxf + "))");

    /// <summary>
    /// Each given point widens the extents; callers pass the points that bound the entity.
    /// </summary>
    private void Entity(string dxf, params double[][] points)
    {
        _statements.Add("(entmake '(" + dxf + "))");
        _entities++;
        foreach (double[] point in points) Extend(point);
    }

    private void Line(string layer, double[] a, double[] b) =>
        Entity($"(0 . \"LINE\") (8 . {Q(layer)}) {P(10, a)} {P(11, b)}", a, b);

    /// <summary>
    /// DXF code 90 holds the vertex count and code 70 holds 1 for a closed polyline.
    /// </summary>
    private void Polyline(string layer, List<double[]> points, bool closed) =>
        Entity($"(0 . \"LWPOLYLINE\") (100 . \"AcDbEntity\") (8 . {Q(layer)}) (100 . \"AcDbPolyline\") (90 . {points.Count}) (70 . {(closed ? 1 : 0)}) "
            + string.Join(" ", points.Select(p => P(10, p))), points.ToArray());

    private static string LayerRecord(string name, int color, string linetype) =>
        $"(0 . \"LAYER\") (100 . \"AcDbSymbolTableRecord\") (100 . \"AcDbLayerTableRecord\") (2 . {Q(name)}) (70 . 0) (62 . {color}) (6 . {Q(linetype)})";

    /// <summary>
    /// The first point sets all four bounds, and later points only widen them.
    /// </summary>
    private void Extend(double[] p)
    {
        if (_extents == null) { _extents = new[] { p[0], p[1], p[0], p[1] }; return; }
        _extents[0] = Math.Min(_extents[0], p[0]);
        _extents[1] = Math.Min(_extents[1], p[1]);
        _extents[2] = Math.Max(_extents[2], p[0]);
        _extents[3] = Math.Max(_extents[3], p[1]);
    }

    /// <summary>
    /// This is the shoelace formula, positive for counterclockwise order. The square
    /// (0,0),(1,0),(1,1),(0,1) sums to 2 and gives an area of 1.
    /// </summary>
    private static double Area(List<double[]> p)
    {
        double sum = 0;
        for (int i = 0; i < p.Count; i++)
        {
            double[] a = p[i], b = p[(i + 1) % p.Count];
            sum += a[0] * b[1] - b[0] * a[1];
        }
        return sum / 2;
    }

    // ---- Reading fields. Each failure throws a PlanException naming the field. ----

    private static void CheckFields(JsonElement element, string[] fields, bool isOp)
    {
        // When isOp is true the "op" key is skipped. Any other key missing from the list rejects
        // the op.
        foreach (JsonProperty property in element.EnumerateObject())
            if (!(isOp && property.Name == "op") && Array.IndexOf(fields, property.Name) < 0)
                throw new PlanException($"medan \"{property.Name}\" tidak disokong di sini");
    }

    /// <summary>
    /// A JSON null is treated the same as an absent field.
    /// </summary>
    private static JsonElement? Get(JsonElement element, string field) =>
        element.TryGetProperty(field, out JsonElement value) && value.ValueKind != JsonValueKind.Null ? value : null;

    private static double Number(JsonElement value, string field)
    {
        // Infinity is rejected, and a string gets its own message explaining that formulas and
        // placeholders are not numbers.
        if (value.ValueKind == JsonValueKind.Number && !double.IsInfinity(value.GetDouble())) return value.GetDouble();
        if (value.ValueKind == JsonValueKind.String)
            throw new PlanException($"\"{field}\" ialah teks \"{value.GetString()}\", bukan nombor (formula, nama pemboleh ubah atau pemegang tempat tidak dibenarkan)");
        throw new PlanException($"\"{field}\" mesti nombor");
    }

    private static double Required(JsonElement element, string field) =>
        Number(Get(element, field) ?? throw new PlanException($"\"{field}\" tiada"), field);

    private static double? Optional(JsonElement element, string field)
    {
        JsonElement? value = Get(element, field);
        return value == null ? null : Number(value.Value, field);
    }

    private static double Positive(double value, string field) =>
        value > 0 ? value : throw new PlanException($"\"{field}\" mesti lebih besar daripada 0");

    private static int Integer(JsonElement element, string field, int fallback)
    {
        double? value = Optional(element, field);
        if (value == null) return fallback;
        // 3.0 is accepted as 3, while 2.5 or a value beyond the int range is rejected.
        if (value.Value != Math.Floor(value.Value) || Math.Abs(value.Value) > int.MaxValue) throw new PlanException($"\"{field}\" mesti integer");
        return (int)value.Value;
    }

    /// <summary>
    /// Only JSON true or false are accepted; "true" as a string or 1 throws.
    /// </summary>
    private static bool Flag(JsonElement element, string field, bool fallback)
    {
        JsonElement? value = Get(element, field);
        if (value == null) return fallback;
        if (value.Value.ValueKind == JsonValueKind.True) return true;
        if (value.Value.ValueKind == JsonValueKind.False) return false;
        throw new PlanException($"\"{field}\" mesti true atau false");
    }

    private static string Text(JsonElement element, string field, string? fallback)
    {
        JsonElement? value = Get(element, field);
        // The fallback is used only when the field is absent or null; an empty string still
        // throws.
        if (value == null) return fallback ?? throw new PlanException($"\"{field}\" tiada");
        string? text = value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : null;
        return string.IsNullOrEmpty(text) ? throw new PlanException($"\"{field}\" mesti teks yang tidak kosong") : text!;
    }

    private static string Layer(JsonElement op) => Text(op, "layer", "0");

    /// <summary>A style or dimension style name, which must have been created earlier in the plan (rule 5).</summary>
    private static string? Defined(JsonElement op, string field, HashSet<string> created, string kind, string creatingOp)
    {
        // An absent field means no style. A given name must already be in the set that its
        // creating op fills.
        if (Get(op, field) == null) return null;
        string name = Text(op, field, null);
        if (!created.Contains(name)) throw new PlanException($"{kind} \"{name}\" belum dicipta; cipta dahulu dengan op \"{creatingOp}\" (peraturan 5)");
        return name;
    }

    private static double[] Point(JsonElement element, string field) =>
        ToPoint(Get(element, field) ?? throw new PlanException($"\"{field}\" tiada"), field);

    private static double[] ToPoint(JsonElement value, string field)
    {
        // A string point gets Number's more specific "text, not a number" message before the shape
        // check.
        if (value.ValueKind == JsonValueKind.String) Number(value, field);
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 2) throw new PlanException($"\"{field}\" mesti titik [x,y]");
        return new[] { Number(value[0], field), Number(value[1], field) };
    }

    private static List<double[]> Points(JsonElement element, string field)
    {
        JsonElement value = Get(element, field) ?? throw new PlanException($"\"{field}\" tiada");
        if (value.ValueKind == JsonValueKind.String) Number(value, field);
        if (value.ValueKind != JsonValueKind.Array) throw new PlanException($"\"{field}\" mesti senarai titik [[x,y],...]");
        // Each element must be an [x,y] pair; an empty array returns an empty list, which callers
        // check for count.
        return value.EnumerateArray().Select(p => ToPoint(p, field)).ToList();
    }

    // ---- AutoLISP text. ----

    private static string N(double value)
    {
        // Rounding to 10 places hides float noise, and -0 becomes 0. The format always includes a
        // decimal point, so 5 prints as "5.0" and 1/3 as "0.3333333333".
        value = Math.Round(value, 10);
        return (value == 0 ? 0 : value).ToString("0.0#########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Produces a DXF point with z fixed at 0.0, for example (10 1.0 2.0 0.0).
    /// </summary>
    private static string P(int code, double[] p) => $"({code} {N(p[0])} {N(p[1])} 0.0)";

    /// <summary>
    /// Backslashes and quotes are escaped, CR is dropped and LF becomes \n, so a"b becomes "a\"b".
    /// </summary>
    private static string Q(string text) =>
        "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";
}
