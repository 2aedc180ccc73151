namespace TorleNix
{
    using ValbeRo.Launcher.Core;

    /// <summary>
    /// What one launcher session concluded, and what that implies for the client: the
    /// reconciliation result, whether the launcher restarts to update itself, and whether
    /// a launcher update failed.
    /// </summary>
    internal sealed record SessionOutcome(
        UpdateResult Result,
        bool RestartForSelfUpdate = false,
        bool LauncherUpdateFailed = false)
    {
        /// <summary>
        /// Whether the client can be started from this outcome. A session that restarts into a
        /// newer launcher is never playable, even though its reconciliation reported usable
        /// files: the transition is owned by the next session.
        /// </summary>
        public bool Playable => this.Result is { Playable: true, EntryPath: not null }
                                && !this.RestartForSelfUpdate;
    }
}
