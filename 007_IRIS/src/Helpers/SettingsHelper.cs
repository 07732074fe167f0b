namespace IRIS.Helpers
{
    using IRIS.Models;
    using System;
    using System.IO;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>
    /// The settings are the JSON file settings.json beside the executable (shipped with
    /// IrisEndpointUrl on 127.0.0.1). A missing or unreadable file gives null, and callers then
    /// use their own defaults.
    /// </summary>
    public static class SettingsHelper
    {
        private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "settings.json");

        public static AppSettings GetSettings()
        {
            try
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one setting, named as the AppSettings property, keeping the others.
        /// </summary>
        public static void Update<T>(string name, T value)
        {
            var settings = (File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null) ?? new JsonObject();
            settings[name] = JsonValue.Create(value);
            File.WriteAllText(FilePath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        public static bool IsValidURL(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
