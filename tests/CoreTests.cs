/*
 * Unit tests for the core pieces an update pass relies on. They cover settings loading and saving,
 * base URL checks, the local index on disk, the manifest and channel validator, path shapes, and
 * reading a launcher's version from an executable. Each test works in its own temporary folder,
 * deleted on dispose.
 */
using System.Reflection.PortableExecutable;
using ValbeRo.Launcher.Core;

namespace TorleNix.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// 64 lowercase hex digits, so it passes SafePath.IsSha256 wherever a hash is needed without
    /// hashing real bytes.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("core-tests").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void SettingsLoadKeepDefaultsForBlankFieldsTrimValuesAndSaveRoundTrips()
    {
        var path = Path.Combine(root, "launcher.json");
        // With no file at the path, the default passed in becomes BaseUrl.
        Assert.Equal("https://default.test/", LauncherSettings.Load(path, "https://default.test/").BaseUrl);
        // A blank baseUrl, padded values and a trailing comma, which Load accepts.
        File.WriteAllText(path, """{ "baseUrl": "  ", "channel": " stable ", "installDir": " games/x ", "allowInsecureHttp": true, }""");

        var settings = LauncherSettings.Load(path, "https://default.test/");
        // The blank baseUrl falls back to the default, and the other strings come back trimmed.
        Assert.Equal(("https://default.test/", "stable", "games/x", true), (settings.BaseUrl, settings.Channel, settings.InstallDir, settings.AllowInsecureHttp));
        Assert.True(settings.HasValidChannel);
        // An uppercase letter makes a channel name invalid.
        Assert.False(new LauncherSettings { Channel = "Stable" }.HasValidChannel);

        var saved = Path.Combine(root, "new", "launcher.json");
        settings.Save(saved);
        // Saving creates the missing "new" folder and leaves nothing but launcher.json in it.
        Assert.Equal(["launcher.json"], Directory.GetFiles(Path.GetDirectoryName(saved)!).Select(Path.GetFileName));
        Assert.Equivalent(settings, LauncherSettings.Load(saved, string.Empty));
    }

    /// <summary>
    /// The base URL gains a trailing slash, so relative paths resolve below it and not beside its
    /// last segment. http needs AllowInsecureHttp, other schemes are refused even with it, and a
    /// query, user info or empty URL is refused.
    /// </summary>
    [Theory]
    [InlineData("https://u.test/a", false, "https://u.test/a/")]
    [InlineData("http://u.test/", false, null)]
    [InlineData("http://u.test/", true, "http://u.test/")]
    [InlineData("ftp://u.test/", true, null)]
    [InlineData("https://u.test/?a=1", false, null)]
    [InlineData("https://me:pw@u.test/", false, null)]
    [InlineData("", false, null)]
    public void ResolveBaseUriTakesHttpsOrAllowedHttpWithoutQueryOrCredentials(string url, bool allowHttp, string? expected)
    {
        var uri = new LauncherSettings { BaseUrl = url, AllowInsecureHttp = allowHttp }.ResolveBaseUri(out var problem);
        Assert.Equal(expected, uri?.AbsoluteUri);
        // A problem is reported exactly when no URI comes back.
        Assert.Equal(expected is null, problem is not null);
    }

    [Fact]
    public void IndexSavesSortedAndLoadsWhatWasRecorded()
    {
        var file = Path.Combine(root, "b.pak");
        File.WriteAllText(file, "abc");
        var index = new LocalIndex { BuildId = "b1", Entry = "b.pak", GameVersion = "1.0", Complete = true };
        index.Record("b.pak", file, Hash);
        // Recorded after b.pak, so the order in the saved text comes from sorting, not from
        // insertion.
        index.Record("a.pak", file, Hash);
        var path = Path.Combine(root, "index", "launcher-index.json");
        index.Save(path);

        var text = File.ReadAllText(path);
        Assert.True(text.IndexOf("\"a.pak\": {", StringComparison.Ordinal) < text.IndexOf("\"b.pak\": {", StringComparison.Ordinal));
        var loaded = LocalIndex.Load(path);
        Assert.Equal(("b1", "b.pak", "1.0", true), (loaded.BuildId, loaded.Entry, loaded.GameVersion, loaded.Complete));
        // Looked up as "B.PAK": index keys ignore case. Size 3 is the length of "abc", and the
        // ticks are the file's write time.
        Assert.Equal(new IndexEntry(3, File.GetLastWriteTimeUtc(file).Ticks, Hash), loaded.Files["B.PAK"]);
    }

    [Fact]
    public void IndexLoadDropsUnusableEntriesAndTreatsMalformedFileAsEmpty()
    {
        var path = Path.Combine(root, "launcher-index.json");
        // One usable entry beside a ".." path, a hash that is too short and uppercase, and a null
        // entry. The blank gameVersion checks that it loads as null.
        File.WriteAllText(path, $$"""
            { "complete": true, "gameVersion": "  ", "files": {
              "ok.pak": { "size": 1, "lastWriteTicks": 2, "sha256": "{{Hash}}" },
              "../up.pak": { "size": 1, "lastWriteTicks": 2, "sha256": "{{Hash}}" },
              "bad.pak": { "size": 1, "lastWriteTicks": 2, "sha256": "ABC" },
              "null.pak": null } }
            """);
        var index = LocalIndex.Load(path);
        Assert.Equal(["ok.pak"], index.Files.Keys);
        Assert.Null(index.GameVersion);

        // A file that is not JSON loads as an empty, incomplete index instead of throwing.
        File.WriteAllText(path, "{ not json");
        index = LocalIndex.Load(path);
        Assert.Empty(index.Files);
        Assert.False(index.Complete);
    }

    /// <summary>
    /// A baseline that passes, so each refused case below differs from it in one field. It includes
    /// a zero-size file, a preserved file and a launcher blob.
    /// </summary>
    private static ReleaseManifest ValidManifest() => new()
    {
        SchemaVersion = 1,
        BuildId = "b1",
        MinLauncherVersion = "1.0.0",
        Files =
        [
            new ManifestFile { Path = "game.exe", Size = 10, Sha256 = Hash },
            new ManifestFile { Path = "data/a.pak", Size = 0, Sha256 = Hash },
            new ManifestFile { Path = "saves.cfg", Size = 1, Sha256 = Hash, Preserve = true },
        ],
        ManagedDirs = ["data"],
        Entry = "game.exe",
        Launcher = new LauncherBlob { Version = "1.1.0", Size = 5, Sha256 = Hash },
    };

    [Fact]
    public void ValidatorAcceptsAWellFormedRelease()
    {
        var channel = new ChannelPointer { SchemaVersion = 1, BuildId = "b1", Manifest = "releases/b1/manifest.json" };
        ManifestValidator.ValidateChannel(channel);
        ManifestValidator.Validate(ValidManifest(), channel.BuildId);
    }

    [Fact]
    public void ValidatorRefusesEachBrokenRule()
    {
        var channel = new ChannelPointer { SchemaVersion = 1, BuildId = "b1", Manifest = "releases/b1/manifest.json" };
        Assert.Throws<InvalidManifestException>(() => ManifestValidator.ValidateChannel(channel with { SchemaVersion = 2 }));
        Assert.Throws<InvalidManifestException>(() => ManifestValidator.ValidateChannel(channel with { BuildId = "-b1" }));
        // The manifest path must belong to the channel's own build id, not to another build.
        Assert.Throws<InvalidManifestException>(() => ManifestValidator.ValidateChannel(channel with { Manifest = "releases/b2/manifest.json" }));

        var valid = ValidManifest();
        ManifestFile Listed(string path) => new() { Path = path, Size = 1, Sha256 = Hash };
        // Refused are a schema other than 1, a build id that differs from the channel's, an
        // unparsable minimum version, a ".." segment, a path that differs from another only by
        // case, an uppercase hash, a file nested below a listed file, the "maps" managed folder, a
        // preserved or wrongly cased entry, and a zero-size launcher.
        ReleaseManifest[] refused =
        [
            valid with { SchemaVersion = 2 },
            valid with { BuildId = "b2" },
            valid with { MinLauncherVersion = "new" },
            valid with { Files = [.. valid.Files, Listed("data/../x")] },
            valid with { Files = [.. valid.Files, Listed("Data/A.pak")] },
            valid with { Files = [.. valid.Files, new ManifestFile { Path = "x", Size = 1, Sha256 = Hash.ToUpperInvariant() }] },
            valid with { Files = [.. valid.Files, Listed("game.exe/x")] },
            valid with { ManagedDirs = ["maps"] },
            valid with { Entry = "saves.cfg" },
            valid with { Entry = "GAME.EXE" },
            valid with { Launcher = valid.Launcher! with { Size = 0 } },
        ];
        foreach (var manifest in refused)
        {
            Assert.Throws<InvalidManifestException>(() => ManifestValidator.Validate(manifest, "b1"));
        }
    }

    /// <summary>
    /// A leading or trailing slash and "//" each make an empty segment. The other refusals are a
    /// "." segment, a backslash, a colon and a control character.
    /// </summary>
    [Theory]
    [InlineData("a/b.pak", true)]
    [InlineData("/a", false)]
    [InlineData("a/", false)]
    [InlineData("a//b", false)]
    [InlineData("./a", false)]
    [InlineData("a\\b", false)]
    [InlineData("c:a", false)]
    [InlineData("a\tb", false)]
    public void SafePathAcceptsOnlyPlainRelativePaths(string path, bool safe) => Assert.Equal(safe, SafePath.IsSafeRelative(path));

    [Fact]
    public void PeImageTellsAnX64VersionAndNormalizeDropsTheRevision()
    {
        var path = Path.Combine(root, "a.exe");
        File.WriteAllBytes(path, TestPe.Build(new Version(1, 2, 3, 4)));
        var version = PeImage.ReadX64FileVersion(path);
        Assert.Equal(new Version(1, 2, 3, 4), version);
        Assert.Equal(new Version(1, 2, 3), LauncherVersion.Normalize(version!));
        // Normalize fills a missing build number with 0, so 1.2 compares as 1.2.0.
        Assert.Equal(new Version(1, 2, 0), LauncherVersion.Normalize(new Version(1, 2)));

        // A well-formed image for a machine other than x64 gives null, and so does a file that is
        // not an image at all.
        File.WriteAllBytes(path, TestPe.Build(new Version(1, 2, 3, 4), machine: Machine.I386));
        Assert.Null(PeImage.ReadX64FileVersion(path));
        File.WriteAllText(path, "not an image");
        Assert.Null(PeImage.ReadX64FileVersion(path));
    }
}
