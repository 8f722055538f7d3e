using AutocadMcpAi.AutoCAD;

namespace AutocadMcpAi;

public sealed class BridgeService : IDisposable
{
    public BridgeService(IAutoCadAdapter adapter) { throw new NotImplementedException(); }
    public IAutoCadAdapter Adapter => throw new NotImplementedException();
    public string Status() => throw new NotImplementedException();
    public string Forward(string request) => throw new NotImplementedException();
    public void Dispose() { }
}
