/*
 * The user's settings in launcher/settings.json. A missing or malformed file gives the defaults,
 * and Normalize brings every value into its allowed range.
 */
using System;
using System.IO;

namespace Talnenor.Launcher.Core
{
    public sealed class Settings
    {
        /// <summary>
        /// The operator's update server; it has to be set before a release (see README).
        /// </summary>
        public const string DefaultBaseUrl = "https://update.example.com/";

        public string BaseUrl { get; set; } = DefaultBaseUrl;
        public string Channel { get; set; } = "main";
        public string Language { get; set; }
        public int Threads { get; set; } = 4;
        public int SpeedLimitKBs { get; set; }
        public bool AutoUpdate { get; set; } = true;

        public static Settings Load(string path, string uiCultureName)
        {
            Settings s = null;
            try { s = Json.Read<Settings>(File.ReadAllText(path)); } catch (Exception) { }
            s = s ?? new Settings();
            s.Normalize(uiCultureName);
            return s;
        }

        public void Normalize(string uiCultureName)
        {
            Threads = Math.Max(1, Math.Min(16, Threads));
            if (SpeedLimitKBs < 0) SpeedLimitKBs = 0;
            if (string.IsNullOrEmpty(Channel)) Channel = "main";
            if (string.IsNullOrEmpty(BaseUrl)) BaseUrl = DefaultBaseUrl;
            if (!BaseUrl.EndsWith("/")) BaseUrl += "/";
            if (Language != "ru" && Language != "en")
                Language = (uiCultureName ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
        }

        public void Save(string path)
        {
            File.WriteAllText(path, Json.Write(this, true));
        }

        public string LauncherJsonPath()
        {
            return Channel + "/launcher.json";
        }
    }
}
