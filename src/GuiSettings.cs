namespace AutocadMcpAi;

public static class GuiSettings
{
    public static float LoadUiScale() => throw new NotImplementedException();
}
