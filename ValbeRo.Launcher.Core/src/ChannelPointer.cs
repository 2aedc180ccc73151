namespace ValbeRo.Launcher.Core;

/// <summary>
/// What channels/&lt;channel&gt;.json holds: the build a channel follows and where its manifest lies.
/// </summary>
public sealed record ChannelPointer
{
    public int SchemaVersion { get; init; }
    public string BuildId { get; init; } = string.Empty;
    public string Manifest { get; init; } = string.Empty;
}
