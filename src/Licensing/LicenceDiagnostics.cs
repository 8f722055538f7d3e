namespace AutocadMcpAi.Licensing;

/// <summary>
/// --diagnosa-lesen [kes]: prints how the gate judges the stored record, without changing it, and
/// for a named case an in-memory record built for that case (never saved). Nothing is let start.
/// </summary>
public static class LicenceDiagnostics
{
    private static readonly string[] Cases = { "tiada", "trial", "trial-expired", "active", "grace", "needs-online", "expired" };

    /// <summary>Returns the exit code: 0 after a report, 2 for an unknown case name.</summary>
    public static int Run(string scenario)
    {
        LicenceRecord? stored = LicenceStore.Load();
        Console.WriteLine("Fail lesen : " + Path.Combine(AiConnectionStore.StorageDirectory, "licence.json"));
        Print("Rekod tersimpan", stored);
        Console.WriteLine("Jam diundur: " + LicenceStore.ClockLooksRolledBack(stored));
        if (scenario.Length == 0) return 0;

        if (Array.IndexOf(Cases, scenario) < 0)
        {
            Console.Error.WriteLine("Kes tidak dikenali: " + scenario + ". Pilihan: " + string.Join(", ", Cases));
            return 2;
        }
        Console.WriteLine();
        Print("Kes '" + scenario + "' (dalam memori sahaja, tidak disimpan)", Build(scenario, DateTime.UtcNow));
        return 0;
    }

    private static void Print(string title, LicenceRecord? record)
    {
        var (state, canRunMcp, message) = LicenceGate.EvaluateForDiagnostics(record);
        Console.WriteLine(title + ":");
        if (record is null)
            Console.WriteLine("  (tiada rekod)");
        else
        {
            Console.WriteLine("  Pelan        : " + (record.Plan.Length == 0 ? "—" : record.Plan));
            Console.WriteLine("  Token        : " + (record.Token is null ? "tiada" : "ada") + ", sah hingga " + record.TokenValidUntilUtc.ToString("u"));
            Console.WriteLine("  Tamat        : " + (record.ExpiresOnUtc?.ToString("u") ?? "—"));
            Console.WriteLine("  Cubaan luar  : " + (record.OfflineTrialStartedUtc?.ToString("u") ?? "—"));
            Console.WriteLine("  Pelayan akhir: " + record.LastServerTalkUtc.ToString("u"));
        }
        Console.WriteLine("  Status       : " + state);
        Console.WriteLine("  MCP dibenar  : " + canRunMcp);
        Console.WriteLine("  Mesej        : " + message);
    }

    // A placeholder token only steers the evaluation down its token branches; it is never saved or sent.
    private static LicenceRecord? Build(string scenario, DateTime now) => scenario switch
    {
        "trial" => new LicenceRecord { Plan = "cubaan", ExpiresOnUtc = now.AddDays(5), OfflineTrialStartedUtc = now.AddDays(-2), FirstSeenUtc = now.AddDays(-2) },
        "trial-expired" => new LicenceRecord { Plan = "cubaan", ExpiresOnUtc = now.AddDays(-1), OfflineTrialStartedUtc = now.AddDays(-8), FirstSeenUtc = now.AddDays(-8) },
        "active" => Paid(now, now.AddDays(10), now.AddDays(200)),
        "grace" => Paid(now, now.AddDays(-3), now.AddDays(200)),
        "needs-online" => Paid(now, now.AddDays(-20), now.AddDays(200)),
        "expired" => Paid(now, now.AddDays(10), now.AddDays(-1)),
        _ => null,
    };

    private static LicenceRecord Paid(DateTime now, DateTime tokenValidUntil, DateTime expires) => new()
    {
        Key = "(diagnosa)",
        Token = "(diagnosa)",
        TokenValidUntilUtc = tokenValidUntil,
        ExpiresOnUtc = expires,
        Plan = "tahunan",
        FirstSeenUtc = now.AddDays(-30),
        LastServerTalkUtc = now.AddDays(-1),
    };
}
