namespace ValbeRo.Launcher.Core;

/// <summary>
/// One progress report of an update pass: files or bytes done out of the phase's total.
/// </summary>
public sealed record UpdateProgress(UpdatePhase Phase, long Done, long Total);
