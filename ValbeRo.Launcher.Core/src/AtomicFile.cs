namespace ValbeRo.Launcher.Core;

public static class AtomicFile
{
    /// <summary>
    /// Writes a temporary file beside <paramref name="path" />, creating the folder, then moves it
    /// over the target, so readers see either the old or the new contents.
    /// </summary>
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, full, overwrite: true);
    }
}
