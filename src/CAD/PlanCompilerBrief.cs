/*
 * Holds, as one compile-time constant, the prompt that asks an AI assistant to answer with a
 * single JSON object of the form {"plan":[...]} instead of AutoLISP or command sequences. The text
 * lists each op the assistant may use and its fields, explains how to place named rectangles
 * relative to one another, and sets numbered rules on ordering and units. It ends with a complete
 * example plan. The class has no logic, so renaming an op or field here changes what the assistant
 * is told to produce.
 */
namespace AutocadMcpAi.CAD;

/// <summary>
/// The instructions given to an AI assistant so that it replies with a JSON drawing plan
/// for the local plan compiler instead of AutoLISP or command-line sequences.
/// </summary>
public static class PlanCompilerBrief
{
    /// <summary>
    /// The raw string literal lets the JSON keep its quotes and braces unescaped. Because the
    /// closing delimiter sits at column zero, no indentation is stripped, and the newline just
    /// before it is not part of the value. As a const, the value is copied into other assemblies
    /// that reference it when they are built, so they must be rebuilt to see an edit. As a worked
    /// example, roomA at [0,0] with width 3000 has its right edge at x=3000, so gap 200 asks for
    /// roomB's left edge at x=3200.
    /// </summary>
    public const string Text = """
I am using a local AutoCAD plan compiler. Do NOT write AutoLISP. Do NOT give
command-line sequences. Instead, give me a PLAN as JSON, and the compiler will
turn it into AutoCAD entities deterministically.

Reply with ONE JSON object of this exact shape:

{"plan":[ ...ops... ]}

Supported ops (ONLY these - any other op is rejected, never guessed):

  {"op":"style","name":"ARIAL","font":"arial.ttf","widthFactor":1.0}
      Creates a TEXT STYLE. "font" may be a TrueType file (arial.ttf, isocp.ttf)
      or an SHX font (isocp.shx). This is how the FONT TYPE is chosen.

  {"op":"dimstyle","name":"MCP-DIM","arrowSize":2.5,"textHeight":3.5,
   "textGap":1.0,"extensionLineExtend":1.25,"decimals":0,"scale":1.0}
      Creates a DIMENSION STYLE. "arrowSize" is the arrow size (DIMASZ).
      "textHeight" is the dimension text height (DIMTXT).

  {"op":"layer","name":"A-WALL","color":7,"linetype":"Continuous"}
      Creates a layer. Colours are AutoCAD indices (1 red, 2 yellow, 3 green,
      4 cyan, 5 blue, 6 magenta, 7 white/black, 8 grey).

  {"op":"line","from":[x,y],"to":[x,y],"layer":"0"}
  {"op":"polyline","points":[[x,y],...],"closed":true,"layer":"0"}
  {"op":"rect","at":[x,y],"width":W,"height":H,"layer":"0"}

  {"op":"wall","from":[x,y],"to":[x,y],"thickness":200,"layer":"A-WALL",
   "capEnds":false}
      ONE wall segment. Give the wall AXIS (centre line); the compiler draws
      the TWO parallel faces, offsetting by thickness/2 each side.
      WARNING: a lone wall segment cannot know about its neighbours, so at
      corners its faces OVERSHOOT and cross. Use "wallLoop" for rooms.

  {"op":"wallLoop","points":[[x,y],[x,y],[x,y],[x,y]],"closed":true,
   "thickness":200,"layer":"A-WALL"}
      PREFERRED FOR ROOMS. Give the wall AXIS as a closed polyline (the
      centre lines of the walls, one point per corner) and the compiler
      MITERS every corner: it solves the true intersection of the two wall
      faces meeting at each vertex, producing exactly two clean closed
      polylines - an outer face and an inner face - with NO overshoot and
      NO gaps. Use this instead of one "wall" per side whenever walls meet.

  {"op":"circle","center":[x,y],"radius":R,"layer":"0"}

  {"op":"text","at":[x,y],"height":250,"text":"BILIK A",
   "style":"ARIAL","layer":"A-TEXT","rotation":0}
      "height" is the TEXT SIZE in drawing units. "style" selects the font.

  {"op":"dimlinear","from":[x,y],"to":[x,y],"at":[x,y],
   "dimStyle":"MCP-DIM","style":"ARIAL","layer":"A-DIMS"}
  {"op":"dimaligned","from":[x,y],"to":[x,y],"at":[x,y],"dimStyle":"MCP-DIM"}
      "from"/"to" are the measured points; "at" is where the dimension line sits.

  {"op":"zoom"}
      Zooms to extents. Put this last.

NAMED RECTANGLES AND RELATIVE PLACEMENT - the compiler does the arithmetic
for you, so you never have to compute coordinates yourself:

  {"op":"rect","named":"roomA","at":[0,0],"width":3000,"height":2500}
  {"op":"rect","named":"roomB",
   "relative":{"to":"roomA","edge":"right","gap":200},
   "width":3000,"height":2500}
      Places roomB so its LEFT edge is 200 units right of roomA's RIGHT edge.
      "edge" may be right, left, top or bottom. You may also give "width" and
      "height" or let them default to the reference room's size.

MANDATORY RULES:
  1. Use ONLY the ops listed above. If you need something else, SAY SO -
     do not invent an op.
  2. Give real numbers. Never write a formula, a variable name, or a placeholder.
  3. Prefer "named" + "relative" over computing absolute coordinates. The
     compiler never makes arithmetic mistakes; you can.
  4. Use drawn dimensions, not text, for measurements.
  5. Create the text style before any text that uses it, and the dimension
     style before any dimension that uses it.
  6. Units are whatever the drawing uses (commonly millimetres). State the unit
     you are assuming at the top of your reply.
  7. Output the JSON in ONE fenced code block and nothing else in that block.

Example of a complete, valid plan:

{"plan":[
  {"op":"style","name":"ARIAL","font":"arial.ttf"},
  {"op":"dimstyle","name":"MCP-DIM","arrowSize":2.5,"textHeight":3.5,"decimals":0},
  {"op":"layer","name":"A-WALL","color":7},
  {"op":"layer","name":"A-TEXT","color":3},
  {"op":"rect","named":"roomA","at":[0,0],"width":3000,"height":2500,"layer":"A-WALL"},
  {"op":"rect","named":"roomB",
   "relative":{"to":"roomA","edge":"right","gap":200},"width":3000,"height":2500,
   "layer":"A-WALL"},
  {"op":"text","at":[200,1200],"height":250,"text":"BILIK A","style":"ARIAL",
   "layer":"A-TEXT"},
  {"op":"dimaligned","from":[0,0],"to":[3000,0],"at":[1500,-600],
   "dimStyle":"MCP-DIM","style":"ARIAL","layer":"A-WALL"},
  {"op":"zoom"}
]}
""";
}
