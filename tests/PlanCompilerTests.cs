/*
 * Compiles JSON plans with PlanCompiler and checks the CompileResult: the Ok flag, the entity,
 * layer and style counts, the extents, the AutoLISP chunks it emits and the errors for rejected
 * ops. Polylines and Number read the chunk text back: Polylines splits the joined chunks at each
 * "(entmake" and collects the group-10 vertex pairs of LWPOLYLINE entities. Each test builds its
 * own compiler, so the tests share no state.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AutocadMcpAi.CAD;

namespace AutocadMcpAi.Tests;

/// <summary>The JSON plan compiler that the legacy window's Run and cad_compile_plan use.</summary>
public sealed class PlanCompilerTests
{
    // The vertices of each LWPOLYLINE entmake, in chunk order, as "x,y x,y ...".
    private static string[] Polylines(PlanCompiler.CompileResult result) =>
        string.Concat(result.Chunks).Split("(entmake").Where(s => s.Contains("\"LWPOLYLINE\""))
            .Select(s => string.Join(" ", Regex.Matches(s, @"\(10 (\S+) (\S+) 0\.0\)")
                .Select(m => Number(m.Groups[1].Value) + "," + Number(m.Groups[2].Value))))
            .ToArray();

    /// <summary>
    /// Parses with the invariant culture and prints the shortest form, so "-100.0" becomes "-100"
    /// and "1500.0" becomes "1500". This lets expected vertices be written as integers on any
    /// machine locale.
    /// </summary>
    private static string Number(string lisp) => double.Parse(lisp, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

    [Fact]
    public void BriefExamplePlanCompilesToChunksWithCountsExtentsAndRelativeRoom()
    {
        string text = PlanCompilerBrief.Text;
        // The plan is taken from the brief text itself, from the first '{' after the "Example of a
        // complete" heading to the end of the text, so the test follows whatever example the brief
        // shows.
        string example = text.Substring(text.IndexOf('{', text.IndexOf("Example of a complete", StringComparison.Ordinal)));

        PlanCompiler.CompileResult result = new PlanCompiler().Compile(example);

        Assert.True(result.Ok, string.Join("; ", result.Errors));
        // A tuple compares all four counts at once: four entities, two layers, one text style and
        // one dimension style.
        Assert.Equal((4, 2, 1, 1), (result.Entities, result.Layers, result.TextStyles, result.DimensionStyles));
        // Extents read as min x, min y, max x, max y, which the wall test's values also bear out;
        // the -600 comes from the dimension line placed below the drawing.
        Assert.Equal(new double[] { 0, -600, 6200, 2500 }, result.Extents);
        Assert.Equal(result.Chunks.Sum(c => c.Length), result.CharacterCount);
        // Every chunk is a self-contained (progn ... (princ)) of at most 1500 characters.
        Assert.All(result.Chunks, c => Assert.True(c.StartsWith("(progn ") && c.EndsWith("(princ))") && c.Length <= 1500));
        string all = string.Concat(result.Chunks);
        // Equal counts of '(' and ')' over all the text is a coarse balance check that also counts
        // parentheses inside string values.
        Assert.Equal(all.Count(c => c == '('), all.Count(c => c == ')'));
        // Index 1 is the second polyline in chunk order, the room placed relative to the first,
        // which spans x 3200 to 6200 and y 0 to 2500.
        Assert.Equal("3200,0 6200,0 6200,2500 3200,2500", Polylines(result)[1]);
        Assert.Contains("(command \"._-DIMSTYLE\" \"_R\" \"MCP-DIM\")", all);
        // Each "_non" before a point turns off object snap for that pick, so the dimension uses
        // the exact coordinates.
        Assert.Contains("(command \"._DIMALIGNED\" \"_non\" '(0.0 0.0) \"_non\" '(3000.0 0.0) \"_non\" '(1500.0 -600.0))", all);
        Assert.Contains("(1 . \"BILIK A\")", all);
        Assert.EndsWith("(command \"._ZOOM\" \"_E\") (princ))", all);
    }

    [Fact]
    public void WallLoopMitersEveryCornerAtTheFacesIntersection()
    {
        PlanCompiler.CompileResult square = new PlanCompiler().Compile(
            """{"plan":[{"op":"wallLoop","points":[[0,0],[4000,0],[4000,3000],[0,3000]],"thickness":200,"layer":"A-WALL"}]}""");
        PlanCompiler.CompileResult open = new PlanCompiler().Compile(
            """{"plan":[{"op":"wallLoop","points":[[0,0],[1000,0],[1000,1000]],"closed":false,"thickness":200}]}""");

        Assert.True(square.Ok && open.Ok);
        Assert.Equal(2, square.Entities);
        // With thickness 200, each face lies 100 from the centreline, so the 4000 by 3000 square
        // gives an outer face from -100 to 4100 and an inner face from 100 to 3900, with the faces
        // meeting at each corner.
        Assert.Equal(["-100,-100 4100,-100 4100,3100 -100,3100", "100,100 3900,100 3900,2900 100,2900"], Polylines(square));
        // Group 70 value 1 marks a closed polyline, once for each face.
        Assert.Equal(2, Regex.Matches(string.Concat(square.Chunks), @"\(70 \. 1\)").Count);
        // In the open loop the end points stay at x 0 and y 1000. Only the corner at (1000,0) is
        // mitered, to (1100,-100) outside and (900,100) inside.
        Assert.Equal(["0,-100 1100,-100 1100,1000", "0,100 900,100 900,1000"], Polylines(open));
        Assert.Equal(2, Regex.Matches(string.Concat(open.Chunks), @"\(70 \. 0\)").Count);
    }

    [Fact]
    public void WallDrawsBothFacesAndCapsTheEnds()
    {
        PlanCompiler.CompileResult result = new PlanCompiler().Compile(
            """{"plan":[{"op":"wall","from":[0,0],"to":[0,1000],"thickness":200,"capEnds":true}]}""");

        // Four entities: the two faces plus one cap at each end.
        Assert.Equal(4, result.Entities);
        Assert.Equal(new double[] { -100, 0, 100, 1000 }, result.Extents);
        // The vertical wall on x 0 gives faces at x -100 and x 100; the third string is the cap
        // across the start.
        Assert.Contains("(10 -100.0 0.0 0.0) (11 -100.0 1000.0 0.0)", result.Chunks[0]);
        Assert.Contains("(10 100.0 0.0 0.0) (11 100.0 1000.0 0.0)", result.Chunks[0]);
        Assert.Contains("(10 -100.0 0.0 0.0) (11 100.0 0.0 0.0)", result.Chunks[0]);
    }

    [Theory]
    [InlineData("""{"op":"arc","center":[0,0],"radius":5}""", "op \"arc\" tidak disokong")]
    [InlineData("""{"op":"line","from":[0,0]}""", "\"to\" tiada")]
    [InlineData("""{"op":"circle","center":[0,"y"],"radius":5}""", "\"center\" ialah teks \"y\"")]
    [InlineData("""{"op":"rect","at":[0,0],"width":"3000+200","height":100}""", "\"width\" ialah teks \"3000+200\"")]
    [InlineData("""{"op":"text","at":[0,0],"height":250,"text":"A","style":"ROMANS"}""", "gaya teks \"ROMANS\" belum dicipta")]
    [InlineData("""{"op":"dimlinear","from":[0,0],"to":[1,0],"at":[0,1],"dimStyle":"X"}""", "gaya dimensi \"X\" belum dicipta")]
    [InlineData("""{"op":"rect","relative":{"to":"roomZ","edge":"right","gap":200}}""", "rujukan \"roomZ\" tidak dikenali")]
    public void RejectedPlanNamesTheOpIndexAndYieldsNoChunks(string badOp, string expected)
    {
        // The bad op always sits at index 1, between a valid layer op and a zoom, so each error
        // must begin "plan[1] (".
        PlanCompiler.CompileResult result = new PlanCompiler().Compile(
            """{"plan":[{"op":"layer","name":"A"},""" + badOp + """,{"op":"zoom"}]}""");

        Assert.False(result.Ok);
        string error = Assert.Single(result.Errors);
        Assert.StartsWith("plan[1] (", error);
        Assert.Contains(expected, error);
        // A rejected plan yields no chunks at all, not even those for the valid ops before the
        // error.
        Assert.Empty(result.Chunks);
        Assert.Equal(0, result.CharacterCount);
    }
}
