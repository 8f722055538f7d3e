namespace AutocadMcpAi;

sealed partial class PanelStack
{
    public void Apply() { throw new NotImplementedException(); }
}
