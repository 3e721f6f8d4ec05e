/*
 * Replaces the launcher with a newer build from the descriptor: downloads and checks it beside the
 * exe, swaps the two by renames (Windows lets a running exe be renamed), and removes the old exe
 * after the relaunch.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talnenor.Launcher.Core
{
    public static class SelfUpdate
    {
        /// <summary>
        /// A null or unparsable version counts as 0.0.0.
        /// </summary>
        public static bool IsNewer(string a, string b)
        {
            return Parse(a) > Parse(b);
        }

        static Version Parse(string v)
        {
            Version r;
            return Version.TryParse(v, out r) ? r : new Version(0, 0, 0);
        }

        public static async Task<string> DownloadAsync(IHttpSource http, string baseUrl, LauncherFile file, string exe,
            CancellationToken ct)
        {
            var path = exe + ".new";
            using (var src = await http.OpenReadAsync(new Uri(new Uri(baseUrl), file.Url), ct))
            using (var dst = File.Create(path))
                await src.CopyToAsync(dst, 81920, ct);
            if (new FileInfo(path).Length != file.Size || !string.Equals(Hasher.FileSha256(path), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("naujas launcher neatitinka launcher.json dydžio arba sha256");
            }
            return path;
        }

        /// <summary>
        /// If the new file cannot take the exe's place, the old exe goes back.
        /// </summary>
        public static void Swap(string exe, string file)
        {
            var old = exe + ".old";
            File.Delete(old);
            File.Move(exe, old);
            try { File.Move(file, exe); }
            catch (Exception) { File.Move(old, exe); throw; }
        }

        public static void CleanupOld(string exe, int tries, int delayMs)
        {
            for (var i = 0; i < tries; i++)
            {
                try { File.Delete(exe + ".old"); return; }
                catch (Exception) { Thread.Sleep(delayMs); }
            }
        }
    }
}
