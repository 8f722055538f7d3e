/*
 * Names three launch outcomes; AppWindow, listed first, is the default zero value.
 */
namespace AutocadMcpAi.Ui;

public enum UiLaunchMode
{
    AppWindow,
    BrowserTab,
    Failed
}
