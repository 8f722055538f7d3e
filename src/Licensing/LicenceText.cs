namespace AutocadMcpAi.Licensing;

public static class LicenceText
{
    public static string Describe(LicenceGate gate) => throw new NotImplementedException();
    public static string Short(LicenceGate gate) => throw new NotImplementedException();
}
