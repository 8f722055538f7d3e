// STAND-IN: not AutoCAD. The reader, printer and evaluator of the small AutoLISP subset that the
// program sends to AutoCAD (see the contract in the project's brief). Dynamic scoping as in AutoLISP;
// user functions are kept as (LAMBDA args . body) lists so that they can be saved with the drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AutoCadStandIn;
public sealed class Sym
{
    private static readonly Dictionary<string, Sym> Table = new();
    public readonly string Name;
    internal Sym(string name) => Name = name;
    public static Sym Of(string name) { lock (Table) return Table.TryGetValue(name = name.ToUpperInvariant(), out var s) ? s : Table[name] = new Sym(name); }
    public override string ToString() => Name;
}

public sealed class Cons { public object? Car, Cdr; public Cons(object? car, object? cdr) { Car = car; Cdr = cdr; } }

public sealed class EName { public int Id; public override string ToString() => "<Entity name: " + Id.ToString("x") + ">"; }
public sealed class SelSet { public List<EName> Items = new(); public override string ToString() => "<Selection set: " + Items.Count + ">"; }
public sealed class LFile { public StreamWriter? W; public string Path = ""; public override string ToString() => "<File: \"" + Path + "\">"; }
public sealed class LispError : Exception { public LispError(string m) : base(m) { } }

// Reads LISP text; the command line uses it for the expressions typed among its tokens.
public sealed class Reader
{
    public readonly string S;
    public int I;
    public Reader(string s) { S = s; }

    public static List<object?> ReadAll(string s)
    {
        var r = new Reader(s); var all = new List<object?>();
        for (r.SkipWs(); r.I < s.Length; r.SkipWs()) all.Add(r.Next());
        return all;
    }

    public void SkipWs()
    {
        while (I < S.Length)
        {
            if (char.IsWhiteSpace(S[I])) I++;
            else if (S[I] == ';') { while (I < S.Length && S[I] != '\n') I++; }
            else break;
        }
    }

    public object? Next()
    {
        SkipWs();
        if (I >= S.Length) throw new LispError("malformed list on input");
        char c = S[I];
        if (c == '(') { I++; return ReadList(); }
        if (c == ')') { I++; throw new LispError("extra right paren on input"); }
        if (c == '\'') { I++; return Lisp.List(Lisp.Quote, Next()); }
        if (c == '"') return ReadString();
        int st = I;
        while (I < S.Length && !char.IsWhiteSpace(S[I]) && "()';\"".IndexOf(S[I]) < 0) I++;
        return Atom(S.Substring(st, I - st));
    }

    private object? ReadList()
    {
        var items = new List<object?>(); object? tail = null;
        while (true)
        {
            SkipWs();
            if (I >= S.Length) throw new LispError("malformed list on input");
            if (S[I] == ')') { I++; break; }
            if (S[I] == '.' && I + 1 < S.Length && (char.IsWhiteSpace(S[I + 1]) || S[I + 1] == '('))
            {
                I++; tail = Next(); SkipWs();
                if (I >= S.Length || S[I] != ')') throw new LispError("malformed dotted pair");
                I++; break;
            }
            items.Add(Next());
        }
        return Lisp.List(items, tail);
    }

    private string ReadString()
    {
        var sb = new StringBuilder(); I++;
        while (I < S.Length && S[I] != '"')
        {
            char c = S[I++];
            if (c == '\\' && I < S.Length)
            {
                c = S[I++];
                // An escape of a backslash and three octal digits is not read as one character
                // code here, unlike AutoLISP, which reads it as the character with that octal
                // code; this stub keeps only the first digit after the backslash and leaves the
                // rest as text.
                c = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'e' ? '\x1b' : c;
            }
            sb.Append(c);
        }
        if (I >= S.Length) throw new LispError("malformed string on input");
        I++;
        return sb.ToString();
    }

    private static object? Atom(string t)
    {
        if (t.Length > 0 && (char.IsDigit(t[0]) || "+-.".IndexOf(t[0]) >= 0))
        {
            if (int.TryParse(t, NumberStyles.AllowLeadingSign, Lisp.Inv, out var n)) return n;
            if (double.TryParse(t, NumberStyles.Float, Lisp.Inv, out var d)) return d;
        }
        return t.Equals("nil", StringComparison.OrdinalIgnoreCase) ? null : Sym.Of(t);
    }
}

