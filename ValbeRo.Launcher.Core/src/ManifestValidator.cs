/*
 * Rejects channel pointers and release manifests that break the launcher's rules, throwing
 * InvalidManifestException with the offending value. The channel is checked first, and its build
 * id is then what Validate expects the manifest to carry. The manifest checks run in order:
 * schema, build id, launcher version text, the file list, managed folders, the entry file, and
 * finally the optional launcher blob.
 */
namespace ValbeRo.Launcher.Core;

public static class ManifestValidator
{
    public static void ValidateChannel(ChannelPointer channel)
    {
        if (channel.SchemaVersion != 1)
        {
            throw new InvalidManifestException($"unsupported channel schema {channel.SchemaVersion}");
        }

        if (!SafePath.IsBuildId(channel.BuildId))
        {
            throw new InvalidManifestException("invalid build id in channel: " + channel.BuildId);
        }

        // The manifest path must be exactly releases/<build id>/manifest.json, so a channel cannot
        // point anywhere else.
        if (channel.Manifest != ManifestPathOf(channel.BuildId))
        {
            throw new InvalidManifestException("unexpected manifest path in channel: " + channel.Manifest);
        }
    }

    public static string ManifestPathOf(string buildId) => "releases/" + buildId + "/manifest.json";

    public static void Validate(ReleaseManifest manifest, string expectedBuildId)
    {
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidManifestException($"unsupported manifest schema {manifest.SchemaVersion}");
        }

        if (manifest.BuildId != expectedBuildId)
        {
            throw new InvalidManifestException("manifest is build " + manifest.BuildId + ", channel says " + expectedBuildId);
        }

        if (!Version.TryParse(manifest.MinLauncherVersion, out _))
        {
            throw new InvalidManifestException("invalid minLauncherVersion: " + manifest.MinLauncherVersion);
        }

        ValidateFiles(manifest.Files);

        // File paths are already validated at this point. Only the first segment of a nested path
        // counts, so data/a.pak makes data a release folder.
        var releaseFolders = new HashSet<string>(
            manifest.Files.Where(f => f.Path.Contains('/')).Select(f => f.Path.Split('/')[0]), StringComparer.OrdinalIgnoreCase);
        foreach (var folder in manifest.ManagedDirs)
        {
            // A managed folder must be a single top-level segment that holds release files. For
            // example, data passes when data/a.pak is listed, but data/sub fails.
            if (!SafePath.IsSafeRelative(folder) || folder.Contains('/') || !releaseFolders.Contains(folder))
            {
                throw new InvalidManifestException("invalid managed folder (must hold release files): " + folder);
            }
        }

        // The entry match is exact and case-sensitive, unlike the duplicate check, and a preserved
        // file cannot serve as the entry.
        var entry = manifest.Files.FirstOrDefault(f => f.Path == manifest.Entry);
        if (entry is null || entry.Preserve)
        {
            throw new InvalidManifestException("entry " + manifest.Entry + " is not a release file");
        }

        if (manifest.Launcher is not null)
        {
            ValidateLauncher(manifest.Launcher);
        }
    }

    private static void ValidateFiles(IReadOnlyList<ManifestFile> files)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            if (!SafePath.IsSafeRelative(f.Path))
            {
                throw new InvalidManifestException("unsafe path in release: " + f.Path);
            }

            // Paths compare case-insensitively, so A.pak and a.pak count as duplicates.
            if (!paths.Add(f.Path))
            {
                throw new InvalidManifestException("duplicate path in release: " + f.Path);
            }

            if (f.Size < 0 || !SafePath.IsSha256(f.Sha256))
            {
                throw new InvalidManifestException("invalid size or sha256 for " + f.Path);
            }

            // Records every ancestor folder, so a/b/c.txt adds a and a/b.
            for (var slash = f.Path.IndexOf('/'); slash > 0; slash = f.Path.IndexOf('/', slash + 1))
            {
                folders.Add(f.Path[..slash]);
            }
        }

        // A file whose path is also an ancestor folder is refused, such as a file named a
        // alongside a/b.txt.
        var clash = files.FirstOrDefault(f => folders.Contains(f.Path));
        if (clash is not null)
        {
            throw new InvalidManifestException("a file and a folder share a name: " + clash.Path);
        }
    }

    private static void ValidateLauncher(LauncherBlob launcher)
    {
        // A launcher entry needs a parsable version, a positive size and a well-formed hash.
        if (!Version.TryParse(launcher.Version, out _) || launcher.Size <= 0 || !SafePath.IsSha256(launcher.Sha256))
        {
            throw new InvalidManifestException("invalid launcher entry");
        }
    }
}
