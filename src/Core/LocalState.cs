/*
 * launcher/state.json: the channel, manifest and highest launcher version seen, the manifest
 * version each language is complete for, and each file that the launcher wrote or verified (size,
 * sha256, last-write time in UTC ticks).
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Talnenor.Launcher.Core
{
    public sealed class LocalState
    {
        public string Channel { get; set; }
        public long ManifestVersion { get; set; }
        public string MaxLauncherVersion { get; set; }
        public Dictionary<string, long> Installed { get; set; }
        public Dictionary<string, FileRecord> Files { get; set; }

        public static LocalState Load(string path)
        {
            LocalState s = null;
            try { s = Json.Read<LocalState>(File.ReadAllText(path)); } catch (Exception) { }
            s = s ?? new LocalState();
            s.Installed = s.Installed ?? new Dictionary<string, long>();
            s.Files = s.Files ?? new Dictionary<string, FileRecord>();
            return s;
        }

        public void Save(string path)
        {
            File.WriteAllText(path, Json.Write(this, false));
        }
    }

    public sealed class FileRecord
    {
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public long Written { get; set; }
    }
}
