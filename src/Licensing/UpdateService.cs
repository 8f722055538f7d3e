namespace AutocadMcpAi.Licensing;

public static class UpdateService
{
    public static string CurrentText => throw new NotImplementedException();
    public static Task<UpdateManifest?> CheckAsync(bool manual) => throw new NotImplementedException();
    public static void ClearSkipped() => throw new NotImplementedException();
    public static void Skip(string version) => throw new NotImplementedException();
    public static byte[] CanonicalBytes(UpdateManifest manifest) => throw new NotImplementedException();
    public static bool VerifySignature(UpdateManifest manifest) => throw new NotImplementedException();
}
