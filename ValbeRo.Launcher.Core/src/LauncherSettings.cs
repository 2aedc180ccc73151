/*
 * Holds the launcher's settings and moves them to and from a JSON file using the
 * LauncherSettingsData shape and the generated LauncherJsonContext. Load starts from the caller's
 * default URL and the built-in channel. It replaces a text field only when the file gives a
 * non-blank value, trimmed. Save writes all four values back through AtomicFile. Load accepts any
 * text, so ResolveBaseUri and HasValidChannel must be used to check the values.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValbeRo.Launcher.Core;

public sealed partial class LauncherSettings
{
    public string BaseUrl { get; set; } = null!;

    /// <summary>Channel to follow on the update server ("beta" by default).</summary>
    public string Channel { get; set; } = "beta";

    public string? InstallDir { get; set; }
    public bool AllowInsecureHttp { get; set; }

    public static LauncherSettings Load(string path, string defaultBaseUrl)
    {
        var s = new LauncherSettings { BaseUrl = defaultBaseUrl };
        // A missing file yields the defaults. Malformed JSON is not caught here, while a literal
        // null document is treated as an empty one.
        if (!File.Exists(path))
        {
            return s;
        }

        var d = JsonSerializer.Deserialize(File.ReadAllBytes(path), LauncherJsonContext.Default.LauncherSettingsData) ?? new LauncherSettingsData();
        if (!string.IsNullOrWhiteSpace(d.BaseUrl))
        {
            s.BaseUrl = d.BaseUrl.Trim();
        }

        if (!string.IsNullOrWhiteSpace(d.Channel))
        {
            s.Channel = d.Channel.Trim();
        }

        if (!string.IsNullOrWhiteSpace(d.InstallDir))
        {
            s.InstallDir = d.InstallDir.Trim();
        }

        // The flag is copied as is, so an absent value reads as false.
        s.AllowInsecureHttp = d.AllowInsecureHttp;
        return s;
    }

    public void Save(string path)
    {
        var d = new LauncherSettingsData
        {
            BaseUrl = BaseUrl,
            Channel = Channel,
            InstallDir = InstallDir,
            AllowInsecureHttp = AllowInsecureHttp,
        };

        AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(d, LauncherJsonContext.Default.LauncherSettingsData));
    }

    /// <summary>Normalized update URL, or a problem description. Only https is accepted
    /// unless <see cref="AllowInsecureHttp" /> is set, and credentials/queries are refused.</summary>
    public Uri? ResolveBaseUri(out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(BaseUrl) || !Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri))
        {
            problem = "no valid update URL configured";
            return null;
        }

        // Plain http passes only when AllowInsecureHttp is set, and any other scheme is always
        // refused.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && AllowInsecureHttp))
        {
            problem = "update URL must use https: " + BaseUrl;
            return null;
        }

        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            problem = "update URL must not carry a query, fragment or credentials";
            return null;
        }

        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,31}$")]
    private static partial Regex ChannelPattern();

    /// <summary>
    /// The channel must be 1 to 32 lowercase letters, digits or hyphens, not starting with a
    /// hyphen. So beta passes, while Beta and -beta fail.
    /// </summary>
    public bool HasValidChannel => ChannelPattern().IsMatch(Channel);
}
