/*
 * Appends time-stamped lines to the launcher log. A failed write is dropped, because a log must
 * never stop the launcher.
 */
using System;
using System.IO;

namespace Talnenor.Launcher.Core
{
    public sealed class Log
    {
        readonly string _path;

        public Log(string path) { _path = path; }

        public void Write(string line)
        {
            lock (this)
            {
                try { File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine); }
                catch (Exception) { }
            }
        }
    }
}
