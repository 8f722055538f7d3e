namespace AutocadMcpAi.Licensing;

public sealed class LicenceRecord
{
    public string? Key { get; set; }
    public string? Token { get; set; }
    public DateTime TokenValidUntilUtc { get; set; }
    public DateTime? ExpiresOnUtc { get; set; }
    public string Plan { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastServerTalkUtc { get; set; }
    public DateTime? OfflineTrialStartedUtc { get; set; }
}
