using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeRo.Launcher.Core
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true)]
    [JsonSerializable(typeof(ReleaseManifest))]
    [JsonSerializable(typeof(ChannelPointer))]
    [JsonSerializable(typeof(LocalIndexData))]
    [JsonSerializable(typeof(LauncherSettingsData))]
    internal sealed partial class LauncherJsonContext : JsonSerializerContext
    {
    }
}
