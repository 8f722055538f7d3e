namespace AutocadMcpAi;

public static class GeminiApiBootstrap
{
    public static Task RunAsync() => throw new NotImplementedException();
}
