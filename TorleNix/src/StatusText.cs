namespace TorleNix
{
    using System;

    using ValbeRo.Launcher.Core;

    /// <summary>
    /// The launcher's status-line copy, derived from core state so the window renders values
    /// rather than deciding them.
    /// </summary>
    internal static class StatusText
    {
        /// <summary>
        /// A headline for the phase the progress report belongs to.
        /// </summary>
        public static string ForProgress(UpdateProgress progress) => progress.Phase switch
        {
            UpdatePhase.Connecting => UiText.Get("Connecting"),
            UpdatePhase.Checking => UiText.Format("Checking", progress.Done, progress.Total),
            UpdatePhase.Downloading => UiText.Format("Downloading", Megabytes(progress.Done), Megabytes(progress.Total)),
            UpdatePhase.Applying => UiText.Format("Applying", progress.Done, progress.Total),
            UpdatePhase.UpdatingLauncher => UiText.Get("UpdatingLauncher"),
            _ => string.Empty,
        };

        /// <summary>
        /// Names the outcome. Launcher-state outcomes are worded apart from network and data
        /// failures.
        /// </summary>
        public static string ForOutcome(SessionOutcome outcome)
        {
            // Checked before the restart flag, so a failed launcher update is reported as a
            // failure even if a restart was also requested.
            if (outcome.LauncherUpdateFailed)
            {
                return UiText.Get("LauncherUpdateFailed");
            }

            // A restart is reported ahead of the reconciliation result, since the next session
            // owns the transition and the current files are not offered.
            if (outcome.RestartForSelfUpdate)
            {
                return UiText.Get("UpdatingLauncher");
            }

            UpdateResult? result = outcome.Result;
            // A null result falls through to the default arm, which then reads as a plain failure
            // because the null-conditional Playable check is false.
            return result?.Outcome switch
            {
                UpdateOutcome.UpToDate => WithGameVersion(UiText.Get("UpToDate"), result.GameVersion),
                UpdateOutcome.Updated => WithGameVersion(UiText.Get("Updated"), result.GameVersion),
                UpdateOutcome.Offline => UiText.Get(result.Playable ? "OfflinePlayable" : "OfflineNoInstall"),
                UpdateOutcome.InvalidRelease => UiText.Get(result.Playable ? "InvalidReleasePlayable" : "InvalidRelease"),
                UpdateOutcome.UnsafeInstallFolder => UiText.Get("UnsafeInstallFolder"),
                UpdateOutcome.LauncherUpdateRequired => UiText.Get("LauncherTooOld"),
                _ => UiText.Get(result?.Playable == true ? "FailedPlayable" : "Failed"),
            };
        }

        /// <summary>
        /// The version goes on its own line, using CR+LF to match the line endings Get produces.
        /// </summary>
        private static string WithGameVersion(string text, string? gameVersion) => gameVersion is null
            ? text
            : text + "\r\n" + UiText.Format("GameVersion", gameVersion);

        /// <summary>
        /// Progress in thousandths, clamped into range; zero when there is no total.
        /// </summary>
        public static int Permille(UpdateProgress progress) => progress.Total > 0
            ? (int)Math.Clamp(progress.Done * 1000 / progress.Total, 0, 1000)
            : 0;

        /// <summary>
        /// Binary megabytes: 5242880 bytes gives 5.0, which the pattern then renders with a comma
        /// decimal separator.
        /// </summary>
        private static string Megabytes(long bytes) => UiText.Format("Megabytes", bytes / 1048576.0);
    }
}
