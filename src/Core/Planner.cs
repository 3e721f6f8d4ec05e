/*
 * Decides what an update must do with the game folder: which files to download, which to hash
 * again and which files that the launcher wrote earlier are no longer in the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talnenor.Launcher.Core
{
    public enum UpdateMode { Quick, Full }

    public sealed class DiskProbe
    {
        readonly string _root;

        public DiskProbe(string root) { _root = root; }

        public string FullPath(string path)
        {
            return Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
        }

        public FileInfo Info(string path)
        {
            return new FileInfo(FullPath(path));
        }
    }

    public sealed class Plan
    {
        public List<ManifestFile> Download { get; } = new List<ManifestFile>();
        public List<ManifestFile> Verify { get; } = new List<ManifestFile>();
        public List<string> Delete { get; } = new List<string>();
    }

    public static class Planner
    {
        /// <summary>
        /// Quick skips a file whose record holds its sha256, size and last-write time; only files
        /// that the launcher recorded are ever deleted.
        /// </summary>
        public static Plan Make(Manifest manifest, LocalState state, string language, UpdateMode mode, DiskProbe probe)
        {
            var plan = new Plan();
            foreach (var f in manifest.Files.Where(x => x.Lang == null || x.Lang == language))
            {
                var info = probe.Info(f.Path);
                FileRecord r;
                if (!info.Exists || info.Length != f.Size) plan.Download.Add(f);
                else if (mode == UpdateMode.Full || !state.Files.TryGetValue(f.Path, out r) || r.Sha256 != f.Sha256 ||
                    r.Size != f.Size || r.Written != info.LastWriteTimeUtc.Ticks) plan.Verify.Add(f);
            }
            var known = new HashSet<string>(manifest.Files.Select(x => x.Path), StringComparer.OrdinalIgnoreCase);
            plan.Delete.AddRange(state.Files.Keys.Where(p => !known.Contains(p) && probe.Info(p).Exists));
            return plan;
        }
    }
}
