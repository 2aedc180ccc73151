namespace ValbeRo.Launcher.Core;

/// <summary>
/// The launcher executable a release links, served from objects/&lt;sha256&gt; like any release file.
/// </summary>
public sealed record LauncherBlob
{
    public string Version { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}
