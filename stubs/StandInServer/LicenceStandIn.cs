namespace StandInServer;

public static class LicenceStandIn
{
    public static void MapLicenceStandIn(this WebApplication app) { }
}
