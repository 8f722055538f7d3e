using AutocadMcpAi.AutoCAD;

namespace AutocadMcpAi;

public sealed class BridgeService : IDisposable
{
    private readonly object _gate = new();
    private CadDrawingJobManager? _jobs;

    public BridgeService(IAutoCadAdapter adapter)
    {
        Adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
    }

    /// <summary>The AutoCAD connection the tools use.</summary>
    public IAutoCadAdapter Adapter { get; }

    /// <summary>The drawing-job manager of this bridge (one per bridge).</summary>
    public CadDrawingJobManager Jobs
    {
        get { lock (_gate) return _jobs ??= new CadDrawingJobManager(this); }
    }

    /// <summary>Throws when AutoCAD cannot be reached; callers show that as DISCONNECTED.</summary>
    public string Status() => Adapter.GetConnectionStatus();

    /// <summary>Sends a LISP expression or command line to the active drawing and returns the reply.</summary>
    public string Forward(string request)
    {
        if (string.IsNullOrWhiteSpace(request)) throw new ArgumentException("Arahan kosong.", nameof(request));
        return Adapter.Execute(request);
    }

    public void Dispose()
    {
    }
}
