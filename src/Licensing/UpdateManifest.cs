namespace AutocadMcpAi.Licensing;

/// <summary>
/// What the update server offers: the newest version, whether it is mandatory, where to download
/// it, the SHA-256 of that file, release notes, and an RSA-SHA256 signature (base64) over
/// <see cref="UpdateService.CanonicalBytes"/>.
/// </summary>
public sealed class UpdateManifest
{
    public string? Latest { get; set; }
    public bool Mandatory { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public string? Signature { get; set; }
}
