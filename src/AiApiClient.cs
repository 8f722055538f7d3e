/*
 * Sends a prompt to one of several AI providers over HTTP and returns the reply text, and
 * separately checks whether a provider's credential is accepted. The caller passes a provider
 * string and a model ID. Describe returns a static summary without any network call. TestAsync
 * sends a GET to the provider's model-list endpoint. CompleteAsync dispatches to a per-provider
 * method that builds the JSON body and auth headers. All requests share one static HttpClient, and
 * every completion path ends in ReadOrThrowAndExtractAsync, which throws on a failed status or
 * empty text and otherwise returns what the provider-specific extractor pulled from the JSON.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AutocadMcpAi;

public static class AiApiClient
{
    /// <summary>
    /// Shared by every request in this class, so the 20-second timeout covers both credential tests
    /// and completions; a local model that takes longer than that to answer ends in a timeout
    /// cancellation instead of a reply.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Supported and RequiresApiKey are only reported to callers; TestAsync and CompleteAsync do
    /// not consult them. Note doubles as the exception message CompleteAsync throws for providers
    /// it cannot call.
    /// </summary>
    public sealed record ApiDescriptor(bool Supported, bool RequiresApiKey, string Display, string Note);
    /// <summary>
    /// StatusCode stays null only when TestAsync returns without sending a request, as in its
    /// default branch.
    /// </summary>
    public sealed record ApiTestResult(bool Success, string Summary, int? StatusCode = null);

    /// <summary>
    /// Provider names match exactly and case-sensitively, so any other spelling falls to the last
    /// arm. For Local AI the "lmstudio:" prefix is matched in any casing and stripped for display,
    /// so "lmstudio:abc" shows model=abc; any other model ID shows the Ollama line.
    /// </summary>
    public static ApiDescriptor Describe(string provider, string modelId) => provider switch
    {
        "Gemini Web" => new(true, true,
            "Gemini REST • GET /v1beta/models • model route: models/" + modelId + ":generateContent • x-goog-api-key",
            "Gemini API: API key digunakan melalui x-goog-api-key. Model ID terpilih digunakan untuk generateContent."),
        "ChatGPT Web" => new(true, true,
            "OpenAI REST • GET /v1/models • POST /v1/responses • Authorization: Bearer • model=" + modelId,
            "ChatGPT Web dan OpenAI API ialah credential yang berbeza; field ini digunakan untuk OpenAI API key apabila provider ini dipilih."),
        "Claude Web" => new(true, true,
            "Claude REST • GET /v1/models • POST /v1/messages • x-api-key + anthropic-version • model=" + modelId,
            "Claude API menggunakan x-api-key. Workload identity/OAuth juga wujud, tetapi field ini menggunakan API key/token."),
        "Microsoft Copilot" => new(false, false,
            "Microsoft Copilot • Microsoft 365 Copilot APIs / Microsoft Graph • Entra ID",
            "Microsoft 365 Copilot APIs tidak menggunakan API key tunggal seperti provider lain; autentikasi rasmi menggunakan Microsoft Entra ID / OAuth."),
        "Perplexity Web" => new(true, true,
            "Perplexity Agent API • GET /v1/models • POST /v1/responses • Bearer • " + FormatPerplexityModel(modelId),
            "Perplexity telah memindahkan Sonar ke Agent API; preset seperti fast/low/medium/high/xhigh/wide-research boleh dihantar sebagai preset."),
        "OpenRouter" => new(true, true,
            "OpenRouter REST • GET /api/v1/models • POST /api/v1/chat/completions • Bearer • model=" + modelId,
            "OpenRouter menggunakan API key sebagai Bearer token dan menerima model slug melalui request body."),
        "Local AI" => new(true, false,
            modelId.StartsWith("lmstudio:", StringComparison.OrdinalIgnoreCase)
                ? "LM Studio local • GET http://127.0.0.1:1234/v1/models • model=" + modelId["lmstudio:".Length..]
                : "Ollama local • GET http://127.0.0.1:11434/api/tags • local inference",
            "Local AI lazimnya tidak memerlukan API key. Jika local server mempunyai auth, key/token dalam field ini akan dihantar sebagai Bearer."),
        "Custom AI / MCP Client" => new(false, false,
            "Custom AI / MCP Client • custom endpoint diperlukan",
            "Custom endpoint/auth tidak mempunyai format universal. Tambah base URL + auth scheme khusus untuk provider ini sebelum mengaktifkan adapter."),
        _ => new(false, false, "Provider API belum dipetakan", "Provider ini belum mempunyai adapter API dalam build ini.")
    };

    /// <summary>
    /// Only proves that a listing endpoint accepts the key; modelId matters solely for choosing the
    /// Local AI server. Connection errors and timeouts are not caught here, so they surface as
    /// exceptions rather than as a failed ApiTestResult.
    /// </summary>
    public static async Task<ApiTestResult> TestAsync(string provider, string modelId, string apiKey, CancellationToken cancellationToken = default)
    {
        switch (provider)
        {
            case "Gemini Web":
                return await GetAsync("https://generativelanguage.googleapis.com/v1beta/models", new() { ["x-goog-api-key"] = apiKey }, cancellationToken);
            case "ChatGPT Web":
                return await GetAsync("https://api.openai.com/v1/models", new() { ["Authorization"] = "Bearer " + apiKey }, cancellationToken);
            case "Claude Web":
                return await GetAsync("https://api.anthropic.com/v1/models", new() { ["x-api-key"] = apiKey, ["anthropic-version"] = "2023-06-01" }, cancellationToken);
            case "Perplexity Web":
                return await GetAsync("https://api.perplexity.ai/v1/models", new() { ["Authorization"] = "Bearer " + apiKey }, cancellationToken);
            case "OpenRouter":
                return await GetAsync("https://openrouter.ai/api/v1/models", new() { ["Authorization"] = "Bearer " + apiKey }, cancellationToken);
            // This guarded case has to come before the unguarded Local AI case, which takes every
            // other model ID. A Bearer header is added only when a non-blank key is given.
            case "Local AI" when modelId.StartsWith("lmstudio:", StringComparison.OrdinalIgnoreCase):
                return await GetAsync("http://127.0.0.1:1234/v1/models",
                    string.IsNullOrWhiteSpace(apiKey) ? null : new() { ["Authorization"] = "Bearer " + apiKey },
                    cancellationToken);
            case "Local AI":
                // No auth header is sent on this Ollama check, even when a key is supplied.
                return await GetAsync("http://127.0.0.1:11434/api/tags", null, cancellationToken);
            default:
                return new(false, "Provider ini tidak menyokong adapter API key yang universal dalam build ini.");
        }
    }

    /// <summary>
    /// A blank prompt is rejected before dispatch, so no request is made. Unmatched providers throw
    /// NotSupportedException carrying Describe's Note.
    /// </summary>
    public static async Task<string> CompleteAsync(string provider, string modelId, string apiKey, string prompt, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("Prompt kosong.", nameof(prompt));

        return provider switch
        {
            "Gemini Web" => await GeminiAsync(modelId, apiKey, prompt, cancellationToken),
            "ChatGPT Web" => await OpenAiAsync(modelId, apiKey, prompt, cancellationToken),
            "Claude Web" => await ClaudeAsync(modelId, apiKey, prompt, cancellationToken),
            "Perplexity Web" => await PerplexityAsync(modelId, apiKey, prompt, cancellationToken),
            "OpenRouter" => await OpenRouterAsync(modelId, apiKey, prompt, cancellationToken),
            "Local AI" => await LocalAiAsync(modelId, apiKey, prompt, cancellationToken),
            _ => throw new NotSupportedException(Describe(provider, modelId).Note)
        };
    }

    /// <summary>
    /// ResponseHeadersRead lets SendAsync return once headers arrive; the body is never read
    /// because only the status matters, and disposing the response releases it.
    /// TryAddWithoutValidation skips format checks on header values, and a null dictionary sends a
    /// bare GET.
    /// </summary>
    private static async Task<ApiTestResult> GetAsync(string url, Dictionary<string, string> headers, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (headers is not null)
            foreach (var header in headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);

        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        return response.IsSuccessStatusCode
            ? new(true, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase ?? "OK"} • endpoint reachable and credential accepted.", (int)response.StatusCode)
            : new(false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase ?? "Error"} dari API provider.", (int)response.StatusCode);
    }

    private static async Task<string> GeminiAsync(string modelId, string apiKey, string prompt, CancellationToken ct)
    {
        // "auto" in any casing is refused because the model ID becomes part of the URL path.
        if (string.Equals(modelId, "auto", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Gemini model masih Auto; pilih model sebenar untuk direct API call.");

        // Escaping keeps characters such as "/" from splitting the path; model "abc" gives
        // .../v1beta/models/abc:generateContent.
        var endpoint = "https://generativelanguage.googleapis.com/v1beta/models/" + Uri.EscapeDataString(modelId) + ":generateContent";
        // Serializes to {"contents":[{"parts":[{"text":prompt}]}]}, a single user turn with one
        // text part.
        var payload = new
        {
            contents = new[]
            {
                new { parts = new[] { new { text = prompt } } }
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
        request.Content = JsonContent.Create(payload);
        // The default completion option buffers the whole body before returning, unlike GetAsync.
        using var response = await Http.SendAsync(request, ct);
        return await ReadOrThrowAndExtractAsync(response, ExtractGeminiText, ct);
    }

    private static async Task<string> OpenAiAsync(string modelId, string apiKey, string prompt, CancellationToken ct)
    {
        if (string.Equals(modelId, "auto", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("OpenAI model masih Auto; pilih model sebenar untuk direct API call.");

        var payload = new
        {
            model = modelId,
            input = prompt
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/responses");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        request.Content = JsonContent.Create(payload);
        using var response = await Http.SendAsync(request, ct);
        return await ReadOrThrowAndExtractAsync(response, ExtractOpenAiText, ct);
    }

    private static async Task<string> ClaudeAsync(string modelId, string apiKey, string prompt, CancellationToken ct)
    {
        if (string.Equals(modelId, "auto", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Claude model masih Auto; pilih model sebenar untuk direct API call.");

        // max_tokens is fixed, so replies are capped at 1024 tokens whatever the model allows.
        var payload = new
        {
            model = modelId,
            max_tokens = 1024,
            messages = new[] { new { role = "user", content = prompt } }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
        request.Content = JsonContent.Create(payload);
        using var response = await Http.SendAsync(request, ct);
        return await ReadOrThrowAndExtractAsync(response, ExtractClaudeText, ct);
    }

    private static async Task<string> PerplexityAsync(string modelId, string apiKey, string prompt, CancellationToken ct)
    {
        object payload;
        // Both "preset/" and "preset:" are stripped and the remainder is sent as preset instead of
        // model, so "preset:fast" becomes {"preset":"fast","input":prompt}. There is no "auto"
        // check here, so "auto" goes out as a model name.
        if (modelId.StartsWith("preset/", StringComparison.OrdinalIgnoreCase))
            payload = new { preset = modelId["preset/".Length..], input = prompt };
        else if (modelId.StartsWith("preset:", StringComparison.OrdinalIgnoreCase))
            payload = new { preset = modelId["preset:".Length..], input = prompt };
        else
            payload = new { model = modelId, input = prompt };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.perplexity.ai/v1/responses");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        request.Content = JsonContent.Create(payload);
        using var response = await Http.SendAsync(request, ct);
        // Reuses the OpenAI extractor because this endpoint returns the same output_text/output
        // shape.
        return await ReadOrThrowAndExtractAsync(response, ExtractOpenAiText, ct);
    }

    private static async Task<string> OpenRouterAsync(string modelId, string apiKey, string prompt, CancellationToken ct)
    {
        if (string.Equals(modelId, "auto", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("OpenRouter model masih Auto; pilih model sebenar atau OpenRouter route yang sah.");

        var payload = new
        {
            model = modelId,
            messages = new[] { new { role = "user", content = prompt } }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://openrouter.ai/api/v1/chat/completions");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        request.Content = JsonContent.Create(payload);
        using var response = await Http.SendAsync(request, ct);
        return await ReadOrThrowAndExtractAsync(response, ExtractChatCompletionText, ct);
    }

    private static async Task<string> LocalAiAsync(string modelId, string apiKey, string prompt, CancellationToken ct)
    {
        // LM Studio path: the prefix is removed, and "auto" in any casing is replaced by
        // "local-model".
        if (modelId.StartsWith("lmstudio:", StringComparison.OrdinalIgnoreCase))
        {
            var lmModel = modelId["lmstudio:".Length..];
            if (string.Equals(lmModel, "auto", StringComparison.OrdinalIgnoreCase))
                lmModel = "local-model";

            var payload = new
            {
                model = lmModel,
                messages = new[] { new { role = "user", content = prompt } }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:1234/v1/chat/completions");
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            request.Content = JsonContent.Create(payload);
            using var response = await Http.SendAsync(request, ct);
            return await ReadOrThrowAndExtractAsync(response, ExtractChatCompletionText, ct);
        }

        // Without "lmstudio:", an optional "ollama:" prefix is stripped and any other ID is used
        // unchanged.
        var ollamaModel = modelId.StartsWith("ollama:", StringComparison.OrdinalIgnoreCase)
            ? modelId["ollama:".Length..]
            : modelId;

        // Blank or exactly lowercase "auto" becomes "llama3.2"; this comparison is case-sensitive,
        // so "Auto" is sent as written. stream=false makes the server return one JSON object,
        // which the single JsonDocument.Parse below requires.
        var ollamaPayload = new
        {
            model = string.IsNullOrWhiteSpace(ollamaModel) || ollamaModel == "auto" ? "llama3.2" : ollamaModel,
            prompt,
            stream = false
        };

        using var ollamaRequest = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:11434/api/generate");
        if (!string.IsNullOrWhiteSpace(apiKey))
            ollamaRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        ollamaRequest.Content = JsonContent.Create(ollamaPayload);
        using var ollamaResponse = await Http.SendAsync(ollamaRequest, ct);
        // A missing "response" property yields "", which makes ReadOrThrowAndExtractAsync throw
        // its extraction error.
        return await ReadOrThrowAndExtractAsync(ollamaResponse, json =>
        {
            if (!json.TryGetProperty("response", out var text))
                return "";
            return text.GetString() ?? "";
        }, ct);
    }

    /// <summary>
    /// Used only by Describe, and mirrors the prefix handling in PerplexityAsync so the display
    /// matches what is sent: "preset/wide-research" gives "preset=wide-research", and anything else
    /// gives "model=" plus the ID.
    /// </summary>
    private static string FormatPerplexityModel(string modelId)
    {
        if (modelId.StartsWith("preset/", StringComparison.OrdinalIgnoreCase))
            return "preset=" + modelId["preset/".Length..];
        if (modelId.StartsWith("preset:", StringComparison.OrdinalIgnoreCase))
            return "preset=" + modelId["preset:".Length..];
        return "model=" + modelId;
    }

    /// <summary>
    /// The body is read before the status is checked, but on failure only the status code and
    /// reason phrase reach the exception message. A success body that is not valid JSON makes
    /// JsonDocument.Parse throw.
    /// </summary>
    private static async Task<string> ReadOrThrowAndExtractAsync(HttpResponseMessage response, Func<JsonElement, string> extractor, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase ?? "Error"} daripada provider API.");

        using var doc = JsonDocument.Parse(text);
        var extracted = extractor(doc.RootElement);
        // Extractors signal "nothing found" with an empty string rather than an exception, so this
        // check is the single place a successful but textless reply becomes an error.
        if (string.IsNullOrWhiteSpace(extracted))
            throw new InvalidOperationException("Provider API berjaya menjawab tetapi teks output tidak dapat diekstrak.");
        return extracted;
    }

    /// <summary>
    /// Only the first part of the first candidate is returned, and any later parts are dropped. A
    /// missing property, an empty array or a wrong value kind throws inside the try and becomes "".
    /// </summary>
    private static string ExtractGeminiText(JsonElement root)
    {
        try
        {
            return root.GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0]
                .GetProperty("text")
                .GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A top-level output_text wins. Otherwise output items are scanned in order, and the text of
    /// the first content part that has a text property is returned. Missing or non-array output or
    /// content falls into the catch.
    /// </summary>
    private static string ExtractOpenAiText(JsonElement root)
    {
        if (root.TryGetProperty("output_text", out var outputText))
            return outputText.GetString() ?? "";

        try
        {
            var output = root.GetProperty("output");
            foreach (var item in output.EnumerateArray())
            {
                if (item.TryGetProperty("content", out var content))
                {
                    foreach (var part in content.EnumerateArray())
                    {
                        if (part.TryGetProperty("text", out var text))
                            return text.GetString() ?? "";
                    }
                }
            }
        }
        catch
        {
            // Ignore and return no text.
        }

        return "";
    }

    /// <summary>
    /// Reads only the first content block, so if that block has no text property the result is ""
    /// even when later blocks do.
    /// </summary>
    private static string ExtractClaudeText(JsonElement root)
    {
        try
        {
            return root.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Takes the first choice's message content; a JSON null content becomes "" through the ?? and
    /// then triggers the caller's extraction error.
    /// </summary>
    private static string ExtractChatCompletionText(JsonElement root)
    {
        try
        {
            return root.GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
