namespace ValbeRo.Launcher.Core;

/// <summary>
/// One release as releases/&lt;buildId&gt;/manifest.json describes it; ManifestValidator checks it
/// before anything is fetched.
/// </summary>
public sealed record ReleaseManifest
{
    public int SchemaVersion { get; init; }
    public string BuildId { get; init; } = string.Empty;
    public string MinLauncherVersion { get; init; } = string.Empty;
    public IReadOnlyList<ManifestFile> Files { get; init; } = [];

    /// <summary>Top-level folders whose files the release owns: files it does not list are deleted.</summary>
    public IReadOnlyList<string> ManagedDirs { get; init; } = [];

    /// <summary>Release-relative path of the executable that starts the game.</summary>
    public string Entry { get; init; } = string.Empty;

    /// <summary>The launcher this release ships, for a launcher that must replace itself.</summary>
    public LauncherBlob? Launcher { get; init; }

    public string? GameVersion { get; init; }

    /// <summary>The version label as shown to the player: null when blank, else trimmed.</summary>
    public static string? ShownGameVersion(string? gameVersion) =>
        string.IsNullOrWhiteSpace(gameVersion) ? null : gameVersion.Trim();
}
