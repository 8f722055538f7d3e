namespace AutocadMcpAi.AutoCAD;

public sealed class AutoCadComAdapter : IAutoCadAdapter
{
    public string GetConnectionStatus() => throw new NotImplementedException();
    public string Execute(string request) => throw new NotImplementedException();
    public string ExecuteNoWait(string request) => throw new NotImplementedException();
    public string ExecuteSequence(string command, IReadOnlyList<string> answers) => throw new NotImplementedException();
}
