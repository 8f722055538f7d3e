using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AutocadMcpAi.Licensing;

/// <summary>
/// JSON over HTTP to the licence server. Its base URL is the setting AUTOCAD_MCP_LICENCE_URL,
/// read per request; the default is a placeholder that resolves nowhere.
/// </summary>
public sealed class LicenceClient
{
    private const string DefaultBaseUrl = "https://licence.invalid/api";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static string BaseUrl
    {
        get
        {
            string? url = Environment.GetEnvironmentVariable("AUTOCAD_MCP_LICENCE_URL");
            return (string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url!.Trim()).TrimEnd('/');
        }
    }

    public Task<LicenceResponse> TrialAsync(string? email, CancellationToken ct = default)
        => PostAsync("trial", "email", email, ct);

    public Task<LicenceResponse> ActivateAsync(string key, CancellationToken ct = default)
        => PostAsync("activate", "key", key, ct);

    public Task<LicenceResponse> TransferAsync(string key, CancellationToken ct = default)
        => PostAsync("transfer", "key", key, ct);

    public Task<LicenceResponse> ClaimAsync(CancellationToken ct = default)
        => PostAsync("claim", null, null, ct);

    public Task<LicenceResponse> HeartbeatAsync(string token, CancellationToken ct = default)
        => PostAsync("heartbeat", "token", token, ct);

    /// <summary>The buy page for a plan, under the same base URL as the licence server.</summary>
    public static string BuyUrl(string plan) => BaseUrl + "/buy?plan=" + Uri.EscapeDataString(plan);

    /// <summary>
    /// Posts one request carrying the hardware fingerprint and install id. A network failure
    /// answers OFFLINE and a timeout TIMEOUT; a refusal carries the server's own code and message.
    /// </summary>
    private static async Task<LicenceResponse> PostAsync(string action, string? name, string? value, CancellationToken ct)
    {
        var body = new Dictionary<string, string?>
        {
            ["hwid"] = HardwareFingerprint.Value,
            ["installId"] = DeviceIdentity.InstallId,
        };
        if (name is not null) body[name] = value;
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var res = await Http.PostAsync(BaseUrl + "/" + action, content, ct).ConfigureAwait(false);
            string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            LicenceResponse? parsed = null;
            try { parsed = JsonSerializer.Deserialize<LicenceResponse>(text, JsonOptions); }
            catch (JsonException) { }
            if (parsed is null)
                return new LicenceResponse { Ok = false, Code = "HTTP_" + (int)res.StatusCode, Message = "Jawapan pelayan lesen tidak sah." };
            if (!res.IsSuccessStatusCode) parsed.Ok = false;
            return parsed;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new LicenceResponse { Ok = false, Code = "TIMEOUT", Message = "Pelayan lesen tidak menjawab dalam masa." };
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is System.Net.WebException || ex is IOException)
        {
            return new LicenceResponse { Ok = false, Code = "OFFLINE", Message = "Pelayan lesen tidak dapat dihubungi." };
        }
    }
}
