namespace ValbeRo.Launcher.Core;

/// <summary>The shapes that paths, hashes and build ids from the update server must have.</summary>
public static class SafePath
{
    /// <summary>
    /// A '/'-separated relative path without empty, "." or ".." segments, and without characters
    /// Windows refuses in file names.
    /// </summary>
    public static bool IsSafeRelative(string? path) =>
        !string.IsNullOrEmpty(path)
        && path.Split('/').All(s => s.Length > 0 && s != "." && s != "..")
        && !path.Any(c => char.IsControl(c) || "\\:*?\"<>|".Contains(c));

    /// <summary>64 lowercase hex digits.</summary>
    public static bool IsSha256(string? hash) =>
        hash is { Length: 64 } && hash.All(char.IsAsciiHexDigitLower);

    /// <summary>1 to 64 letters, digits, '.', '_' or '-', starting with a letter or digit.</summary>
    public static bool IsBuildId(string? buildId) =>
        buildId is { Length: > 0 and <= 64 }
        && char.IsAsciiLetterOrDigit(buildId[0])
        && buildId.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');
}
