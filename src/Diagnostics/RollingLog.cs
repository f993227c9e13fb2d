using System;
using System.Globalization;
using System.IO;

namespace RiftbreakerTwitchChaos.Tray.Diagnostics
{
    /// <summary>
    /// Appends one timestamped line per call, from any thread. Once the file passes 1 MiB it
    /// becomes the one backup (tray.log -> tray.log.1), replacing the older backup.
    /// </summary>
    internal sealed class RollingLog
    {
        private const long MaximumBytes = 1024 * 1024;
        private readonly object _sync = new object();
        private readonly string _path;

        public RollingLog(string path) { _path = path; }

        public void Info(string message) { Write("INFO", message); }
        public void Warn(string message) { Write("WARN", message); }
        public void Error(string message) { Write("ERROR", message); }

        private void Write(string level, string message)
        {
            string line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " [" + level + "] " + message + Environment.NewLine;
            lock (_sync)
            {
                // A log that cannot be written never stops its caller.
                try
                {
                    FileInfo file = new FileInfo(_path);
                    if (file.Exists && file.Length > MaximumBytes)
                    {
                        File.Delete(_path + ".1");
                        File.Move(_path, _path + ".1");
                    }
                    File.AppendAllText(_path, line);
                }
                catch (IOException) { }
            }
        }
    }
}
