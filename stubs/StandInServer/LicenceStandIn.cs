// STAND-IN for the maker's licence server: it holds no keys, tokens or trials, so it refuses
// every call with the code a licence server gives for that case. It never grants anything.
// Routes under /api (set AUTOCAD_MCP_LICENCE_URL=http://127.0.0.1:PORT/api).
using System.Text.Json.Nodes;

namespace StandInServer;

public static class LicenceStandIn
{
    public static void MapLicenceStandIn(this WebApplication app)
    {
        // No trial is given to any device: its device limit is nil.
        app.MapPost("/api/trial", (JsonObject? body) => Refuse(body, 403, "DEVICE_LIMIT",
            "Cubaan tidak dapat diberikan kepada peranti ini."));
        // No key is known here.
        app.MapPost("/api/activate", (JsonObject? body) => Refuse(body, 404, "NOT_FOUND", "Kunci lesen tidak dijumpai."));
        app.MapPost("/api/transfer", (JsonObject? body) => Refuse(body, 404, "NOT_FOUND", "Kunci lesen tidak dijumpai."));
        // No purchase is recorded for any device.
        app.MapPost("/api/claim", (JsonObject? body) => Refuse(body, 404, "NOT_FOUND", "Tiada pembelian untuk peranti ini."));
        // No token was ever issued here.
        app.MapPost("/api/heartbeat", (JsonObject? body) => Refuse(body, 401, "TOKEN_INVALID", "Token lesen tidak sah."));
    }

    private static IResult Refuse(JsonObject? body, int status, string code, string message)
    {
        if (string.IsNullOrWhiteSpace((string?)body?["installId"]))
            return Results.Json(new { ok = false, code = "BAD_REQUEST", message = "installId diperlukan." }, statusCode: 400);
        return Results.Json(new { ok = false, code, message }, statusCode: status);
    }
}