public sealed partial class Lisp
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly Sym Quote = Sym.Of("QUOTE"), T = Sym.Of("T"), Lambda = Sym.Of("LAMBDA"), Slash = Sym.Of("/");
    // What (princ) returns: a symbol that prints as nothing.
    public static readonly Sym Nothing = new Sym("");
    public readonly Dictionary<Sym, object?> Vars = new();
    public readonly StringBuilder Out = new();
    private readonly Dictionary<string, Func<List<object?>, object?>> _fn = new();

    public static object? List(params object?[] items) => List(items, null);
    public static object? List(IList<object?> items, object? tail)
    {
        object? r = tail;
        for (int i = items.Count - 1; i >= 0; i--) r = new Cons(items[i], r);
        return r;
    }
    public static IEnumerable<object?> Items(object? x) { for (var c = x as Cons; c != null; c = c.Cdr as Cons) yield return c.Car; }
    public static object? Tail(object? x, int n) { while (n-- > 0) x = (x as Cons)?.Cdr; return x; }
    public static object? Nth(object? x, int n) => (Tail(x, n) as Cons)?.Car;
    public static object? Assoc(object? key, object? alist) => Items(alist).OfType<Cons>().FirstOrDefault(p => Equal(p.Car, key));

    public static bool Equal(object? a, object? b)
    {
        if (IsNum(a) && IsNum(b)) return D(a) == D(b);
        if (a is Cons x && b is Cons y) return Equal(x.Car, y.Car) && Equal(x.Cdr, y.Cdr);
        return Equals(a, b);
    }

    public static bool IsNum(object? v) => v is int || v is double;
    public static LispError Bad(string type, object? v) => new($"bad argument type: {type} {Str(v, true)}");
    public static double D(object? v) => v is int i ? i : v is double d ? d : throw Bad("numberp:", v);
    public static int I(object? v) => v is int i ? i : v is double d ? (int)d : throw Bad("fixnump:", v);
    public static string S(object? v) => v as string ?? throw Bad("stringp", v);

    // princ style, or prin1 style when quoted; exact reals for the drawing file.
    public static string Str(object? v, bool quoted, bool exact = false)
    {
        switch (v)
        {
            case null: return "nil";
            case string s: return quoted ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"" : s;
            case int n: return n.ToString(Inv);
            case double d:
                var t = d.ToString(exact ? "R" : "G6", Inv);
                return t.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? t + ".0" : exact ? t : t.ToLowerInvariant();
            case Cons c:
                var sb = new StringBuilder("(");
                object? x = c;
                for (; x is Cons p; x = p.Cdr) sb.Append(sb.Length > 1 ? " " : "").Append(Str(p.Car, quoted, exact));
                if (x != null) sb.Append(" . ").Append(Str(x, quoted, exact));
                return sb.Append(')').ToString();
            default: return v.ToString()!;
        }
    }

    // Values the drawing file can hold.
    public static bool Savable(object? v) => v == null || v is string || IsNum(v) || (v is Sym s && s != Nothing) || (v is Cons c && Savable(c.Car) && Savable(c.Cdr));

    public object? Eval(object? x)
    {
        if (x is Sym s) return s == T ? T : Vars.TryGetValue(s, out var v) ? v : null;
        if (!(x is Cons c)) return x;
        if (!(c.Car is Sym f)) throw new LispError("bad function: " + Str(c.Car, true));
        object? r = null;
        switch (f.Name)
        {
            case "QUOTE": return Nth(c, 1);
            case "PROGN": return Body(c.Cdr);
            case "SETQ":
                for (var p = c.Cdr as Cons; p != null; p = (p.Cdr as Cons)?.Cdr as Cons)
                    Vars[p.Car as Sym ?? throw Bad("symbolp", p.Car)] = r = Eval(Nth(p, 1));
                return r;
            case "IF": return Eval(Nth(c, 1)) != null ? Eval(Nth(c, 2)) : Eval(Nth(c, 3));
            case "COND":
                foreach (var clause in Items(c.Cdr))
                {
                    var test = Eval(Nth(clause, 0));
                    if (test != null) return Tail(clause, 1) == null ? test : Body(Tail(clause, 1));
                }
                return null;
            case "WHILE":
                while (Eval(Nth(c, 1)) != null) r = Body(Tail(c, 2));
                return r;
            case "REPEAT":
                for (int n = I(Eval(Nth(c, 1))); n > 0; n--) r = Body(Tail(c, 2));
                return r;
            case "FOREACH":
                var name = (Sym)Nth(c, 1)!;
                var had = Vars.TryGetValue(name, out var old);
                try { foreach (var item in Items(Eval(Nth(c, 2)))) { Vars[name] = item; r = Body(Tail(c, 3)); } }
                finally { if (had) Vars[name] = old; else Vars.Remove(name); }
                return r;
            case "DEFUN":
                Vars[(Sym)Nth(c, 1)!] = new Cons(Lambda, Tail(c, 2));
                return Nth(c, 1);
            case "AND": foreach (var e in Items(c.Cdr)) if (Eval(e) == null) return null; return T;
            case "OR": foreach (var e in Items(c.Cdr)) if (Eval(e) != null) return T; return null;
        }
        var args = Items(c.Cdr).Select(Eval).ToList();
        if (_fn.TryGetValue(f.Name, out var fn)) return fn(args);
        if (Vars.TryGetValue(f, out var ud) && ud is Cons lam && lam.Car == Lambda) return Apply(lam, args);
        throw new LispError("no function definition: " + f.Name);
    }

    public object? Body(object? forms) { object? r = null; foreach (var e in Items(forms)) r = Eval(e); return r; }

    public object? Apply(Cons lam, List<object?> args)
    {
        var decl = Items(Nth(lam, 1)).Cast<Sym>().ToList();
        int slash = decl.IndexOf(Slash);
        var pars = slash < 0 ? decl : decl.Take(slash).ToList();
        if (args.Count != pars.Count) throw new LispError(args.Count < pars.Count ? "too few arguments" : "too many arguments");
        var saved = decl.Where(s => s != Slash).Distinct().Select(s => (s, Vars.TryGetValue(s, out var o), o)).ToList();
        foreach (var s in decl.Skip(pars.Count)) Vars.Remove(s);
        for (int i = 0; i < pars.Count; i++) Vars[pars[i]] = args[i];
        try { return Body(Tail(lam, 2)); }
        finally { foreach (var (s, had, o) in saved) { if (had) Vars[s] = o; else Vars.Remove(s); } }
    }

    public object? Load(string path)
    {
        // Only the given path and that path plus ".lsp" are tried here, unlike AutoLISP's load,
        // which also searches the support file search path and, when no extension is given, tries
        // .vlx and .fas before .lsp.
        if (!File.Exists(path) && File.Exists(path + ".lsp")) path += ".lsp";
        if (!File.Exists(path)) throw new LispError("LOAD failed: \"" + path + "\"");
        object? r = null;
        foreach (var form in Reader.ReadAll(File.ReadAllText(path))) r = Eval(form);
        return r;
    }

    private static object Arith(List<object?> a, char op)
    {
        if (a.Count == 0) return 0;
        object acc = a[0] is int ? (object)I(a[0]) : D(a[0]);
        if (a.Count == 1) return op != '-' ? acc : acc is int n ? (object)-n : -(double)acc;
        foreach (var y in a.Skip(1))
        {
            double p = D(acc), q = D(y);
            if (op == '/' && q == 0) throw new LispError("divide by zero");
            var v = op == '+' ? p + q : op == '-' ? p - q : op == '*' ? p * q : p / q;
            acc = acc is int && y is int ? (int)v : (object)v; // integers stay integers; / truncates
        }
        return acc;
    }

    private static object? Compare(List<object?> a, Func<int, bool> ok)
    {
        for (int i = 1; i < a.Count; i++)
        {
            int c = a[i - 1] is string x && a[i] is string y ? string.CompareOrdinal(x, y) : D(a[i - 1]).CompareTo(D(a[i]));
            if (!ok(c)) return null;
        }
        return T;
    }

    private static object? Truth(bool b) => b ? T : null;

    private static object? Leading(object? s, string pattern, bool real)
    {
        var m = Regex.Match(S(s), pattern).Value;
        return m.Length == 0 ? (real ? 0.0 : (object)0) : real ? double.Parse(m, Inv) : (object)int.Parse(m, Inv);
    }

    // Built-in functions; the drawing and prompt ones are in Drawing.cs.
    private void AddCore()
    {
        _fn["PRINC"] = a =>
        {
            if (a.Count == 0) return Nothing;
            if (a.Count > 1 && a[1] is LFile f && f.W != null) f.W.Write(Str(a[0], false)); else Out.Append(Str(a[0], false));
            return a[0];
        };
        _fn["PROMPT"] = a => { Out.Append(S(a[0])); return null; };
        _fn["STRCAT"] = a => string.Concat(a.Select(S));
        _fn["ITOA"] = a => I(a[0]).ToString(Inv);
        // The mode argument is ignored and the text is always plain decimal, unlike AutoLISP's
        // rtos, which picks scientific, engineering, architectural or fractional format from the
        // mode. With no precision given, this stub uses 4 places where AutoLISP uses the LUPREC
        // system variable, so (rtos 2.5) gives "2.5000".
        _fn["RTOS"] = a => D(a[0]).ToString("F" + (a.Count > 2 ? I(a[2]) : 4), Inv);
        _fn["ATOI"] = a => Leading(a[0], @"^\s*[+-]?\d+", false);
        _fn["ATOF"] = a => Leading(a[0], @"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?", true);
        _fn["LIST"] = a => List(a, null);
        _fn["CONS"] = a => new Cons(a[0], a[1]);
        // An argument that is not a list gives nil here, unlike AutoLISP, which raises "bad
        // argument type: consp" for (car 5) or (cdr 5).
        _fn["CAR"] = a => (a[0] as Cons)?.Car;
        _fn["CDR"] = a => (a[0] as Cons)?.Cdr;
        _fn["CADR"] = a => Nth(a[0], 1);
        _fn["NTH"] = a => Nth(a[1], I(a[0]));
        _fn["LENGTH"] = a => Items(a[0]).Count();
        _fn["ASSOC"] = a => Assoc(a[0], a[1]);
        _fn["SQRT"] = a => Math.Sqrt(D(a[0]));
        foreach (var op in "+-*/") _fn[op.ToString()] = a => Arith(a, op);
        _fn["="] = a => Truth(a.Skip(1).All(y => Equal(a[0], y)));
        // Only the first two arguments are compared here, unlike AutoLISP's /=, which accepts
        // further arguments.
        _fn["/="] = a => Truth(!Equal(a[0], a[1]));
        foreach (var (n, ok) in new (string, Func<int, bool>)[] { ("<", c => c < 0), (">", c => c > 0), ("<=", c => c <= 0), (">=", c => c >= 0) })
            _fn[n] = a => Compare(a, ok);
        _fn["NOT"] = _fn["NULL"] = a => Truth(a[0] == null);
        _fn["OPEN"] = a =>
        {
            var mode = S(a[1]).ToLowerInvariant();
            // Mode "r" gives nil here, so no file can be opened for reading, unlike AutoLISP,
            // which opens an existing file for reading in that mode.
            if (mode != "w" && mode != "a") return null;
            try { return new LFile { Path = S(a[0]), W = new StreamWriter(S(a[0]), mode == "a") }; }
            catch (Exception) { return null; }
        };
        _fn["WRITE-LINE"] = a =>
        {
            if (a.Count > 1 && a[1] is LFile f) (f.W ?? throw new LispError("bad argument type: file closed")).WriteLine(S(a[0]));
            else Out.Append(S(a[0])).Append('\n');
            return a[0];
        };
        _fn["CLOSE"] = a => { if (a[0] is LFile f) { f.W?.Dispose(); f.W = null; } return null; };
        _fn["LOAD"] = a => File.Exists(S(a[0])) || File.Exists(S(a[0]) + ".lsp") || a.Count < 2 ? Load(S(a[0])) : a[1];
        _fn["VL-PRINC-TO-STRING"] = a => Str(a[0], false);
    }
}
