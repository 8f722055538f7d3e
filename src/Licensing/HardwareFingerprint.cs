/*
 * Builds a lowercase hex SHA-256 of machine identifiers, plus the machine name. On Windows they
 * come from the registry and elsewhere from system files. Sources that are blank or cannot be read
 * are dropped. With fewer than two left, Value is null. Compute runs once, the first time Value is
 * read.
 */
using System.Security.Cryptography;
using System.Text;

namespace AutocadMcpAi.Licensing;

/// <summary>
/// A SHA-256 hash of this machine's identifiers. The identifiers themselves never leave the PC;
/// null where fewer than two sources can be read.
/// </summary>
public static class HardwareFingerprint
{
    private const int MinimumSources = 2;
    private static readonly Lazy<string?> Cached = new(Compute);

    public static string? Value => Cached.Value;

    private static string? Compute()
    {
        var sources = ReadSources().Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // The machine name counts as at most one source, so at least one other source must also be
        // read.
        if (sources.Count < MinimumSources) return null;
        using var sha = SHA256.Create();
        // The sources are joined with | in the order they are read, so a change in any value or in
        // their order changes the hash.
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", sources)));
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    private static IEnumerable<string?> ReadSources()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            yield return ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            yield return ReadRegistry(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
            yield return ReadRegistry(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
        }
        else
        {
            // The dbus copy is read only when /etc/machine-id gives null, meaning it is missing or
            // unreadable.
            yield return ReadFile("/etc/machine-id") ?? ReadFile("/var/lib/dbus/machine-id");
            yield return ReadFile("/sys/class/dmi/id/product_uuid");
            yield return ReadFile("/sys/class/dmi/id/board_serial");
            yield return ReadCpuModel();
        }
        yield return Environment.MachineName;
    }

    private static string? ReadFile(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (Exception) { return null; }
    }

    private static string? ReadCpuModel()
    {
        string? info = ReadFile("/proc/cpuinfo");
        // The whole line of the first processor is kept, with its label.
        return info?.Split('\n').FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal));
    }

    private static string? ReadRegistry(string key, string name)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            return k?.GetValue(name)?.ToString();
        }
        catch (Exception) { return null; }
    }
}
