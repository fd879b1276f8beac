/*
 * Finds the client root by walking up from a directory to the first one containing guard.manifest.
 * It also compares directories after normalising their paths. It builds start info that runs this
 * executable's file name from that root with the same arguments re-quoted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SyvaVelLauncher
{
    internal static class ClientRootLocator
    {
        public static string Resolve(string localRoot)
        {
            for (var directory = new DirectoryInfo(localRoot); directory != null; directory = directory.Parent)
            {
                if (File.Exists(Path.Combine(directory.FullName, "guard.manifest"))) return directory.FullName;
            }
            // Falls back to the starting directory when no ancestor holds a manifest.
            return localRoot;
        }

        public static bool SameDirectory(string first, string second)
        {
            return string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
        }

        public static ProcessStartInfo CreateStartInfo(string clientRoot, string[] args)
        {
            var exe = Path.Combine(clientRoot, Path.GetFileName(typeof(ClientRootLocator).Assembly.Location));
            var startInfo = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote)));
            startInfo.WorkingDirectory = clientRoot;
            startInfo.UseShellExecute = false;
            return startInfo;
        }

        private static string Normalize(string path)
        {
            // GetFullPath resolves relative parts, and trimming separators makes "C:\Game\" equal
            // "C:\Game".
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static string Quote(string value)
        {
            // Empty values are still quoted, giving "" so the argument is not lost. Values with
            // spaces, tabs or quotes are wrapped, with inner quotes escaped as \".
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
