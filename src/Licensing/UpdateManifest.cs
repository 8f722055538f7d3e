namespace AutocadMcpAi.Licensing;

public sealed class UpdateManifest
{
    public string? Latest { get; set; }
    public bool Mandatory { get; set; }
    public string? Url { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public string? Signature { get; set; }
}
