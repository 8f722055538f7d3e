namespace AutocadMcpAi.Licensing;

public sealed class LicenceClient
{
    public Task<LicenceResponse> TrialAsync(string? email, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<LicenceResponse> ActivateAsync(string key, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<LicenceResponse> TransferAsync(string key, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<LicenceResponse> ClaimAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<LicenceResponse> HeartbeatAsync(string token, CancellationToken ct = default) => throw new NotImplementedException();
    public static string BuyUrl(string plan) => throw new NotImplementedException();
}
