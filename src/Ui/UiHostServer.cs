namespace AutocadMcpAi.Ui;

public sealed class UiHostServer
{
    public UiHostServer(BridgeService bridge, UiLogSink logs, string root, string token, int port) { throw new NotImplementedException(); }
    public string BaseUrl => throw new NotImplementedException();
    public string LaunchUrl => throw new NotImplementedException();
    public Task RunAsync() => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
    public void StopManagedMcpServer() => throw new NotImplementedException();
}
