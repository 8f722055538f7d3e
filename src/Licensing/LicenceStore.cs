using System.Text;
using System.Text.Json;

namespace AutocadMcpAi.Licensing;

/// <summary>The licence record, kept as licence.json in the storage folder.</summary>
public static class LicenceStore
{
    // A clock a few minutes behind a recorded time is ordinary drift, not a rollback.
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    private static string FilePath => Path.Combine(AiConnectionStore.StorageDirectory, "licence.json");

    /// <summary>The stored record, or null when there is none or it cannot be read.</summary>
    public static LicenceRecord? Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<LicenceRecord>(File.ReadAllText(FilePath)) : null;
        }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
    }

    public static void Save(LicenceRecord record)
    {
        Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
        string json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json, new UTF8Encoding(false));
    }

    /// <summary>True when the system clock is earlier than a time the record already holds.</summary>
    public static bool ClockLooksRolledBack(LicenceRecord? record)
    {
        if (record is null) return false;
        DateTime latest = record.FirstSeenUtc;
        if (record.LastServerTalkUtc > latest) latest = record.LastServerTalkUtc;
        if (record.OfflineTrialStartedUtc > latest) latest = record.OfflineTrialStartedUtc.Value;
        return DateTime.UtcNow + ClockTolerance < latest.ToUniversalTime();
    }
}
