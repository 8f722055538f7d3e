namespace AutocadMcpAi.Ui;

public static class UiLauncher
{
    public static UiLaunchResult Launch(string url, bool appWindow, bool fallbackToBrowser) => throw new NotImplementedException();
}
