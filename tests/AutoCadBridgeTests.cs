/*
 * Exercises BridgeService over a real AutoCadComAdapter in the test process. AUTOCAD_PROGID names
 * the AutoCadStandIn assembly's COM class, and its working folder is a fresh temp directory for
 * each test instance. The constructor records each variable's earlier value before overwriting it,
 * and Dispose puts them back and deletes the folder. The class sits in the "process-env"
 * collection so no other in-process test sees the changed environment while it runs. Tests cover
 * Status and Forward replies, the journal written into that folder, YQArch bootstrap and execute
 * through the bridge's adapter, and the behaviour when no ProgID is set.
 */
using System.Text.Json;
using AutocadMcpAi.AutoCAD;
using AutocadMcpAi.YQArch;

namespace AutocadMcpAi.Tests;

/// <summary>In-process tests that change environment variables run one at a time.</summary>
[CollectionDefinition("process-env")]
public sealed class ProcessEnvCollection { }

/// <summary>BridgeService + AutoCadComAdapter + the AutoCAD stand-in, joined as the program joins them.</summary>
[Collection("process-env")]
public sealed class AutoCadBridgeTests : IDisposable
{
    /// <summary>
    /// A new temporary folder for each test instance. It is handed to AutoCAD as
    /// AUTOCAD_STANDIN_DIR and removed in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("acad-standin-").FullName;
    /// <summary>
    /// Holds the earlier value of every variable this instance changed, null where it was unset, so
    /// Dispose can restore it.
    /// </summary>
    private readonly Dictionary<string, string?> _old = new();

    public AutoCadBridgeTests()
    {
        Set("AUTOCAD_PROGID", "AutoCadStandIn.AcadApplication, AutoCadStandIn");
        Set("AUTOCAD_STANDIN_DIR", _dir);
    }

    private void Set(string name, string? value)
    {
        // TryAdd keeps only the first value recorded for a name. A test that calls Set again for
        // AUTOCAD_PROGID still gets back the value from before the constructor, not the one the
        // constructor set.
        _old.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        // Restoring a null value removes the variable again. Errors from deleting the folder are
        // swallowed so cleanup cannot fail the test.
        foreach (var kv in _old) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Builds a LISP count of all entities that match one DXF group code: 8 filters on layer and 0
    /// on entity type. Example: CountOn("A-WALL") gives (sslength (ssget "X" '((8 . "A-WALL")))).
    /// </summary>
    private static string CountOn(string layerOrType, int code = 8) =>
        $"(sslength (ssget \"X\" '(({code} . \"{layerOrType}\"))))";

    [Fact]
    public void StatusAndForwardReachTheSharedDrawing()
    {
        using var bridge = new BridgeService(new AutoCadComAdapter());
        Assert.StartsWith("AutoCAD ", bridge.Status());
        Assert.Contains("lukisan aktif: Drawing1.dwg", bridge.Status());

        // A LISP expression replies with its value; a command line draws.
        Assert.Equal("SELESAI | 1", bridge.Forward(
            "(progn (entmake '((0 . \"LAYER\") (2 . \"A-ANNO\") (62 . 3) (70 . 0))) " +
            "(entmake '((0 . \"CIRCLE\") (8 . \"A-ANNO\") (10 0.0 0.0 0.0) (40 . 500.0))) " + CountOn("A-ANNO") + ")"));
        // This second circle comes from a command line rather than entmake. The next line expects
        // index 1 of the CIRCLE selection to be this circle, with radius 1000.
        Assert.Contains("SELESAI", bridge.Forward("CIRCLE 0,0 1000"));
        Assert.Equal("SELESAI | 1000.0", bridge.Forward("(cdr (assoc 40 (entget (ssname (ssget \"X\" '((0 . \"CIRCLE\"))) 1))))"));
        // Command-line input is logged to journal.log in the temp folder with a "> " prefix.
        Assert.Contains("> CIRCLE 0,0 1000", File.ReadAllText(Path.Combine(_dir, "journal.log")));
        // A trailing comment does not swallow the reply; an error gives no value.
        Assert.Equal("SELESAI | 3", bridge.Forward("(+ 1 2) ; tiga"));
        // The unbalanced expression gives no value, yet Forward still returns the SELESAI prefix
        // with the no-value text instead of throwing.
        Assert.Equal("SELESAI | tiada nilai dipulangkan", bridge.Forward("(car 1 2 3"));
    }

    [Fact]
    public void YqArchBootstrapThenExecuteDrawsAWall()
    {
        var catalog = Path.Combine(_dir, "catalog.json");
        // A one-entry catalog mapping alias ww to yq_wall, so Execute below can resolve the alias.
        File.WriteAllText(catalog, """[{"Line":1,"Category":"wall","Alias":"ww","Command":"yq_wall","Description":"wall","Rating":5,"Tags":[]}]""");
        Set("YQARCH_CATALOG_PATH", catalog);
        Set("YQARCH_SYS_PATH", Path.Combine(TestHost.Root, "stubs", "YQArch", "sys"));
        using var bridge = new BridgeService(new AutoCadComAdapter());
        var yq = new YqArchService(bridge.Adapter);

        Assert.Contains("\"runtime_loaded\":\"NOT_LOADED\"", JsonSerializer.Serialize(yq.Status(true)));
        Assert.Contains("YQARCH_BOOTSTRAP_STATUS=LOADED", yq.BootstrapRuntime());
        Assert.Contains("\"runtime_loaded\":\"LOADED\"", JsonSerializer.Serialize(yq.Status(true)));

        // The inputs T, 200, 0,0, 6000,0 and a final empty answer are fed in order to yq_wall's
        // prompts.
        var result = yq.Execute("ww", ["T", "200", "0,0", "6000,0", ""], true);
        Assert.Contains("YQARCH_COMMAND=yq_wall", result);
        Assert.Equal("SELESAI | 1", bridge.Forward(CountOn("A-WALL")));
        // The wall outline is 200 thick, centred on the line.
        Assert.Equal("SELESAI | (0.0 100.0)", bridge.Forward("(cdr (assoc 10 (entget (entlast))))"));
        // Expects exactly one resource match for the query "pintu" with a limit of 10.
        Assert.Single(yq.FindResources("pintu", 10));
    }

    [Fact]
    public void WithoutAutoCadEveryStatusIsDisconnected()
    {
        // Setting null removes the variable, so the adapter has no ProgID to create, and both
        // bridge calls below throw.
        Set("AUTOCAD_PROGID", null);
        using var bridge = new BridgeService(new AutoCadComAdapter());
        Assert.Throws<InvalidOperationException>(() => bridge.Status());
        Assert.Throws<InvalidOperationException>(() => bridge.Forward("(+ 1 2)"));
        var status = JsonSerializer.Serialize(new YqArchService(bridge.Adapter).Status(true));
        // YqArchService.Status reports the lost connection as text instead of throwing, and leaves
        // the runtime unprobed.
        Assert.Contains("\"autocad_connection\":\"DISCONNECTED | ", status);
        Assert.Contains("\"runtime_loaded\":\"NOT_PROBED\"", status);
    }
}
