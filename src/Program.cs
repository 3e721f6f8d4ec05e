/*
 * Starts the launcher from the folder that holds the executable, and keeps its data, log and
 * extracted files in a "launcher" subfolder. It checks that subfolder can be written, hooks
 * logging into both unhandled-exception paths, and allows one instance per root folder. It then
 * prepares the WebView2 loader and UI files and runs MainForm. It returns 0 on a normal exit or
 * when another instance already owns the folder, and 1 on an unwritable folder, a missing WebView2
 * runtime or a startup error.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Talnenor.Launcher.Core;
using Microsoft.Web.WebView2.Core;

namespace Talnenor.Launcher
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // CatchException sends UI-thread exceptions to the ThreadException handler below
            // instead of the default dialog; it has to be set before any form is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Raises the per-host connection cap above the .NET Framework client default so that
            // parallel downloads to one server are not serialized.
            ServicePointManager.DefaultConnectionLimit = 64;

            var exe = Application.ExecutablePath;
            var dir = Path.GetDirectoryName(exe);
            var data = Path.Combine(dir, "launcher");

            // This check runs before the Log is created because launcher.log lives in this same
            // folder.
            if (!CanWrite(data))
            {
                MessageBox.Show(NativeText.ReadOnlyFolder, NativeText.Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            var log = new Log(Path.Combine(data, "launcher.log"));
            Application.ThreadException += (s, e) => log.Write("UI klaida: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => log.Write("kritinė klaida: " + e.ExceptionObject);

            // Own mutex per root folder
            var first = !Array.Exists(args, a => a == "--updated");
            // Hashing the lowercased folder path makes copies in different folders independent,
            // while two starts from the same folder (in any letter case) exclude each other;
            // Local\ limits the name to the current session.
            using (var mutex = new Mutex(false, @"Local\TalnenorLauncher-" + Hash(dir.ToLowerInvariant())))
            {
                // A normal start gives up at once and exits with 0; a relaunch waits up to 15 s
                // for the exiting old process to release the mutex.
                if (!Acquire(mutex, first ? 0 : 15000)) return 0;
                try
                {
                    if (!first) SelfUpdate.CleanupOld(exe, 20, 250);
                    if (!PrepareWebView(data, log)) return 1;
                    Resources.ExtractUi(Path.Combine(data, "ui"));
                    Application.Run(new MainForm(dir, data, exe, log));
                    return 0;
                }
                catch (Exception ex)
                {
                    log.Write("kritinė klaida: " + ex);
                    MessageBox.Show(ex.Message, NativeText.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// The loader folder must be set before any CoreWebView2Environment is created. Asking for
        /// the installed browser version is the probe: it throws when no runtime is present, and
        /// Main then exits with 1.
        /// </summary>
        static bool PrepareWebView(string data, Log log)
        {
            var bin = Path.Combine(data, "bin");
            Resources.ExtractTo("WebView2Loader.dll", bin, log);
            CoreWebView2Environment.SetLoaderDllFolderPath(bin);
            try
            {
                log.Write("WebView2 " + CoreWebView2Environment.GetAvailableBrowserVersionString());
                return true;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                log.Write("WebView2 Runtime nerastas");
                if (MessageBox.Show(NativeText.NoWebView2, NativeText.Title,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "https://developer.microsoft.com/microsoft-edge/webview2/")
                    { UseShellExecute = true });
                }
                return false;
            }
        }

        /// <summary>
        /// Creates the folder, then writes and deletes a probe file; any exception, including
        /// access denied, counts as not writable.
        /// </summary>
        static bool CanWrite(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                var f = Path.Combine(dir, ".write-test");
                File.WriteAllText(f, "x");
                File.Delete(f);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// An AbandonedMutexException still hands ownership to this thread, so a crashed previous
        /// owner does not block startup.
        /// </summary>
        static bool Acquire(Mutex m, int ms)
        {
            try { return m.WaitOne(ms); }
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>
        /// Returns the first 16 characters of Hasher.Hex applied to the SHA-256 digest of the UTF-8
        /// text, which keeps the mutex name short and free of path characters.
        /// </summary>
        static string Hash(string s)
        {
            using (var sha = SHA256.Create())
                return Hasher.Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))).Substring(0, 16);
        }
    }
}
