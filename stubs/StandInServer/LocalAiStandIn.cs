namespace StandInServer;

public static class LocalAiStandIn
{
    public static void MapLocalAiStandIn(this WebApplication app) { }
}
