/*
 * One manifest entry: a relative path, its expected size and SHA-256, and a Preserve flag.
 */
namespace ValbeRo.Launcher.Core;

public sealed record ManifestFile
{
    public required string Path { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
    public bool Preserve { get; init; }
}
