namespace ValbeRo.Launcher.Core;

/// <summary>
/// What the update pass did. Every outcome is non-fatal: a result always carries
/// a Playable decision, so the UI never strands the player on a failure.
/// </summary>
public enum UpdateOutcome
{
    /// <summary>The installed build already matched the release; nothing was downloaded.</summary>
    UpToDate,
    /// <summary>Files were written and the install folder marked ready.</summary>
    Updated,
    /// <summary>The manifest could not be reached; any existing install is still playable.</summary>
    Offline,
    /// <summary>The release decoded but anchor verification or safety validation failed.</summary>
    InvalidRelease,
    /// <summary>
    /// The install folder failed a containment re-check at sync time (junction, symlink, or
    /// reparse point inside its chain). Refused before anything is read or written.
    /// </summary>
    UnsafeInstallFolder,
    /// <summary>The launcher binary itself must be updated before the download can proceed.</summary>
    LauncherUpdateRequired,
    /// <summary>Something threw partway; whatever was already ready stays untouched.</summary>
    Failed,
}

/// <summary>
/// The launcher executable must be replaced before the game download proceeds.
/// </summary>
public enum SelfUpdateKind
{
    /// <summary>No self-update applies; continue with the normal game update flow.</summary>
    None,
    /// <summary>The release links a newer launcher; the launcher executable should replace itself.</summary>
    Required,
    /// <summary>
    /// The installed version is older than <see cref="Launcher.MinSelfUpgradeableVersion"/>;
    /// it cannot replace itself, so the update cannot complete — point the player at Setup.exe.
    /// </summary>
    Unavailable,
}

/// <summary>
/// Carries the outcome of one update pass together with a separate Playable decision, so the UI can
/// report the outcome and still offer play whenever the disk allows it.
/// </summary>
public sealed record UpdateResult
{
    /// <summary>
    /// Says only what happened during this pass; read Playable, not this value, to decide whether
    /// to enable play.
    /// </summary>
    public required UpdateOutcome Outcome { get; init; }

    /// <summary>
    /// True when files on disk are safe to play right now. Independent of Outcome:
    /// an offline check still returns true whenever a complete install already exists.
    /// </summary>
    public bool Playable { get; init; }

    /// <summary>Build the installed state now matches; unset if nothing was ever installed.</summary>
    public string? BuildId { get; init; }

    /// <summary>
    /// Version label of the installed build, kept alongside BuildId for display.
    /// </summary>
    public string? GameVersion { get; init; }

    /// <summary>Full path of the installed build's entry file, which starts the game.</summary>
    public string? EntryPath { get; init; }

    /// <summary>Total bytes actually fetched (after reuse-by-hash), for the status line.</summary>
    public long BytesDownloaded { get; init; }

    /// <summary>
    /// Files written during this pass; stays zero when Outcome is UpToDate.
    /// </summary>
    public int FilesWritten { get; init; }

    /// <summary>
    /// Files removed during this pass because the release no longer lists them; stays zero when
    /// nothing changed.
    /// </summary>
    public int FilesDeleted { get; init; }

    /// <summary>Files whose index entry no longer matched the disk, so they were hashed again.</summary>
    public int FilesHashed { get; init; }

    /// <summary>Set when Outcome is Failed or InvalidRelease; null otherwise.</summary>
    public string? Error { get; init; }

    /// <summary>Set when Outcome is LauncherUpdateRequired; null otherwise.</summary>
    public LauncherBlob? LauncherUpdate { get; init; }
}
