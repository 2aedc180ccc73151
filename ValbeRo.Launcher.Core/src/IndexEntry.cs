namespace ValbeRo.Launcher.Core;

/// <summary>
/// A verified file as the local index records it: the hash stands while size and write time match.
/// </summary>
public sealed record IndexEntry(long Size, long LastWriteTicks, string Sha256);
