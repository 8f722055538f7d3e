// STAND-IN for the local AI servers of AiApiClient's "Local AI": Ollama on 127.0.0.1:11434
// (GET /api/tags, POST /api/generate) and LM Studio on 127.0.0.1:1234 (GET /v1/models,
// POST /v1/chat/completions). No model runs here: it lists no models, and a completion answers
// with the prompt it was given.
using System.Text.Json.Nodes;

namespace StandInServer;

public static class LocalAiStandIn
{
    public static void MapLocalAiStandIn(this WebApplication app)
    {
        var ollama = app.MapGroup("/api").RequireHost("*:11434");
        ollama.MapGet("/tags", () => Results.Json(new { models = Array.Empty<object>() }));
        ollama.MapPost("/generate", (JsonObject body) =>
            Results.Json(new { model = (string?)body["model"], response = (string?)body["prompt"], done = true }));

        var lmStudio = app.MapGroup("/v1").RequireHost("*:1234");
        lmStudio.MapGet("/models", () => Results.Json(new { @object = "list", data = Array.Empty<object>() }));
        lmStudio.MapPost("/chat/completions", (JsonObject body) =>
        {
            var prompt = (body["messages"] as JsonArray ?? []).LastOrDefault(m => (string?)m?["role"] == "user")?["content"];
            return Results.Json(new
            {
                @object = "chat.completion",
                model = (string?)body["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content = (string?)prompt }, finish_reason = "stop" } }
            });
        });
    }
}
