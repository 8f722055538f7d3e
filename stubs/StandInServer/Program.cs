// STAND-IN SERVER: not the maker's servers and not Google's. One small loopback host that stands
// in for the outside servers the program reaches: the licence server (refuses every call), the
// update server (a signed manifest and its file), the Gemini Interactions API, and Ollama
// (127.0.0.1:11434) / LM Studio (127.0.0.1:1234) for "Local AI".
// Start: build/StandInServer [--urls=http://127.0.0.1:8790]
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
string main = builder.Configuration["urls"] ?? "http://127.0.0.1:8790";
builder.WebHost.UseUrls(main, "http://127.0.0.1:11434", "http://127.0.0.1:1234");
var app = builder.Build();

app.MapGet("/health", () => Results.Json(new { status = "ok", server = "stand-in" }));
app.MapLicenceStandIn();
app.MapUpdateStandIn();
app.MapGeminiStandIn();
app.MapLocalAiStandIn();

app.Run();
