/*
 * InstallId gives one id per installation. It returns the cached value, or else the trimmed text
 * of install-id.txt in the storage folder, or else a new GUID that it tries to save there.
 */
namespace AutocadMcpAi.Licensing;

/// <summary>An id for this installation, made once and kept in the storage folder.</summary>
public static class DeviceIdentity
{
    private static readonly object Gate = new();
    private static string? _installId;

    public static string InstallId
    {
        get
        {
            // The lock lets only one caller read or create the id, so concurrent first reads get
            // the same value.
            lock (Gate)
            {
                if (_installId is not null) return _installId;
                string path = Path.Combine(AiConnectionStore.StorageDirectory, "install-id.txt");
                try
                {
                    string existing = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                    if (existing.Length > 0) return _installId = existing;
                }
                catch (IOException) { }
                // An empty or unreadable file gives a new 32-hex-digit id. If saving it fails, the
                // id lasts only for this process.
                _installId = Guid.NewGuid().ToString("N");
                try
                {
                    Directory.CreateDirectory(AiConnectionStore.StorageDirectory);
                    File.WriteAllText(path, _installId);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return _installId;
            }
        }
    }
}
