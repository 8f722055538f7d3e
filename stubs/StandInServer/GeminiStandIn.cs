// STAND-IN for the Gemini Interactions API (POST {GEMINI_API_BASE_URL}/interactions, here
// http://127.0.0.1:PORT/v1beta/interactions), the only route GeminiApiAgent calls. No model runs
// here: a text input gets one function_call step for a tool declared in the request (the one
// whose name the prompt mentions, else the first; each required string argument is the prompt),
// and function_result inputs get a text step quoting each result.
using System.Text.Json.Nodes;

namespace StandInServer;

public static class GeminiStandIn
{
    public static void MapGeminiStandIn(this WebApplication app)
    {
        app.MapPost("/v1beta/interactions", (HttpRequest request, JsonObject body) =>
        {
            if (string.IsNullOrWhiteSpace(request.Headers["x-goog-api-key"]))
                return Error(401, "API key not valid. Please pass a valid API key.");

            var steps = new JsonArray();
            if (body["input"] is JsonValue value && value.TryGetValue(out string? prompt))
            {
                var tools = (body["tools"] as JsonArray ?? []).OfType<JsonObject>().ToList();
                if (tools.Count == 0)
                    return Error(400, "No tools declared; this stand-in answers text only with a function call.");
                var tool = tools.FirstOrDefault(t => prompt.Contains((string?)t["name"] ?? "\0", StringComparison.OrdinalIgnoreCase)) ?? tools[0];
                var arguments = new JsonObject();
                foreach (var name in (tool["parameters"]?["required"] as JsonArray ?? []).Select(n => (string?)n))
                    if (name is not null && (string?)tool["parameters"]?["properties"]?[name]?["type"] == "string")
                        arguments[name] = prompt;
                steps.Add(new JsonObject
                {
                    ["type"] = "function_call",
                    ["id"] = "call_" + Guid.NewGuid().ToString("N"),
                    ["name"] = (string?)tool["name"],
                    ["arguments"] = arguments
                });
            }
            else if (body["input"] is JsonArray items)
            {
                foreach (var item in items.OfType<JsonObject>().Where(i => (string?)i["type"] == "function_result"))
                {
                    var text = string.Join("\n", (item["result"] as JsonArray ?? []).Select(r => (string?)r?["text"]));
                    steps.Add(new JsonObject { ["type"] = "text", ["text"] = $"Keputusan {(string?)item["name"]}: {text}" });
                }
            }

            if (steps.Count == 0)
                return Error(400, "input must be text or function_result items.");
            return Results.Json(new JsonObject
            {
                ["id"] = "int_" + Guid.NewGuid().ToString("N"),
                ["model"] = (string?)body["model"],
                ["status"] = "completed",
                ["steps"] = steps
            });
        });
    }

    private static IResult Error(int code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: code);
}
