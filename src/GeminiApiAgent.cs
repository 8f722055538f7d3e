/*
 * Runs a console chat loop that sends prompts to the Gemini Interactions API and lets the model
 * drive AutoCAD and YQArch operations through function calling. ExecutePromptAsync posts a prompt
 * with a fixed tool list and system instruction. It runs each function_call step the model returns
 * through ExecuteTool, which forwards to AutoCadMcpTools with the shared BridgeService, and posts
 * the results back under the previous interaction id until a response has no calls.
 * CreateInteractionAsync owns the HTTP exchange and its retries. BuildTools produces the function
 * declarations once per agent, and their names must match the switch arms in ExecuteTool.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutocadMcpAi;

public sealed class GeminiApiAgent
{
    private const string DefaultModel = "gemini-3.8-flash";
    /// <summary>
    /// Resolved once when the type is initialised, so changing GEMINI_API_BASE_URL later in the
    /// process has no effect. Trailing slashes are trimmed so that a base ending in "/" still
    /// yields a single slash before "interactions"; an empty variable falls back to the public
    /// v1beta base.
    /// </summary>
    private static readonly string Endpoint = (Environment.GetEnvironmentVariable("GEMINI_API_BASE_URL") is { Length: > 0 } baseUrl
        ? baseUrl.TrimEnd('/') : "https://generativelanguage.googleapis.com/v1beta") + "/interactions";
    /// <summary>
    /// Caps how many batches of tool calls one prompt may trigger before ExecutePromptAsync gives
    /// up.
    /// </summary>
    private const int MaxToolRounds = 12;

    private readonly HttpClient _http;
    private readonly BridgeService _bridge;
    private readonly string _apiKey;
    private readonly string _model;
    /// <summary>
    /// Built once in the constructor and deep-cloned into every request, because a JsonNode can
    /// belong to only one parent.
    /// </summary>
    private readonly JsonArray _tools;
    private readonly Action<string>? _trace;
    /// <summary>
    /// Sent as system_instruction on every request, including the follow-ups that carry tool
    /// results, not only the first one.
    /// </summary>
    private readonly string _systemInstruction =
        "You are the Gemini controller for AutoCAD MCP AI. " +
        "Operate the connected AutoCAD 2026 instance through the provided local tools. " +
        "Prefer semantic CAD/YQArch tools over raw native AutoCAD commands. " +
        "For a request to build a 3-bedroom house, prefer yqarch_build_house_3bed or cad_execute_workflow and include dimensions and labels when requested. " +
        "Use yqarch_search or yqarch_help when YQArch semantics are uncertain. " +
        "After geometry changes, use cad_verify_drawing when useful. " +
        "Do not invent tool results. Report the actual tool output clearly.";

    /// <summary>
    /// Null http or bridge, and an empty or whitespace key, fail here rather than on the first
    /// request. The key and model are trimmed, and a blank model falls back to DefaultModel.
    /// </summary>
    public GeminiApiAgent(HttpClient http, BridgeService bridge, string apiKey, string? model = null, Action<string>? trace = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _apiKey = string.IsNullOrWhiteSpace(apiKey)
            ? throw new ArgumentException("Gemini API key is required.", nameof(apiKey))
            : apiKey.Trim();
        _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
        _trace = trace;
        _tools = BuildTools();
    }

    /// <summary>
    /// Sends banner and progress text to the supplied callback when one is given, otherwise to
    /// standard output. Model answers and errors in RunInteractiveAsync bypass this and always go
    /// to the console.
    /// </summary>
    private void Trace(string text)
    {
        if (_trace is not null)
        {
            _trace(text);
            return;
        }

        Console.WriteLine(text);
    }

    /// <summary>
    /// The loop ends on cancellation, on end of input (ReadLine returns null), or on /exit or /quit
    /// in any letter case. Blank lines are skipped without calling the API.
    /// </summary>
    public async Task RunInteractiveAsync(CancellationToken cancellationToken = default)
    {
        Trace("================================================");
        Trace(" AutoCAD MCP AI — Gemini API Local Agent");
        Trace("================================================");
        Trace("Model     : " + _model);
        Trace("API       : Gemini Interactions API");
        Trace("Tools     : 17 local AutoCAD/YQArch tools");
        Trace("Network   : only Gemini API; no public MCP URL/tunnel required");
        Trace("");
        // SafeStatus keeps a bridge failure from aborting the banner; it shows a DISCONNECTED line
        // instead.
        Trace("AutoCAD   : " + SafeStatus());
        Trace("");
        Trace("Contoh:");
        Trace("  Bina rumah 3 bilik lengkap dengan pintu, tingkap dan dimension.");
        Trace("  Semak status AutoCAD.");
        Trace("  Cari arahan YQArch untuk staircase.");
        Trace("Taip /exit untuk keluar.");
        Trace("");

        while (!cancellationToken.IsCancellationRequested)
        {
            Trace("Gemini> ");
            var prompt = Console.ReadLine();
            if (prompt is null)
            {
                break;
            }

            prompt = prompt.Trim();
            if (prompt.Length == 0)
            {
                continue;
            }

            if (prompt.Equals("/exit", StringComparison.OrdinalIgnoreCase)
                || prompt.Equals("/quit", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            // Every failure of one prompt, including an OperationCanceledException from the token,
            // is printed to standard error and the loop goes on. The while condition then stops
            // the loop if cancellation was the cause.
            try
            {
                Trace("");
                var response = await ExecutePromptAsync(prompt, cancellationToken);
                Console.WriteLine(response);
                Trace("");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("GEMINI ERROR: " + ex.Message);
                Trace("");
            }
        }
    }

    /// <summary>
    /// Each call starts a fresh interaction with no previous id, so prompts entered one after
    /// another in the interactive loop are not chained to each other here.
    /// </summary>
    public async Task<string> ExecutePromptAsync(string prompt, CancellationToken cancellationToken = default)
    {
        var response = await CreateInteractionAsync(JsonValue.Create(prompt)!, null, cancellationToken);

        // Each round takes one response and either returns its text or runs all of its function
        // calls and posts the results. Once twelve batches have been run, the loop ends and the
        // method throws.
        for (int round = 0; round < MaxToolRounds; round++)
        {
            // A response with no steps array is treated as having no steps, so it falls through to
            // the text path.
            var steps = response["steps"]?.AsArray() ?? [];
            var functionCalls = steps
                .Select(x => x?.AsObject())
                .Where(x => string.Equals(x?["type"]?.GetValue<string>(), "function_call", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (functionCalls.Count == 0)
            {
                // Prefers the top-level output_text, then joins the text steps, then returns a
                // fixed message, so the caller always receives a non-null string.
                return response["output_text"]?.GetValue<string>() ?? ExtractOutputText(steps) ?? "Gemini returned no text.";
            }

            var results = new JsonArray();
            foreach (var call in functionCalls)
            {
                var name = call?["name"]?.GetValue<string>() ?? string.Empty;
                // When the model supplies no id, a random 32-hex-digit id is used so that call_id
                // is never empty.
                var callId = call?["id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
                // Missing arguments become an empty object, so RequiredString reports the named
                // field as required rather than failing on null.
                var arguments = call?["arguments"]?.AsObject() ?? [];

                Trace($"[TOOL] {name}");
                Trace("       " + arguments.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));

                string output;
                // Unknown tool names, missing required fields, wrongly typed arguments and bridge
                // failures are all turned into a TOOL_ERROR JSON string. That string goes back to
                // the model as the result, so one bad call does not abort the prompt.
                try
                {
                    output = ExecuteTool(name, arguments);
                }
                catch (Exception ex)
                {
                    output = JsonSerializer.Serialize(new { error = "TOOL_ERROR", tool = name, message = ex.Message });
                }

                Trace($"[DONE] {name}");

                // One function_result per call, in the same order as the calls, all sent together
                // in the next request.
                results.Add(new JsonObject
                {
                    ["type"] = "function_result",
                    ["name"] = name,
                    ["call_id"] = callId,
                    ["result"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["type"] = "text",
                            ["text"] = output
                        }
                    }
                });
            }

            // The follow-up input is only the results array. Earlier context comes from
            // previous_interaction_id, which is omitted if the response carried no id.
            response = await CreateInteractionAsync(
                results,
                response["id"]?.GetValue<string>(),
                cancellationToken);
        }

        throw new InvalidOperationException($"Gemini exceeded the maximum tool rounds ({MaxToolRounds}).");
    }

    /// <summary>
    /// Posts one interaction request and returns the parsed JSON object. The body is serialised
    /// once and resent unchanged on each retry.
    /// </summary>
    private async Task<JsonObject> CreateInteractionAsync(
        JsonNode input,
        string? previousInteractionId,
        CancellationToken cancellationToken)
    {
        var request = new JsonObject
        {
            ["model"] = _model,
            ["input"] = input.DeepClone(),
            ["tools"] = _tools.DeepClone(),
            ["system_instruction"] = _systemInstruction
        };

        if (!string.IsNullOrWhiteSpace(previousInteractionId))
        {
            request["previous_interaction_id"] = previousInteractionId;
        }

        var payload = request.ToJsonString();
        var delay = TimeSpan.FromSeconds(2);

        // Up to five attempts. After a retryable status the waits are 2, 4, 8 and 16 seconds, with
        // doubling capped at 30. Exceptions thrown by SendAsync itself, such as network failures,
        // are not retried and propagate.
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            // A new request message is built on every attempt, because an HttpRequestMessage
            // cannot be sent twice.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, Endpoint);
            httpRequest.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            httpRequest.Headers.Add("x-goog-api-key", _apiKey);
            httpRequest.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            // ResponseHeadersRead returns once headers arrive. The body is then read in full as a
            // string whether the status is success or failure.
            using var response = await _http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    return JsonNode.Parse(body)?.AsObject()
                        ?? throw new InvalidOperationException("Gemini API returned invalid JSON.");
                }
                catch (JsonException ex)
                {
                    // Only parse errors are wrapped here. A valid JSON body that is not an object,
                    // such as an array, fails in AsObject instead.
                    throw new InvalidOperationException("Gemini API returned malformed JSON: " + ex.Message);
                }
            }

            // Only 429, 500, 502, 503 and 504 are retried. Any other status, or any failure on the
            // fifth attempt, throws with the API's error message.
            if (response.StatusCode is not (
                    System.Net.HttpStatusCode.TooManyRequests
                    or System.Net.HttpStatusCode.InternalServerError
                    or System.Net.HttpStatusCode.BadGateway
                    or System.Net.HttpStatusCode.ServiceUnavailable
                    or System.Net.HttpStatusCode.GatewayTimeout)
                || attempt == 5)
            {
                throw new InvalidOperationException(
                    $"Gemini API HTTP {(int)response.StatusCode}: {ExtractApiError(body)}");
            }

            // The counter shows attempt over 4 because only attempts 1 to 4 can wait before
            // another try.
            Trace($"Gemini API HTTP {(int)response.StatusCode}; cuba semula dalam {delay.TotalSeconds:0} saat ({attempt}/{5 - 1})...");
            await Task.Delay(delay, cancellationToken);
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
        }

        throw new InvalidOperationException("Gemini API request failed after retry attempts.");
    }

    /// <summary>
    /// Turns any bridge exception into a status string so that the startup banner never throws.
    /// </summary>
    private string SafeStatus()
    {
        try
        {
            return _bridge.Status();
        }
        catch (Exception ex)
        {
            return "DISCONNECTED | " + ex.Message;
        }
    }

    /// <summary>
    /// Maps each declared tool name to its AutoCadMcpTools call with the shared bridge. Defaults
    /// here, such as a width of 12000 mm, depth 9000, walls 200, bedroom depth 4500 and limits of
    /// 12 or 30, apply only when the model omits the field, because the schemas do not declare
    /// defaults. Any name without an arm throws, and ExecutePromptAsync returns that as a
    /// TOOL_ERROR.
    /// </summary>
    private string ExecuteTool(string name, JsonObject a) => name switch
    {
        "autocad_status" => AutoCadMcpTools.AutoCadStatus(_bridge),
        "send_autocad_command" => AutoCadMcpTools.SendAutoCadCommand(_bridge, RequiredString(a, "command")),
        "zoom_extents" => AutoCadMcpTools.ZoomExtents(_bridge),

        "cad_capabilities" => AutoCadMcpTools.CadCapabilities(_bridge),
        "cad_source_status" => AutoCadMcpTools.CadSourceStatus(_bridge),
        "cad_plan" => AutoCadMcpTools.CadPlan(_bridge, RequiredString(a, "intent"), OptionalBool(a, "professional", true)),
        "cad_execute_workflow" => AutoCadMcpTools.CadExecuteWorkflow(_bridge,
            RequiredString(a, "intent"),
            OptionalString(a, "task", ""),
            OptionalBool(a, "professional", true),
            OptionalDouble(a, "width_mm", 12000),
            OptionalDouble(a, "depth_mm", 9000),
            OptionalDouble(a, "wall_thickness_mm", 200),
            OptionalDouble(a, "bedroom_depth_mm", 4500),
            OptionalBool(a, "include_dimensions", true),
            OptionalBool(a, "include_labels", true),
            OptionalBool(a, "ensure_loaded", true)),
        "cad_apply_professional_layers" => AutoCadMcpTools.CadApplyProfessionalLayers(_bridge),
        "cad_verify_drawing" => AutoCadMcpTools.CadVerifyDrawing(_bridge, OptionalBool(a, "professional", true)),

        "yqarch_status" => AutoCadMcpTools.YqArchStatus(_bridge, OptionalBool(a, "probe_loaded", true)),
        "yqarch_search" => AutoCadMcpTools.YqArchSearch(_bridge, RequiredString(a, "query"), OptionalInt(a, "limit", 12)),
        "yqarch_help" => AutoCadMcpTools.YqArchHelp(_bridge, RequiredString(a, "command_or_alias")),
        "yqarch_execute" => AutoCadMcpTools.YqArchExecute(_bridge,
            RequiredString(a, "command_or_alias"),
            OptionalStringArray(a, "input_sequence"),
            OptionalBool(a, "ensure_loaded", true)),
        "yqarch_bootstrap" => AutoCadMcpTools.YqArchBootstrap(_bridge),
        "yqarch_find_resource" => AutoCadMcpTools.YqArchFindResource(_bridge,
            RequiredString(a, "query"),
            OptionalInt(a, "limit", 30)),
        "yqarch_house_recipe" => AutoCadMcpTools.YqArchHouseRecipe(_bridge,
            OptionalDouble(a, "width_mm", 12000),
            OptionalDouble(a, "depth_mm", 9000),
            OptionalDouble(a, "wall_thickness_mm", 200),
            OptionalDouble(a, "bedroom_depth_mm", 4500)),
        "yqarch_build_house_3bed" => AutoCadMcpTools.YqArchBuildHouse3Bed(_bridge,
            OptionalDouble(a, "width_mm", 12000),
            OptionalDouble(a, "depth_mm", 9000),
            OptionalDouble(a, "wall_thickness_mm", 200),
            OptionalDouble(a, "bedroom_depth_mm", 4500),
            OptionalBool(a, "include_dimensions", true),
            OptionalBool(a, "include_labels", true),
            OptionalBool(a, "ensure_loaded", true)),

        _ => throw new InvalidOperationException("Unknown Gemini tool: " + name)
    };

    /// <summary>
    /// Fails on a missing, null, empty or whitespace value with "&lt;name&gt; is required". A
    /// non-string JSON value fails inside GetValue instead. The value is returned untrimmed.
    /// </summary>
    private static string RequiredString(JsonObject a, string name)
    {
        var value = a[name]?.GetValue<string>();
        return string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(name + " is required") : value;
    }

    /// <summary>
    /// Only a missing key or a JSON null uses the default; an empty string passes through
    /// unchanged.
    /// </summary>
    private static string OptionalString(JsonObject a, string name, string defaultValue)
        => a[name]?.GetValue<string>() ?? defaultValue;

    private static bool OptionalBool(JsonObject a, string name, bool defaultValue)
        => a[name]?.GetValue<bool>() ?? defaultValue;

    /// <summary>
    /// A JSON null or a missing key yields the default. A string such as "12000" is not converted
    /// and throws, which surfaces as a TOOL_ERROR result.
    /// </summary>
    private static double OptionalDouble(JsonObject a, string name, double defaultValue)
        => a[name]?.GetValue<double>() ?? defaultValue;

    /// <summary>
    /// A fractional number such as 12.5 cannot be read as an int and throws, surfacing as a
    /// TOOL_ERROR result.
    /// </summary>
    private static int OptionalInt(JsonObject a, string name, int defaultValue)
        => a[name]?.GetValue<int>() ?? defaultValue;

    /// <summary>
    /// A missing key and a value of any non-array type both give null. Null elements inside the
    /// array become empty strings, keeping positions in the input sequence.
    /// </summary>
    private static string[]? OptionalStringArray(JsonObject a, string name)
        => a[name] is JsonArray arr ? arr.Select(x => x?.GetValue<string>() ?? string.Empty).ToArray() : null;

    /// <summary>
    /// Collects the text of every step whose type is text, drops blank ones and joins the rest with
    /// newlines. It returns null when none remain, so the caller's fallback message applies.
    /// </summary>
    private static string? ExtractOutputText(JsonArray steps)
    {
        var parts = steps
            .Select(x => x?.AsObject())
            .Where(x => string.Equals(x?["type"]?.GetValue<string>(), "text", StringComparison.OrdinalIgnoreCase))
            .Select(x => x?["text"]?.GetValue<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        return parts.Count == 0 ? null : string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Returns error.message from a JSON error body when present. Otherwise it returns the raw
    /// body, or a fixed note when the body is blank, so the thrown message is never empty.
    /// </summary>
    private static string ExtractApiError(string text)
    {
        try
        {
            var root = JsonNode.Parse(text)?.AsObject();
            var message = root?["error"]?["message"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
        }
        catch
        {
            // Keep raw response below.
        }

        return string.IsNullOrWhiteSpace(text) ? "No error body returned." : text;
    }

    /// <summary>
    /// Each entry's name must match an arm in ExecuteTool, or a call the model makes for it ends as
    /// a TOOL_ERROR. The descriptions and parameter schemas are all the model sees about each tool.
    /// </summary>
    private static JsonArray BuildTools()
    {
        var tools = new JsonArray();

        tools.Add(Fn("autocad_status", "Return AutoCAD connection and active drawing status.", Obj()));
        tools.Add(Fn("send_autocad_command", "Send native AutoCAD command text to the active drawing.",
            Obj(("command", Str("Complete native AutoCAD command sequence."))), "command"));
        tools.Add(Fn("zoom_extents", "Run AutoCAD Zoom Extents.", Obj()));

        tools.Add(Fn("cad_capabilities", "Describe the unified CAD tool layer and routing capabilities.", Obj()));
        tools.Add(Fn("cad_source_status", "Show CAD source priority: YQArch, other CAD MCP providers, then AutoCAD Native.",
            Obj()));
        tools.Add(Fn("cad_plan", "Convert natural-language CAD intent into a professional execution plan and select the suitable engine.",
            Obj(("intent", Str("Natural-language CAD task or intent.")),
                ("professional", Bool("Prefer professional layers, deterministic annotation and verification."))),
            "intent"));
        tools.Add(Fn("cad_execute_workflow", "Execute a high-level CAD workflow. For a 3-bedroom house, use the deterministic architectural recipe with dimensions and labels.",
            Obj(("intent", Str("Natural-language CAD intent.")),
                ("task", Str("Optional workflow task, such as house, layers, verify, or a primitive tool task.")),
                ("professional", Bool("Prefer professional layers, deterministic annotation and verification.")),
                ("width_mm", Num("House width in millimetres.")),
                ("depth_mm", Num("House depth in millimetres.")),
                ("wall_thickness_mm", Num("Wall thickness in millimetres.")),
                ("bedroom_depth_mm", Num("Bedroom-zone depth in millimetres.")),
                ("include_dimensions", Bool("Include dimensions.")),
                ("include_labels", Bool("Include room labels.")),
                ("ensure_loaded", Bool("Ensure YQArch is loaded before the house workflow."))),
            "intent"));
        tools.Add(Fn("cad_apply_professional_layers", "Create or apply the professional CAD layer scaffold.", Obj()));
        tools.Add(Fn("cad_verify_drawing", "Inspect the drawing and return CAD verification information.",
            Obj(("professional", Bool("Use professional verification rules when true.")))));

        tools.Add(Fn("yqarch_status", "Return YQArch runtime and AutoCAD integration status.",
            Obj(("probe_loaded", Bool("Probe whether YQArch is currently loaded.")))));
        tools.Add(Fn("yqarch_search", "Search the semantic YQArch command catalog and return matching commands.",
            Obj(("query", Str("Natural-language query or YQArch command/alias.")),
                ("limit", Int("Maximum number of matches."))), "query"));
        tools.Add(Fn("yqarch_help", "Return help and metadata for a YQArch command or alias.",
            Obj(("command_or_alias", Str("YQArch command name or alias."))), "command_or_alias"));
        tools.Add(Fn("yqarch_execute", "Execute a YQArch command or alias. Use search/help first when semantics are uncertain.",
            Obj(("command_or_alias", Str("YQArch command or alias.")),
                ("input_sequence", ArrStr("Interactive string inputs to supply to the command, in order.")),
                ("ensure_loaded", Bool("Ensure YQArch runtime is loaded before execution."))), "command_or_alias"));
        tools.Add(Fn("yqarch_bootstrap", "Load/bootstrap the bundled YQArch runtime into AutoCAD.", Obj()));
        tools.Add(Fn("yqarch_find_resource", "Search the full bundled YQArch resource tree for DWG, SLD, LSP, PAT and related resources.",
            Obj(("query", Str("Resource search query.")),
                ("limit", Int("Maximum number of resources."))), "query"));
        tools.Add(Fn("yqarch_house_recipe", "Return the deterministic 3-bedroom house recipe before execution.",
            Obj(("width_mm", Num("House width in millimetres.")),
                ("depth_mm", Num("House depth in millimetres.")),
                ("wall_thickness_mm", Num("Wall thickness in millimetres.")),
                ("bedroom_depth_mm", Num("Bedroom-zone depth in millimetres.")))));
        tools.Add(Fn("yqarch_build_house_3bed", "DEPRECATED for execution. Returns only a staged house plan; do not use this tool to draw the whole house.",
            Obj(("width_mm", Num("House width in millimetres.")),
                ("depth_mm", Num("House depth in millimetres.")),
                ("wall_thickness_mm", Num("Wall thickness in millimetres.")),
                ("bedroom_depth_mm", Num("Bedroom-zone depth in millimetres.")),
                ("include_dimensions", Bool("Include dimensions.")),
                ("include_labels", Bool("Include room labels.")),
                ("ensure_loaded", Bool("Ensure YQArch runtime is loaded.")))));

        return tools;
    }

    /// <summary>
    /// Wraps the properties in an object-typed parameters schema. Tools declared without required
    /// names get an empty required array rather than none.
    /// </summary>
    private static JsonObject Fn(string name, string description, JsonObject properties, params string[] required) => new()
    {
        ["type"] = "function",
        ["name"] = name,
        ["description"] = description,
        ["parameters"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(required.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray())
        }
    };

    /// <summary>
    /// Later fields with the same key overwrite earlier ones. Each schema object is attached here,
    /// which is why the helpers below build a fresh instance on each call instead of sharing one.
    /// </summary>
    private static JsonObject Obj(params (string Key, JsonObject Schema)[] fields)
    {
        var obj = new JsonObject();
        foreach (var field in fields)
        {
            obj[field.Key] = field.Schema;
        }

        return obj;
    }

    private static JsonObject Str(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description
    };

    /// <summary>
    /// Declared as number, so the model may send fractional millimetre values that OptionalDouble
    /// accepts.
    /// </summary>
    private static JsonObject Num(string description) => new()
    {
        ["type"] = "number",
        ["description"] = description
    };

    /// <summary>
    /// Declared as integer to match OptionalInt, which cannot read fractional values.
    /// </summary>
    private static JsonObject Int(string description) => new()
    {
        ["type"] = "integer",
        ["description"] = description
    };

    private static JsonObject Bool(string description) => new()
    {
        ["type"] = "boolean",
        ["description"] = description
    };

    /// <summary>
    /// The item schema restricts elements to strings, matching what OptionalStringArray reads.
    /// </summary>
    private static JsonObject ArrStr(string description) => new()
    {
        ["type"] = "array",
        ["description"] = description,
        ["items"] = new JsonObject { ["type"] = "string" }
    };
}
