namespace AutocadMcpAi.Licensing;

public sealed class LicenceResponse
{
    public bool Ok { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? Key { get; set; }
    public string? Token { get; set; }
    public string? TokenValidUntil { get; set; }
    public string? ExpiresOn { get; set; }
    public string? Plan { get; set; }
}
