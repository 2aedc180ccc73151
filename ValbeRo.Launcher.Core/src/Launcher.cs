using System.Security.Cryptography;
using System.Text.Json;

namespace ValbeRo.Launcher.Core;

/// <summary>
/// Brings an install folder to the release its channel names, and replaces the launcher itself
/// when a release needs a newer one.
/// </summary>
public sealed class Launcher
{
    /// <summary>The oldest launcher that can replace itself; older ones send the player to Setup.exe.</summary>
    public static readonly Version MinSelfUpgradeableVersion = new(1, 0, 0);

    /// <summary>Every file or folder below a folder, hidden ones included.</summary>
    private static readonly EnumerationOptions AllBelow = new() { RecurseSubdirectories = true, AttributesToSkip = 0 };

    private readonly HttpClient http;
    private readonly LauncherSettings settings;
    private readonly string installDir;

    public Launcher(HttpClient http, LauncherSettings settings, string installDir)
    {
        this.http = http;
        this.settings = settings;
        this.installDir = Path.GetFullPath(installDir);
    }

    /// <summary>
    /// One update pass. Every failure becomes an outcome, with Playable telling whether the install
    /// on disk can still be started.
    /// </summary>
    public async Task<UpdateResult> UpdateAsync(Version launcherVersion, Action<UpdateProgress>? progress = null)
    {
        if (HasLink(installDir))
        {
            return new UpdateResult { Outcome = UpdateOutcome.UnsafeInstallFolder };
        }

        var indexPath = Path.Combine(installDir, "launcher-index.json");
        var index = LocalIndex.Load(indexPath);
        var baseUri = settings.ResolveBaseUri(out var problem);
        if (baseUri is null || !settings.HasValidChannel)
        {
            return Result(UpdateOutcome.Failed, index) with { Error = problem ?? "invalid channel: " + settings.Channel };
        }

        progress?.Invoke(new UpdateProgress(UpdatePhase.Connecting, 0, 0));
        ReleaseManifest manifest;
        try
        {
            // A JSON null decodes to an empty pointer or manifest, which the validator refuses by
            // its schema.
            var channel = JsonSerializer.Deserialize(await GetBytesAsync(baseUri, "channels/" + settings.Channel + ".json"), LauncherJsonContext.Default.ChannelPointer) ?? new ChannelPointer();
            ManifestValidator.ValidateChannel(channel);
            manifest = JsonSerializer.Deserialize(await GetBytesAsync(baseUri, channel.Manifest), LauncherJsonContext.Default.ReleaseManifest) ?? new ReleaseManifest();
            ManifestValidator.Validate(manifest, channel.BuildId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result(UpdateOutcome.Offline, index);
        }
        catch (Exception ex) when (ex is JsonException or InvalidManifestException)
        {
            return Result(UpdateOutcome.InvalidRelease, index) with { Error = ex.Message };
        }

        if (LauncherVersion.Normalize(launcherVersion) < LauncherVersion.Normalize(Version.Parse(manifest.MinLauncherVersion)))
        {
            return Result(UpdateOutcome.LauncherUpdateRequired, index) with { LauncherUpdate = manifest.Launcher };
        }

        var staging = Path.Combine(installDir, ".launcher-staging");
        try
        {
            var (toFetch, hashed) = await CheckFilesAsync(manifest, index, progress);
            var listed = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var strays = manifest.ManagedDirs
                .Select(d => Path.Combine(installDir, d))
                .Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateFiles(d, "*", AllBelow))
                .Select(p => Path.GetRelativePath(installDir, p).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(p => !listed.Contains(p))
                .ToList();

            // Everything is downloaded and checked before the first file in place is touched.
            var total = toFetch.Sum(f => f.Size);
            long fetched = 0;
            for (var i = 0; i < toFetch.Count; i++)
            {
                Directory.CreateDirectory(staging);
                var before = fetched;
                await DownloadAsync(baseUri, toFetch[i].Sha256, toFetch[i].Size, Path.Combine(staging, i.ToString()), done =>
                {
                    fetched = before + done;
                    progress?.Invoke(new UpdateProgress(UpdatePhase.Downloading, fetched, total));
                });
            }

            var changed = toFetch.Count + strays.Count > 0;
            if (changed)
            {
                // Marked incomplete first, so an interrupted apply is never taken for an install.
                index.Complete = false;
                index.Save(indexPath);
            }

            for (var i = 0; i < toFetch.Count; i++)
            {
                var target = Path.Combine(installDir, toFetch[i].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(Path.Combine(staging, i.ToString()), target, overwrite: true);
                index.Record(toFetch[i].Path, target, toFetch[i].Sha256);
                progress?.Invoke(new UpdateProgress(UpdatePhase.Applying, i + 1, toFetch.Count));
            }

            foreach (var stray in strays)
            {
                File.Delete(Path.Combine(installDir, stray));
                index.Files.Remove(stray);
            }

            var entry = Path.Combine(installDir, manifest.Entry);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(entry, File.GetUnixFileMode(entry) | UnixFileMode.UserExecute);
            }

            index.BuildId = manifest.BuildId;
            index.Entry = manifest.Entry;
            index.GameVersion = ReleaseManifest.ShownGameVersion(manifest.GameVersion);
            index.Complete = true;
            index.Save(indexPath);
            return Result(changed ? UpdateOutcome.Updated : UpdateOutcome.UpToDate, index) with
            {
                BytesDownloaded = fetched,
                FilesWritten = toFetch.Count,
                FilesDeleted = strays.Count,
                FilesHashed = hashed,
            };
        }
        catch (InvalidManifestException ex)
        {
            return Result(UpdateOutcome.InvalidRelease, index) with { Error = ex.Message };
        }
        catch (Exception ex)
        {
            return Result(UpdateOutcome.Failed, index) with { Error = ex.Message };
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    /// <summary>
    /// Whether a pass that asked for a newer launcher can be answered by this one replacing itself.
    /// </summary>
    public static SelfUpdateKind SelfUpdateKindFor(UpdateResult result, Version running)
    {
        if (result.Outcome != UpdateOutcome.LauncherUpdateRequired)
        {
            return SelfUpdateKind.None;
        }

        var current = LauncherVersion.Normalize(running);
        return current < MinSelfUpgradeableVersion
            || result.LauncherUpdate is not { } blob
            || LauncherVersion.Normalize(Version.Parse(blob.Version)) <= current
            ? SelfUpdateKind.Unavailable
            : SelfUpdateKind.Required;
    }

    /// <summary>
    /// Fetches the new launcher beside the running one, checks it, then keeps the running file as
    /// ".old" and moves the new one into its place. Throws on any failure, leaving the running
    /// launcher where it was.
    /// </summary>
    public async Task SelfUpdateAsync(LauncherBlob blob, string launcherPath, Action<UpdateProgress>? progress = null)
    {
        var baseUri = settings.ResolveBaseUri(out var problem) ?? throw new InvalidOperationException(problem);
        var newPath = launcherPath + ".new";
        var oldPath = launcherPath + ".old";
        await DownloadAsync(baseUri, blob.Sha256, blob.Size, newPath, done =>
            progress?.Invoke(new UpdateProgress(UpdatePhase.UpdatingLauncher, done, blob.Size)));
        if (PeImage.ReadX64FileVersion(newPath) is not { } version
            || LauncherVersion.Normalize(version) != LauncherVersion.Normalize(Version.Parse(blob.Version)))
        {
            File.Delete(newPath);
            throw new InvalidManifestException("the downloaded launcher is not launcher " + blob.Version);
        }

        File.Move(launcherPath, oldPath, overwrite: true);
        try
        {
            File.Move(newPath, launcherPath);
        }
        catch
        {
            File.Move(oldPath, launcherPath);
            throw;
        }
    }

    /// <summary>
    /// Release files that are missing or differ on disk, and how many files had to be hashed. The
    /// index's hash stands while size and write time match.
    /// </summary>
    private async Task<(List<ManifestFile> ToFetch, int Hashed)> CheckFilesAsync(ReleaseManifest manifest, LocalIndex index, Action<UpdateProgress>? progress)
    {
        var toFetch = new List<ManifestFile>();
        var hashed = 0;
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var f = manifest.Files[i];
            var path = Path.Combine(installDir, f.Path);
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                toFetch.Add(f);
            }
            else if (!f.Preserve)
            {
                // A preserved file that exists belongs to the player and is never checked.
                if (!index.Files.TryGetValue(f.Path, out var known) || known.Size != info.Length || known.LastWriteTicks != info.LastWriteTimeUtc.Ticks)
                {
                    await using var stream = File.OpenRead(path);
                    index.Record(f.Path, path, Convert.ToHexStringLower(await SHA256.HashDataAsync(stream)));
                    known = index.Files[f.Path];
                    hashed++;
                }

                if (known.Sha256 != f.Sha256)
                {
                    toFetch.Add(f);
                }
            }

            progress?.Invoke(new UpdateProgress(UpdatePhase.Checking, i + 1, manifest.Files.Count));
        }

        return (toFetch, hashed);
    }

    /// <summary>
    /// Streams objects/&lt;sha256&gt; into a file; a download whose size or hash differs is deleted
    /// and refused.
    /// </summary>
    private async Task DownloadAsync(Uri baseUri, string sha256, long expectedSize, string path, Action<long> report)
    {
        using var response = await http.GetAsync(new Uri(baseUri, "objects/" + sha256), HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long size = 0;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                size += read;
                report(size);
            }
        }

        if (size != expectedSize || Convert.ToHexStringLower(hash.GetHashAndReset()) != sha256)
        {
            File.Delete(path);
            throw new InvalidManifestException("objects/" + sha256 + " does not match its size and hash");
        }
    }

    private async Task<byte[]> GetBytesAsync(Uri baseUri, string relative)
    {
        using var response = await http.GetAsync(new Uri(baseUri, relative));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>The install folder, or a folder inside it, is a link or junction.</summary>
    private static bool HasLink(string folder) =>
        Directory.Exists(folder)
        && (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint)
            || new DirectoryInfo(folder)
                .EnumerateDirectories("*", AllBelow)
                .Any(d => d.Attributes.HasFlag(FileAttributes.ReparsePoint)));

    /// <summary>
    /// A result for the install as the index describes it: playable, with its build, version and
    /// entry, when the index is complete and its entry file exists.
    /// </summary>
    private UpdateResult Result(UpdateOutcome outcome, LocalIndex index)
    {
        var entry = index.Entry is null ? null : Path.Combine(installDir, index.Entry);
        return index.Complete && File.Exists(entry)
            ? new UpdateResult { Outcome = outcome, Playable = true, BuildId = index.BuildId, GameVersion = index.GameVersion, EntryPath = entry }
            : new UpdateResult { Outcome = outcome };
    }
}
