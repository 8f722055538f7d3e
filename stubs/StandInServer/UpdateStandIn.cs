namespace StandInServer;

public static class UpdateStandIn
{
    public static void MapUpdateStandIn(this WebApplication app) { }
}
