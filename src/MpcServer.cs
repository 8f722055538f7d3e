/*
 * Hosts an MCP server for AutoCAD tools, over either stdio or streamable HTTP. Both modes register
 * the COM adapter and BridgeService as singletons. HTTP mode picks one of two tool classes from an
 * environment variable and rejects disallowed browser origins before CORS runs. Around each /mcp
 * request it records per-session client metadata in AiConnectionStore. It also serves a /health
 * probe and clears session records once the host stops.
 */
using Microsoft.AspNetCore.StaticFiles;
using AutocadMcpAi.AutoCAD;
using ModelContextProtocol.AspNetCore;

namespace AutocadMcpAi;

public static class MpcServer
{
    private const string ServerName = "Autocad MCP AI";
    private const string Version = "0.9.7.0";
    /// <summary>
    /// Used only when neither a --url= argument nor AUTOCAD_MCP_HTTP_URL supplies an address, so by
    /// default the server listens on loopback only.
    /// </summary>
    private const string DefaultUrl = "http://127.0.0.1:8765";
    private const string ExtensionId = "YOUR_CHROME_EXTENSION_ID";

    public static async Task RunStdioAsync()
    {
        // stdio ialah pelayan MCP tempatan; kekalkan permukaan penuh dan autocad_eval didedahkan.
        Environment.SetEnvironmentVariable("AUTOCAD_MCP_WEB_JOB_ONLY", "0");
        Console.Error.WriteLine("MCP surface: PENUH (24 alat) melalui stdio | autocad_eval didedahkan");

        HostApplicationBuilder builder = Host.CreateApplicationBuilder();
        // With stdio transport, stdout carries protocol messages, so default console logging there
        // would mix log text into the stream; diagnostics go to stderr instead.
        builder.Logging.ClearProviders();

        // Singletons, so every tool call in the host shares one adapter and one BridgeService.
        builder.Services.AddSingleton<IAutoCadAdapter, AutoCadComAdapter>();
        builder.Services.AddSingleton<BridgeService>();
        builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithTools<AutoCadMcpTools>();

        await builder.Build().RunAsync();
    }

