/*
 * End-to-end tests of update passes and launcher sessions against FakeServer, each with its own
 * temporary root holding the install folder. They drive Launcher.UpdateAsync or
 * Program.RunSessionAsync and then check the outcome, the files on disk, the status lines and the
 * requests the server saw. Together they cover fresh installs, no-op passes, offline and invalid
 * releases, changed and stray files, settings problems, linked folders, and self-update success
 * and failure.
 */
using System.Text;
using ValbeRo.Launcher.Core;

namespace TorleNix.Tests;

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Normalizes to 1.0.0, which meets the published minimum of 1.0.0 and also
    /// MinSelfUpgradeableVersion.
    /// </summary>
    private static readonly Version Running = new(1, 0, 0, 0);

    private readonly string root = Directory.CreateTempSubdirectory("launcher-tests").FullName;
    private readonly FakeServer server = new();

    private string Game => Path.Combine(root, "game");

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Each launcher gets its own HttpClient over the shared fake server. The default settings
    /// leave Channel unset, so requests go to channels/beta.json.
    /// </summary>
    private Launcher NewLauncher(LauncherSettings? settings = null, string? installDir = null) =>
        new(new HttpClient(server), settings ?? new LauncherSettings { BaseUrl = "https://updates.test/" }, installDir ?? Game);

    private string InGame(string relative) => Path.Combine(Game, relative);

    [Fact]
    public async Task SessionInstallsAFreshReleaseAndTheNextPassFetchesNothing()
    {
        server.Publish();
        var lines = new List<string>();

        // The launcher path is never touched here, because no self-update is needed.
        var outcome = await Program.RunSessionAsync(NewLauncher(), Path.Combine(root, "TorleNix"), lines.Add);

        Assert.Equal(UpdateOutcome.Updated, outcome.Result.Outcome);
        Assert.True(outcome.Playable);
        // Two files written, 10 + 1 = 11 bytes, and the padded game version shown trimmed.
        Assert.Equal((InGame("game.sh"), "b1", "0.9.1", 2, 11L), (outcome.Result.EntryPath, outcome.Result.BuildId, outcome.Result.GameVersion, outcome.Result.FilesWritten, outcome.Result.BytesDownloaded));
        Assert.Equal("A", File.ReadAllText(InGame("data/a.pak")));
        // The first report is Connecting with 0 of 0, shown as 0 ‰.
        Assert.Equal("Conectando con el servidor de actualizaciones... (0 ‰)", lines[0]);
        Assert.Contains("Instalando archivos: 2 de 2 (1000 ‰)", lines);
        Assert.True(LocalIndex.Load(InGame("launcher-index.json")).Complete);
        Assert.False(Directory.Exists(InGame(".launcher-staging")));
        if (!OperatingSystem.IsWindows())
        {
            Assert.True(File.GetUnixFileMode(InGame("game.sh")).HasFlag(UnixFileMode.UserExecute));
        }

        server.Requests.Clear();
        // The index from the first pass matches each file's size and write time, so nothing is
        // hashed, and only the channel and manifest are fetched.
        var again = await NewLauncher().UpdateAsync(Running);
        Assert.Equal(UpdateOutcome.UpToDate, again.Outcome);
        Assert.True(again.Playable);
        Assert.Equal((0L, 0, 0), (again.BytesDownloaded, again.FilesWritten, again.FilesHashed));
        Assert.Equal(["channels/beta.json", "releases/b1/manifest.json"], server.Requests);
    }

    [Fact]
    public async Task OfflineOrMissingChannelIsPlayableOnlyWithAnInstall()
    {
        server.Publish();
        await NewLauncher().UpdateAsync(Running);
        server.Offline = true;

        // Offline still reports Playable from the complete index. An empty folder has no index, so
        // it is not playable.
        var offline = await NewLauncher().UpdateAsync(Running);
        Assert.Equal((UpdateOutcome.Offline, true), (offline.Outcome, offline.Playable));
        var fresh = await NewLauncher(installDir: Path.Combine(root, "other")).UpdateAsync(Running);
        Assert.Equal((UpdateOutcome.Offline, false), (fresh.Outcome, fresh.Playable));

        server.Offline = false;
        // A missing channel file answers 404, which counts as Offline and not as InvalidRelease.
        server.Files.Remove("channels/beta.json");
        Assert.Equal(UpdateOutcome.Offline, (await NewLauncher().UpdateAsync(Running)).Outcome);
    }

    [Fact]
    public async Task RefusedOrMalformedReleaseIsInvalid()
    {
        var manifest = server.Publish();
        // An entry that no file lists is refused before anything is fetched, and the error names
        // it.
        server.Put(manifest with { Entry = "missing.sh" });
        var refused = await NewLauncher().UpdateAsync(Running);
        Assert.Equal(UpdateOutcome.InvalidRelease, refused.Outcome);
        Assert.Contains("missing.sh", refused.Error);

        server.Files["releases/b1/manifest.json"] = Encoding.UTF8.GetBytes("{ nope");
        Assert.Equal(UpdateOutcome.InvalidRelease, (await NewLauncher().UpdateAsync(Running)).Outcome);
        // The install folder is never created, because nothing passes validation.
        Assert.False(Directory.Exists(Game));
    }

    [Fact]
    public async Task ObjectWithWrongHashIsInvalidAndNothingIsMovedIntoPlace()
    {
        var manifest = server.Publish();
        // "B" has the same size as "A", so the download fails on its hash alone.
        server.Files["objects/" + manifest.Files[1].Sha256] = Encoding.UTF8.GetBytes("B");

        var result = await NewLauncher().UpdateAsync(Running);

        Assert.Equal((UpdateOutcome.InvalidRelease, false), (result.Outcome, result.Playable));
        // The install folder exists only because staging was created in it, and the finally block
        // removed staging again.
        Assert.Empty(Directory.GetFileSystemEntries(Game));
    }

    [Fact]
    public async Task FileChangedOnDiskIsRehashedAndFetchedAgain()
    {
        server.Publish();
        await NewLauncher().UpdateAsync(Running);
        // "Z" keeps the recorded size, so the write time is moved forward to make the index entry
        // stale and force a rehash.
        File.WriteAllText(InGame("data/a.pak"), "Z");
        File.SetLastWriteTimeUtc(InGame("data/a.pak"), DateTime.UtcNow.AddMinutes(1));

        var result = await NewLauncher().UpdateAsync(Running);

        // Only the changed file is hashed, and its stored hash no longer matches, so it is fetched
        // again.
        Assert.Equal((UpdateOutcome.Updated, 1, 1), (result.Outcome, result.FilesHashed, result.FilesWritten));
        Assert.Equal("A", File.ReadAllText(InGame("data/a.pak")));
    }

    [Fact]
    public async Task StrayFileInAManagedFolderIsDeleted()
    {
        server.Publish();
        await NewLauncher().UpdateAsync(Running);
        Directory.CreateDirectory(InGame("data/old"));
        // The file under data/old is not listed in managed data, so it is a stray. notes.txt lies
        // outside any managed folder and stays.
        File.WriteAllText(InGame("data/old/b.pak"), "B");
        File.WriteAllText(InGame("notes.txt"), "mine");

        var result = await NewLauncher().UpdateAsync(Running);

        // Deleting a stray alone makes the pass Updated, with no files written.
        Assert.Equal((UpdateOutcome.Updated, 1, 0), (result.Outcome, result.FilesDeleted, result.FilesWritten));
        Assert.False(File.Exists(InGame("data/old/b.pak")));
        Assert.True(File.Exists(InGame("notes.txt")));
    }

    [Fact]
    public async Task SettingsProblemFails()
    {
        server.Publish();
        var http = await NewLauncher(new LauncherSettings { BaseUrl = "http://updates.test/" }).UpdateAsync(Running);
        Assert.Equal(UpdateOutcome.Failed, http.Outcome);
        Assert.Contains("https", http.Error);

        // An invalid channel fails before any request is sent.
        var channel = await NewLauncher(new LauncherSettings { BaseUrl = "https://updates.test/", Channel = "../beta" }).UpdateAsync(Running);
        Assert.Equal(UpdateOutcome.Failed, channel.Outcome);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task LinkInsideTheInstallFolderIsRefusedBeforeAnythingIsRead()
    {
        server.Publish();
        Directory.CreateDirectory(InGame("maps"));
        // The link is one level down, so HasLink must look inside the folder, not only at the
        // folder itself.
        Directory.CreateSymbolicLink(InGame("maps/elsewhere"), root);

        var result = await NewLauncher().UpdateAsync(Running);

        Assert.Equal((UpdateOutcome.UnsafeInstallFolder, false), (result.Outcome, result.Playable));
        Assert.Empty(server.Requests);
        // Refused before the index is even loaded or saved.
        Assert.False(File.Exists(InGame("launcher-index.json")));
    }

    /// <summary>
    /// Serves the bytes under their hash and returns a blob describing them.
    /// </summary>
    private LauncherBlob Blob(byte[] bytes, string version = "1.1.0")
    {
        server.Files["objects/" + FakeServer.Sha256(bytes)] = bytes;
        return new LauncherBlob { Version = version, Size = bytes.Length, Sha256 = FakeServer.Sha256(bytes) };
    }

    [Fact]
    public void SelfUpdateKindAnswersNoneUnavailableOrRequired()
    {
        var blob = new LauncherBlob { Version = "1.1.0", Size = 1, Sha256 = new string('a', 64) };
        var required = new UpdateResult { Outcome = UpdateOutcome.LauncherUpdateRequired, LauncherUpdate = blob };

        // Any outcome other than LauncherUpdateRequired gives None.
        Assert.Equal(SelfUpdateKind.None, Launcher.SelfUpdateKindFor(required with { Outcome = UpdateOutcome.Offline }, Running));
        Assert.Equal(SelfUpdateKind.Required, Launcher.SelfUpdateKindFor(required, Running));
        // 0.9.0 is below MinSelfUpgradeableVersion 1.0.0.
        Assert.Equal(SelfUpdateKind.Unavailable, Launcher.SelfUpdateKindFor(required, new Version(0, 9, 0)));
        Assert.Equal(SelfUpdateKind.Unavailable, Launcher.SelfUpdateKindFor(required with { LauncherUpdate = null }, Running));
        Assert.Equal(SelfUpdateKind.Unavailable, Launcher.SelfUpdateKindFor(required, new Version(1, 1, 0, 7)));
    }

    [Fact]
    public async Task SelfUpdateRefusesAWrongHashOrVersionAndLeavesTheLauncher()
    {
        var path = Path.Combine(root, "TorleNix.exe");
        File.WriteAllText(path, "old launcher");
        // The served bytes do not hash to the blob's claimed hash, so DownloadAsync deletes them
        // and throws.
        var wrongHash = Blob(TestPe.Build(new Version(1, 1, 0, 0))) with { Sha256 = new string('b', 64) };
        server.Files["objects/" + wrongHash.Sha256] = TestPe.Build(new Version(1, 1, 0, 0));
        var wrongVersion = Blob(TestPe.Build(new Version(1, 2, 0, 0)));

        foreach (var blob in new[] { wrongHash, wrongVersion })
        {
            await Assert.ThrowsAsync<InvalidManifestException>(() => NewLauncher().SelfUpdateAsync(blob, path));
            Assert.Equal("old launcher", File.ReadAllText(path));
            // Neither a ".new" nor an ".old" file is left beside the launcher.
            Assert.Equal(["TorleNix.exe"], Directory.GetFiles(root).Select(Path.GetFileName));
        }
    }

    [Fact]
    public async Task SessionRestartsAfterASelfUpdateOrReportsItsFailure()
    {
        var path = Path.Combine(root, "TorleNix");
        File.WriteAllText(path, "old launcher");
        var image = TestPe.Build(new Version(1, 1, 0, 0));
        // "1.1" normalizes to 1.1.0, above the running launcher's version, so the session takes
        // the self-update path.
        var manifest = server.Publish(minLauncherVersion: "1.1", launcher: Blob(image));
        var lines = new List<string>();

        var restart = await Program.RunSessionAsync(NewLauncher(), path, lines.Add);

        Assert.Equal((UpdateOutcome.LauncherUpdateRequired, manifest.Launcher), (restart.Result.Outcome, restart.Result.LauncherUpdate));
        // Game files are not installed when the launcher must be replaced first.
        Assert.False(File.Exists(InGame("game.sh")));
        Assert.Equal("Actualizando el lanzador... (1000 ‰)", lines[^1]);
        Assert.Equal("Actualizando el lanzador...", StatusText.ForOutcome(restart));
        Assert.Equal(image, File.ReadAllBytes(path));
        // The previous launcher is kept beside the new one as ".old".
        Assert.Equal("old launcher", File.ReadAllText(path + ".old"));

        // These bytes no longer hash to the blob's Sha256, so the download is refused before any
        // file is moved.
        server.Files["objects/" + manifest.Launcher!.Sha256] = TestPe.Build(new Version(1, 0, 0, 0));
        var failed = await Program.RunSessionAsync(NewLauncher(), path, lines.Add);
        Assert.True(failed.LauncherUpdateFailed);
        Assert.Equal("No se pudo actualizar el lanzador.", StatusText.ForOutcome(failed));
        // The failed attempt leaves the launcher installed by the first session in place.
        Assert.Equal(image, File.ReadAllBytes(path));
    }
}
