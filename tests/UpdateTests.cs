/*
 * Tests update handling against the server started by StandInFixture: the --verify-manifest
 * command line on a manifest fetched from it, then UpdateService.CheckAsync with
 * AUTOCAD_MCP_UPDATE_URL set through EnvScope, including skipped versions and an unreachable
 * server.
 */
using AutocadMcpAi.Licensing;

namespace AutocadMcpAi.Tests;

[Collection("licence-update")]
public sealed class UpdateTests(StandInFixture standIn)
{
    [Fact]
    public async Task VerifyManifestChecksTheStandInSignature()
    {
        using var host = new TestHost();
        using var http = new HttpClient();
        string json = await http.GetStringAsync(standIn.Url + "/update/manifest.json");
        string file = Path.Combine(host.Home, "manifest.json");

        File.WriteAllText(file, json);
        var (exit, output, _) = host.Run("--verify-manifest", file);
        Assert.Equal(0, exit);
        Assert.Contains("Versi      : 0.9.8.0", output);
        Assert.Contains("  {\"latest\":\"0.9.8.0\",\"mandatory\":false,\"url\":", output);
        Assert.Contains("Tandatangan: True", output);

        // Changing one field after the manifest was fetched must make the signature check report
        // False.
        File.WriteAllText(file, json.Replace("\"mandatory\":false", "\"mandatory\":true"));
        (exit, output, _) = host.Run("--verify-manifest", file);
        Assert.Contains("Tandatangan: False", output);

        File.WriteAllText(file, "{ bukan json");
        // A file that is not valid JSON exits with code 2.
        Assert.Equal(2, host.Run("--verify-manifest", file).Exit);
    }

    [Fact]
    public async Task SkippedVersionIsOfferedOnlyOnManualCheck()
    {
        using var env = new EnvScope(("AUTOCAD_MCP_UPDATE_URL", standIn.Url + "/update/manifest.json"));
        var offered = await UpdateService.CheckAsync(manual: false);
        Assert.Equal("0.9.8.0", offered?.Latest);

        // After Skip, automatic checks offer nothing while a manual check still returns the
        // skipped version; ClearSkipped restores the automatic offer.
        UpdateService.Skip("0.9.8.0");
        Assert.Null(await UpdateService.CheckAsync(manual: false));
        Assert.NotNull(await UpdateService.CheckAsync(manual: true));
        UpdateService.ClearSkipped();
        Assert.NotNull(await UpdateService.CheckAsync(manual: false));
    }

    [Fact]
    public async Task NoServerOffersNothing()
    {
        // With no server on this port, CheckAsync returns null instead of throwing.
        using var env = new EnvScope(("AUTOCAD_MCP_UPDATE_URL", $"http://127.0.0.1:{TestHost.FreePort()}/manifest.json"));
        Assert.Null(await UpdateService.CheckAsync(manual: true));
    }
}
