/*
 * Checks the Spanish status text the launcher shows: progress headlines, a 0–1000 progress value,
 * and the wording for each session outcome. One playable installed result is the base for the
 * other cases, which are built with `with` copies and outcome flags.
 */
using ValbeRo.Launcher.Core;

namespace TorleNix.Tests;

public sealed class StatusTextTests
{
    private static readonly UpdateResult Installed = new() { Outcome = UpdateOutcome.Updated, Playable = true, EntryPath = "/g/game.sh", GameVersion = "0.9.1" };

    [Fact]
    public void ProgressHeadlinesAreSpanishWithMegabytesAndClampedPermille()
    {
        Assert.Equal("Comprobando archivos: 3 de 10", StatusText.ForProgress(new UpdateProgress(UpdatePhase.Checking, 3, 10)));
        // 5242880 bytes is 5 × 1024 × 1024, so it reads as 5,0 MB, with a comma as the decimal
        // separator.
        Assert.Equal("Descargando: 5,0 MB de 10,0 MB", StatusText.ForProgress(new UpdateProgress(UpdatePhase.Downloading, 5242880, 10485760)));
        Assert.Equal(250, StatusText.Permille(new UpdateProgress(UpdatePhase.Applying, 1, 4)));
        // 9 of 4 would be 2250, so this expects a clamp at 1000; 0 of 0 must give 0.
        Assert.Equal(1000, StatusText.Permille(new UpdateProgress(UpdatePhase.Downloading, 9, 4)));
        Assert.Equal(0, StatusText.Permille(new UpdateProgress(UpdatePhase.Connecting, 0, 0)));
    }

    [Fact]
    public void OutcomesAreWordedForThePlayer()
    {
        Assert.Equal("El juego se ha actualizado.\r\nVersión del juego: 0.9.1", StatusText.ForOutcome(new SessionOutcome(Installed)));
        // With both flags set, the failure message is shown instead of the restart message.
        Assert.Equal("No se pudo actualizar el lanzador.", StatusText.ForOutcome(new SessionOutcome(Installed, RestartForSelfUpdate: true, LauncherUpdateFailed: true)));

        var restart = new SessionOutcome(Installed, RestartForSelfUpdate: true);
        Assert.Equal("Actualizando el lanzador...", StatusText.ForOutcome(restart));
        // A pending restart makes the session unplayable even though the wrapped result is
        // playable.
        Assert.False(restart.Playable);

        Assert.Contains("Puedes jugar", StatusText.ForOutcome(new SessionOutcome(Installed with { Outcome = UpdateOutcome.Offline })));
        Assert.Contains("no está instalado", StatusText.ForOutcome(new SessionOutcome(new UpdateResult { Outcome = UpdateOutcome.Offline })));
        Assert.Contains("Setup.exe", StatusText.ForOutcome(new SessionOutcome(new UpdateResult { Outcome = UpdateOutcome.LauncherUpdateRequired })));
    }
}
