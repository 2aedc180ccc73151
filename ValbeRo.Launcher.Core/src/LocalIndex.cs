/*
 * Keeps a per-install record of the build, entry, game version and completeness, plus the size,
 * write time and hash of each verified file, stored as JSON through LocalIndexData. Load is
 * forgiving: a missing, unreadable or malformed file gives an empty, incomplete index. Loaded file
 * entries with unsafe paths or malformed hashes are dropped. Record captures a file's current
 * state after it has been hashed, and Save writes the entries through AtomicFile, sorted by
 * ordinal key so the output is stable.
 */
using System.Text.Json;

namespace ValbeRo.Launcher.Core;

/// <summary>
/// What the launcher knows about an install: how it was verified, so a file is only
/// rehashed when its size or write time changed.
/// </summary>
public sealed class LocalIndex
{
    public string? BuildId { get; set; }
    public string? Entry { get; set; }
    public string? GameVersion { get; set; }
    public bool Complete { get; set; }
    /// <summary>
    /// Keys compare case-insensitively, so loaded entries A.pak and a.pak collapse into one, and
    /// the later one wins.
    /// </summary>
    public Dictionary<string, IndexEntry> Files { get; } = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);

    public static LocalIndex Load(string path)
    {
        var index = new LocalIndex();
        LocalIndexData? data = null;
        try
        {
            if (File.Exists(path))
            {
                data = JsonSerializer.Deserialize(File.ReadAllBytes(path), LauncherJsonContext.Default.LocalIndexData);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            data = null;
        }

        if (data is null)
        {
            return index;
        }

        index.BuildId = data.BuildId;
        index.Entry = data.Entry;
        index.GameVersion = ReleaseManifest.ShownGameVersion(data.GameVersion);
        index.Complete = data.Complete;
        foreach (var (relative, entry) in data.Files)
        {
            // Entries that fail the path or hash check are skipped one by one rather than
            // rejecting the whole index.
            if (SafePath.IsSafeRelative(relative) && entry is not null && SafePath.IsSha256(entry.Sha256))
            {
                index.Files[relative] = entry;
            }
        }

        return index;
    }

    public void Save(string path)
    {
        var data = new LocalIndexData
        {
            BuildId = BuildId,
            Entry = Entry,
            GameVersion = GameVersion,
            Complete = Complete,
            Files = new Dictionary<string, IndexEntry>(Files.OrderBy(f => f.Key, StringComparer.Ordinal)),
        };

        AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(data, LauncherJsonContext.Default.LocalIndexData));
    }

    public void Record(string relative, string path, string sha256)
    {
        // Length and write time are taken at the moment of the call, so Record belongs after the
        // file is fully written. The path must exist.
        var info = new FileInfo(path);
        Files[relative] = new IndexEntry(info.Length, info.LastWriteTimeUtc.Ticks, sha256);
    }
}

public sealed class LocalIndexData
{
    public string? BuildId { get; set; }
    public string? Entry { get; set; }
    public string? GameVersion { get; set; }
    public bool Complete { get; set; }
    public Dictionary<string, IndexEntry> Files { get; set; } = new Dictionary<string, IndexEntry>();
}
