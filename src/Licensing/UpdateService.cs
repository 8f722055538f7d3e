using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AutocadMcpAi.Licensing;

/// <summary>
/// Checks the update manifest named by the setting AUTOCAD_MCP_UPDATE_URL (default a placeholder
/// that resolves nowhere) and offers a newer version only when its signature verifies.
/// </summary>
public static class UpdateService
{
    private const string DefaultManifestUrl = "https://updates.invalid/manifest.json";

    // Public half of the project's update-signing key (RSA 2048, exponent 65537). The private half
    // lives only with the update stand-in in stubs/StandInServer, so it is a key for trying the
    // update path here: a release carries the public half of a key whose private half is kept
    // out of the repository.
    private const string PublicModulus =
        "mPqSviHCkrzKGeSSpE+lu7mJpGAOz1ZvwRH5eZEUxuL+UmaSFRVl3YafZ2C6dPI8XXKeSHLtTw3UY+pUAtxmHny2P8VZuKFNyADv78KxLawyf2TZdsegvUVl8qAtLczDG2H1IYfnVpSRnpgUq+/2mrSdE5YTz8LhcaCBO3U8zBQ/fLqq2q8YhrDdLhKqvhBAvs6MCWXxqLYJ67Hs5Jqn6qlJwvX4IbIiuhVsZ07aFJ3z6T0xIjMib4z5tMsM/g/fIxnFrV9+f+Rv04aQaQzN/l19Tu3ndDFbZsAUyMFVZ84iekBChR+4kv9FNp04bpbkiZhV9TMFwT50wLCgtuyCrw==";
    private const string PublicExponent = "AQAB";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string SkippedPath => Path.Combine(AiConnectionStore.StorageDirectory, "update-skipped.txt");

    private static Version Current => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>The running version.</summary>
    public static string CurrentText => Current.ToString();

    /// <summary>
    /// The manifest when it offers a newer version and its signature verifies; null otherwise, or
    /// when no server answers. Automatic checks stay quiet about the version the user skipped.
    /// </summary>
    public static async Task<UpdateManifest?> CheckAsync(bool manual)
    {
        string? url = Environment.GetEnvironmentVariable("AUTOCAD_MCP_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(url)) url = DefaultManifestUrl;
        UpdateManifest? manifest;
        try
        {
            string json = await Http.GetStringAsync(url!.Trim()).ConfigureAwait(false);
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is JsonException
                                   || ex is System.Net.WebException || ex is IOException)
        {
            return null;
        }
        if (manifest is null || !Version.TryParse(manifest.Latest, out Version? offered) || offered <= Current)
            return null;
        if (!VerifySignature(manifest))
            return null;
        if (!manual && string.Equals(ReadSkipped(), manifest.Latest, StringComparison.OrdinalIgnoreCase))
            return null;
        return manifest;
    }

    public static void ClearSkipped()
    {
        if (File.Exists(SkippedPath)) File.Delete(SkippedPath);
    }

    /// <summary>Records a version the user chose to skip.</summary>
    public static void Skip(string version)
    {
        Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
        File.WriteAllText(SkippedPath, version);
    }

    private static string? ReadSkipped() => File.Exists(SkippedPath) ? File.ReadAllText(SkippedPath).Trim() : null;

    /// <summary>
    /// The exact bytes that are signed: compact UTF-8 JSON of latest, mandatory, url, sha256 and
    /// notes in this order, the signature left out.
    /// </summary>
    public static byte[] CanonicalBytes(UpdateManifest manifest)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("latest", manifest.Latest);
            w.WriteBoolean("mandatory", manifest.Mandatory);
            w.WriteString("url", manifest.Url);
            w.WriteString("sha256", manifest.Sha256);
            w.WriteString("notes", manifest.Notes);
            w.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>RSA-SHA256 (PKCS#1 v1.5) over the canonical bytes with the public key the program carries.</summary>
    public static bool VerifySignature(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.Signature)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(PublicModulus),
                Exponent = Convert.FromBase64String(PublicExponent),
            });
            return rsa.VerifyData(CanonicalBytes(manifest), Convert.FromBase64String(manifest.Signature!),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException) { return false; }
        catch (CryptographicException) { return false; }
    }
}
