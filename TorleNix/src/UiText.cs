namespace TorleNix
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The launcher window's copy, sourced from the embedded resources. Lookups use the
    /// invariant culture, so the default (Spanish) values always apply.
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        /// The base name must match the embedded resource's namespace-qualified name, or every
        /// lookup falls back to the key itself.
        /// </summary>
        private static readonly ResourceManager Resources
            = new ResourceManager("TorleNix.Resources.UiText", typeof(UiText).Assembly);

        /// <summary>
        /// Only the separators are set; every other property keeps its invariant default, so output
        /// does not depend on the machine's culture.
        /// </summary>
        private static readonly NumberFormatInfo SpanishNumbers = new NumberFormatInfo
        {
            NumberDecimalSeparator = ",",
            NumberGroupSeparator = ".",
        };

        /// <summary>
        /// The named string, or the name itself when no resource exists, with line breaks
        /// normalized to CR+LF for the window's edit control.
        /// </summary>
        public static string Get(string name) => (Resources.GetString(name, CultureInfo.InvariantCulture) ?? name)
            .ReplaceLineEndings("\r\n");

        /// <summary>
        /// Composites the named pattern under the fixed Spanish grouping.
        /// </summary>
        public static string Format(string name, params object[] values) => string.Format(SpanishNumbers, Get(name), values);
    }
}
