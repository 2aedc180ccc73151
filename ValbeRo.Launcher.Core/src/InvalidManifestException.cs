namespace ValbeRo.Launcher.Core;

/// <summary>A channel pointer, manifest or downloaded object that breaks the release rules.</summary>
public sealed class InvalidManifestException : Exception
{
    public InvalidManifestException(string message)
        : base(message)
    {
    }
}
