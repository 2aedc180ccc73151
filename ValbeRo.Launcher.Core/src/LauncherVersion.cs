namespace ValbeRo.Launcher.Core;

public static class LauncherVersion
{
    /// <summary>Versions are compared as Major.Minor.Build; the revision does not take part.</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));
}
