/*
 * The update server's JSON files, as plain records: the launcher descriptor
 * <channel>/launcher.json and the file manifest that it points to.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Talnenor.Launcher.Core
{
    public sealed class LauncherInfo
    {
        public string Channel, ServerName, ManifestUrl;
        public LauncherFile Launcher;
        public List<LinkInfo> Links;
        public Dictionary<string, string> Notice;
        public JToken Launch;
    }

    public sealed class LauncherFile
    {
        public string Version, Url, Sha256;
        public long Size;
    }

    public sealed class LinkInfo
    {
        public string Id, Url, Ru, En;
    }

    public sealed class Manifest
    {
        public string Channel, FilesUrl;
        public long Version;
        public List<ManifestFile> Files;
    }

    /// <summary>
    /// Lang null: the file belongs to every language; "ru" or "en": to that language only.
    /// </summary>
    public sealed class ManifestFile
    {
        public string Path, Sha256, Lang;
        public long Size;
    }
}