    public static async Task RunHttpAsync(string[] args)
    {
        string url = GetUrl(args) ?? DefaultUrl;
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(url);

        builder.Services.AddSingleton<IAutoCadAdapter, AutoCadComAdapter>();
        builder.Services.AddSingleton<BridgeService>();
        // CORS admits exactly the origins the gate middleware accepts. It exposes the session and
        // protocol headers so browser scripts can read Mcp-Session-Id and send it back.
        builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy
            .SetIsOriginAllowed(IsAllowedBrowserOrigin)
            .AllowAnyHeader()
            .AllowAnyMethod()
            .WithExposedHeaders("Mcp-Session-Id", "MCP-Protocol-Version", "Access-Control-Allow-Private-Network")));

        // Any value other than "0", including an unset variable, selects WebAutoCadMcpTools.
        bool webJobOnly = !string.Equals(Environment.GetEnvironmentVariable("AUTOCAD_MCP_WEB_JOB_ONLY"), "0", StringComparison.OrdinalIgnoreCase);
        var mcpBuilder = builder.Services
            .AddMcpServer()
            .WithHttpTransport(options => options.SessionMode = ModelContextProtocol.AspNetCore.HttpServerSessionMode.Stateful);
        if (webJobOnly)
        {
            Console.Error.WriteLine("MCP surface: WEB-SAFE (9 alat, berasaskan kerja) | autocad_eval tidak didedahkan");
            mcpBuilder.WithTools<WebAutoCadMcpTools>();
        }
        else
        {
            Console.Error.WriteLine("MCP surface: PENUH (24 alat) | autocad_eval didedahkan - klien tempatan sahaja");
            mcpBuilder.WithTools<AutoCadMcpTools>();
        }

        WebApplication app = builder.Build();
        // Registered before UseCors, so a disallowed origin gets a 403 JSON body rather than a
        // response that merely lacks CORS headers. Requests with no Origin header, such as
        // non-browser clients, pass through.
        app.Use(async (context, next) =>
        {
            string origin = context.Request.Headers.Origin.FirstOrDefault() ?? "";
            if (!string.IsNullOrWhiteSpace(origin) && !IsAllowedBrowserOrigin(origin))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                context.Response.ContentType = "application/json";
                // Quotes are stripped so the echoed origin cannot end the JSON string early.
                await context.Response.WriteAsync("{\"error\":\"origin not allowed\",\"origin\":\"" + origin.Replace("\"", "") + "\"}");
                return;
            }
            // The header is added in OnStarting so it is written as the response begins, after the
            // CORS middleware has built its preflight reply.
            if (!string.IsNullOrWhiteSpace(origin) && string.Equals(context.Request.Headers["Access-Control-Request-Private-Network"].FirstOrDefault(), "true", StringComparison.OrdinalIgnoreCase))
            {
                // Chrome PNA preflight is answered only for an allowed origin.
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                    return Task.CompletedTask;
                });
            }
            await next();
        });
        app.UseCors();
        // Session tracking applies only to paths under /mcp; all other requests skip it.
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/mcp"))
            {
                await next();
                return;
            }

            string? requestSession = context.Request.Headers["Mcp-Session-Id"].FirstOrDefault();
            // Fallback order is the X-AI-Provider header, then X-MCP-Client, then
            // AUTOCAD_MCP_PROVIDER, then the stored selection. The model falls back straight to
            // the stored selection.
            string provider = context.Request.Headers["X-AI-Provider"].FirstOrDefault()
                ?? context.Request.Headers["X-MCP-Client"].FirstOrDefault()
                ?? Environment.GetEnvironmentVariable("AUTOCAD_MCP_PROVIDER")
                ?? AiConnectionStore.ReadSelection().Provider;
            string model = context.Request.Headers["X-AI-Model"].FirstOrDefault() ?? AiConnectionStore.ReadSelection().Model;
            string clientInfo = context.Request.Headers.UserAgent.ToString();
            // This handles the first request, which carries no session id yet.
            context.Response.OnStarting(() =>
            {
                try
                {
                    // Streamable HTTP sessions are created by the MCP endpoint,
                    // so the new session id is read from the response headers.
                    if (context.Response.Headers.TryGetValue("Mcp-Session-Id", out var values))
                    {
                        string? createdSession = values.FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(createdSession))
                        {
                            AiConnectionStore.WriteWebSession(createdSession, provider, model, "streamable-http", clientInfo, true);
                        }
                    }
                }
                catch
                {
                    // Session metadata is observability only; never block an AI tool call.
                }
                return Task.CompletedTask;
            });
            await next();
            // After the endpoint runs, a DELETE carrying a session id removes its record. Any
            // other request with a session id rewrites the record, and store errors are swallowed
            // as in OnStarting.
            if (HttpMethods.IsDelete(context.Request.Method) && !string.IsNullOrWhiteSpace(requestSession))
            {
                AiConnectionStore.ClearWebSession(requestSession);
            }
            else if (!string.IsNullOrWhiteSpace(requestSession))
            {
                try { AiConnectionStore.WriteWebSession(requestSession, provider, model, "streamable-http", clientInfo, true); }
                catch { }
            }
        });
        // Returns fixed JSON without touching AutoCAD, and skips session tracking because the path
        // is not under /mcp.
        app.MapGet("/health", () => Results.Json(new { status = "ok", server = ServerName, version = Version, transport = "streamable-http", mcp = "/mcp" }));
        app.MapMcp("/mcp");

        Console.Error.WriteLine($"{ServerName} HTTP listening on {url}/mcp");
        Console.Error.WriteLine($"Health: {url}/health");
        try
        {
            await app.RunAsync();
        }
        finally
        {
            // Runs whether RunAsync returns or throws, passing null rather than a specific session
            // id.
            AiConnectionStore.ClearWebSession(null);
        }
    }

    private static string? GetUrl(string[] args)
    {
        foreach (string arg in args)
        {
            if (arg.StartsWith("--url=", StringComparison.OrdinalIgnoreCase))
                return arg[6..].Trim();
        }
        return Environment.GetEnvironmentVariable("AUTOCAD_MCP_HTTP_URL");
    }

    private static bool IsAllowedBrowserOrigin(string origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return false;
        }

        if (origin.StartsWith($"chrome-extension://{ExtensionId}", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri))
        {
            string host = uri.Host;
            if (string.Equals(host, "127.0.0.1", StringComparison.Ordinal) ||
                string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, "::1", StringComparison.Ordinal) ||
                string.Equals(host, "[::1]", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
