/*
 * Appends UTC-timestamped lines to a daily UTF-8 file under root/guard-logs, serializing writes
 * with a lock and doing nothing until Initialize has set the path.
 */
using System;
using System.IO;
using System.Text;

namespace BradaLor
{
    internal static class GuardLog
    {
        private static readonly object Sync = new object();
        private static string _path;

        public static void Initialize(string root)
        {
            var directory = Path.Combine(root, "guard-logs");
            Directory.CreateDirectory(directory);
            // The date is fixed here, so a run that spans midnight keeps writing to the file of
            // its start day.
            _path = Path.Combine(directory, "guard-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
        }

        public static void Write(string value)
        {
            if (_path == null) return;
            lock (Sync)
            {
                File.AppendAllText(_path,
                    DateTime.UtcNow.ToString("O") + " " + value + Environment.NewLine,
                    new UTF8Encoding(false));
            }
        }
    }
}
