// STAND-IN: not AutoCAD. A plain replacement for AutoCAD's COM application object so that the
// program's AutoCadComAdapter can run on machines without AutoCAD. Selected by the setting
// AUTOCAD_PROGID=AutoCadStandIn.AcadApplication, AutoCadStandIn.
namespace AutoCadStandIn
{
    public sealed class AcadApplication
    {
    }
}
