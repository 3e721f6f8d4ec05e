/*
 * Starts the game client of a language, root/system-<language>/l2.exe, and tells whether a game
 * from the game folder is running, so that no update touches its files.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Talnenor.Launcher.Core
{
    public static class GameRunner
    {
        static Process _game;
        static string _gameRoot;

        public static void Start(string root, string language)
        {
            var dir = Path.Combine(root, "system-" + language);
            var exe = Path.Combine(dir, "l2.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("nerastas " + exe, exe);
            _game = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false });
            _gameRoot = root;
        }

        /// <summary>
        /// Also true while another process runs a main module under root; the launcher itself and
        /// processes that can't be read are skipped.
        /// </summary>
        public static bool IsRunning(string root)
        {
            if (_game != null && _gameRoot == root && !_game.HasExited) return true;
            var under = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id != self && p.MainModule.FileName.StartsWith(under, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Exception) { }
            }
            return false;
        }
    }
}
