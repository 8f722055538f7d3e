namespace AutocadMcpAi.Licensing;

public static class LicenceStore
{
    public static LicenceRecord? Load() => throw new NotImplementedException();
    public static void Save(LicenceRecord record) => throw new NotImplementedException();
    public static bool ClockLooksRolledBack(LicenceRecord? record) => throw new NotImplementedException();
}
