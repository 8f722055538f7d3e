namespace StandInServer;

public static class GeminiStandIn
{
    public static void MapGeminiStandIn(this WebApplication app) { }
}
