using AutocadMcpAi.AutoCAD;

namespace AutocadMcpAi;

public sealed class BridgeService : IDisposable
{
    public BridgeService(IAutoCadAdapter adapter) { throw new NotImplementedException(); }

    /// <summary>The AutoCAD connection the tools use.</summary>
    public IAutoCadAdapter Adapter => throw new NotImplementedException();

    /// <summary>The drawing-job manager of this bridge (one per bridge).</summary>
    public CadDrawingJobManager Jobs => throw new NotImplementedException();

    public string Status() => throw new NotImplementedException();
    public string Forward(string request) => throw new NotImplementedException();
    public void Dispose() { }
}
