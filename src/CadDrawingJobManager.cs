using System.Collections.Concurrent;
using System.Text.Json;
using AutocadMcpAi.CAD;

namespace AutocadMcpAi;

/// <summary>
/// Runs drawing jobs (ordered plan operations) in the background. Ui.AtomicJobReader reads the
/// private field _jobs by reflection.
/// </summary>
public sealed class CadDrawingJobManager
{
    private readonly BridgeService _bridge;
    // Concurrent, so Ui.AtomicJobReader can enumerate it while jobs are added.
    private readonly ConcurrentDictionary<string, CadDrawingJob> _jobs = new ConcurrentDictionary<string, CadDrawingJob>();
    // Every job draws into the one active drawing, so each run is chained after the one started before it.
    private readonly object _runGate = new object();
    private Task _tail = Task.CompletedTask;

    public CadDrawingJobManager(BridgeService bridge)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
    }

    /// <summary>One drawing job; its state is read while the background run updates it.</summary>
    public sealed class CadDrawingJob
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>QUEUED, RUNNING, COMPLETED or FAILED.</summary>
        public string Status { get; set; } = "QUEUED";
        public int TotalOperations { get; set; }
        public int TotalChunks { get; set; }
        public int CompletedChunks { get; set; }
        public int Entities { get; set; }
        public string? Error { get; set; }
        public string? LastReply { get; set; }
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime? FinishedUtc { get; set; }
    }

    /// <summary>
    /// Compiles the plan ({"plan":[ops]}) at once and queues its chunks. A plan the compiler
    /// rejects gives a job that is already FAILED with the compiler's errors; nothing is sent.
    /// </summary>
    public CadDrawingJob Start(string name, string planJson)
    {
        var job = new CadDrawingJob
        {
            Id = Guid.NewGuid().ToString("N").Substring(0, 12),
            Name = string.IsNullOrWhiteSpace(name) ? "kerja-lukisan" : name.Trim(),
            TotalOperations = CountOperations(planJson),
        };
        _jobs[job.Id] = job;

        PlanCompiler.CompileResult result;
        try { result = new PlanCompiler().Compile(planJson); }
        catch (Exception ex) { Finish(job, "Pelan tidak dapat dikompil: " + ex.Message); return job; }
        if (!result.Ok)
        {
            Finish(job, "Pelan ditolak: " + string.Join("; ", result.Errors));
            return job;
        }

        job.TotalChunks = result.Chunks.Count;
        job.Entities = result.Entities;
        var chunks = result.Chunks.ToList();
        lock (_runGate) _tail = _tail.ContinueWith(_ => Run(job, chunks), TaskScheduler.Default);
        return job;
    }

    public CadDrawingJob? Get(string jobId) =>
        jobId != null && _jobs.TryGetValue(jobId.Trim(), out var job) ? job : null;

    private void Run(CadDrawingJob job, List<string> chunks)
    {
        job.Status = "RUNNING";
        try
        {
            for (int i = 0; i < chunks.Count; i++)
            {
                string reply;
                try { reply = _bridge.Forward(chunks[i]) ?? ""; }
                catch (Exception ex) { throw new InvalidOperationException($"bahagian {i + 1}/{chunks.Count} gagal: {ex.Message}"); }
                job.LastReply = reply.Length > 300 ? reply.Substring(0, 300) : reply;
                job.CompletedChunks = i + 1;
            }
            Finish(job, null);
        }
        catch (Exception ex)
        {
            Finish(job, ex.Message);
        }
    }

    // The error is set before the status, so a reader that sees FAILED also sees why.
    private static void Finish(CadDrawingJob job, string? error)
    {
        job.Error = error;
        job.FinishedUtc = DateTime.UtcNow;
        job.Status = error == null ? "COMPLETED" : "FAILED";
    }

    private static int CountOperations(string planJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(planJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("plan", out var plan)
                && plan.ValueKind == JsonValueKind.Array ? plan.GetArrayLength() : 0;
        }
        catch (JsonException) { return 0; }
    }
}
