namespace ValbeRo.Launcher.Core;

/// <summary>Which stage of an update pass is currently running; drives the UI progress display.</summary>
public enum UpdatePhase
{
    /// <summary>
    /// Stages are listed in the order a normal pass moves through them; UpdatingLauncher is used
    /// instead of the download stages when the launcher must replace itself.
    /// </summary>
    Connecting,
    Checking,
    Downloading,
    Applying,
    UpdatingLauncher,
}
