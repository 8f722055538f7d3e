namespace AutocadMcpAi.Licensing;

public static class LicenceDiagnostics
{
    public static int Run(string scenario) => throw new NotImplementedException();
}
