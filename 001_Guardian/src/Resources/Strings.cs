namespace Guardian.Resources
{
    /// <summary>The console's fixed sentences; those that take values are filled with <see cref="StringsFormat.Format"/>.</summary>
    public static class Strings
    {
        /// <summary>{0} computer, {1} action.</summary>
        public const string ActionOn = "{0} was asked to start the {1}.";

        /// <summary>{0} action, {1} computer.</summary>
        public const string ActionNotStarted = "The {0} on {1} was not started. Try again, or run the connection test in Tools.";

        public const string AwarenessSynced = "The awareness results were synchronised with the portal.";
    }
}

namespace Guardian
{
    /// <summary>Fills a sentence of <see cref="Resources.Strings"/> with its values.</summary>
    public static class StringsFormat
    {
        public static string Format(this string format, params object?[] args) =>
            string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);
    }
}
