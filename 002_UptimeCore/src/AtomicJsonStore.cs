/*
 * Persists one JSON-serialized object to a file by writing a temporary sibling and then moving or
 * replacing it into place, keeping the previous file as a .bak copy. Load reads the main file,
 * falls back to the backup, and renames unreadable files aside so later saves don't overwrite
 * them.
 */
using System.Text.Json;

namespace Uptime.Core;

public sealed class AtomicJsonStore<T>
    where T : class
{
    private readonly JsonSerializerOptions _options;
    private readonly string _path;

    public AtomicJsonStore(string path, JsonSerializerOptions? options = null)
    {
        _path = path;
        _options = options ?? new JsonSerializerOptions
        {
            WriteIndented = true,
        };
    }

    public string BackupPath => _path + ".bak";

    private string TempPath => _path + ".tmp";

    public void Save(T value)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, _options);
        using (var file = new FileStream(TempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes, 0, bytes.Length);
            // Forces the bytes to disk before the swap, so the swapped-in file is not left partial
            // after a power loss.
            file.Flush(true);
        }

        // File.Replace requires an existing destination, hence the Move branch on first save;
        // Replace turns the old main file into the backup.
        if (File.Exists(_path)) File.Replace(TempPath, _path, BackupPath, true);
        else File.Move(TempPath, _path);
    }

    public LoadResult<T> Load()
    {
        // A leftover .tmp from an interrupted Save is discarded, never promoted.
        CleanupTempFile(TempPath);
        var hasMain = File.Exists(_path);
        var hasBackup = File.Exists(BackupPath);
        if (!hasMain && !hasBackup)
            return new LoadResult<T>(null, LoadStatus.Missing, Array.Empty<string>());

        if (hasMain)
        {
            var value = TryDeserialize(_path);
            if (value is not null)
                return new LoadResult<T>(value, LoadStatus.Ok, Array.Empty<string>());
        }

        // The main file here failed to read or parse, or held JSON null, so it is moved aside
        // before the backup is copied over its path.
        var quarantined = new List<string>();
        if (hasMain)
            quarantined.Add(Quarantine(_path));

        if (hasBackup)
        {
            var backupValue = TryDeserialize(BackupPath);
            if (backupValue is not null)
            {
                // Restoring the backup means the next Load returns Ok from the main file.
                File.Copy(BackupPath, _path, true);
                return new LoadResult<T>(backupValue, LoadStatus.RecoveredFromBackup, quarantined);
            }
        }

        if (hasBackup)
            quarantined.Add(Quarantine(BackupPath));

        return new LoadResult<T>(null, LoadStatus.Unrecoverable, quarantined);
    }

    private T? TryDeserialize(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, _options);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private static string Quarantine(string path)
    {
        // Second-resolution local time; the move overwrites an existing file with the same name.
        var quarantinePath = $"{path}.corrupt-{DateTime.Now:yyyyMMddHHmmss}";
        File.Move(path, quarantinePath, true);
        return quarantinePath;
    }

    private static void CleanupTempFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
