namespace AutocadMcpAi;

/// <summary>
/// Runs drawing jobs (ordered plan operations) in the background. Ui.AtomicJobReader reads the
/// private field _jobs by reflection.
/// </summary>
public sealed class CadDrawingJobManager
{
    public CadDrawingJobManager(BridgeService bridge) { throw new NotImplementedException(); }
}
