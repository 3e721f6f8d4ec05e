/*
 * Reads resources embedded in the launcher assembly: the public key text, the WebView2 loader DLL
 * and the files of the web UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Talnenor.Launcher.Core;

namespace Talnenor.Launcher
{
    static class Resources
    {
        static readonly Assembly Asm = typeof(Resources).Assembly;

        public static byte[] Read(string name)
        {
            using (var s = Asm.GetManifestResourceStream(name))
            {
                // A missing resource gives null here; ReadText and ExtractTo turn that into a
                // FileNotFoundException.
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static string ReadText(string name)
        {
            var bytes = Read(name) ?? throw new FileNotFoundException("resursas " + name);
            // Drops a leading byte order mark, so the text starts with its first real character.
            return new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        }

        public static void ExtractTo(string name, string dir, Log log)
        {
            var bytes = Read(name) ?? throw new FileNotFoundException("resursas " + name);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            // An identical copy is left untouched, so a DLL still loaded by another process is not
            // rewritten; a failed write is logged, and the existing file stays.
            if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(bytes)) return;
            try { File.WriteAllBytes(path, bytes); }
            catch (IOException ex) { log.Write("nepavyko atnaujinti " + name + ": " + ex.Message); }
        }

        public static void ExtractUi(string dir)
        {
            Directory.CreateDirectory(dir);
            foreach (var n in Asm.GetManifestResourceNames().Where(x => x.StartsWith("ui/", StringComparison.Ordinal)))
            {
                // Strips the "ui/" prefix, so "ui/index.html" becomes index.html in the target
                // folder; every start overwrites the files.
                File.WriteAllBytes(Path.Combine(dir, n.Substring(3)), Read(n));
            }
        }
    }
}
