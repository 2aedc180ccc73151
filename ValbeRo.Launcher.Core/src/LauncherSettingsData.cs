/*
 * Plain serialization shape for the settings file, where every field may be absent.
 */
namespace ValbeRo.Launcher.Core;

public sealed class LauncherSettingsData
{
    public string? BaseUrl { get; set; }
    public string? Channel { get; set; }
    public string? InstallDir { get; set; }
    public bool AllowInsecureHttp { get; set; }
}
