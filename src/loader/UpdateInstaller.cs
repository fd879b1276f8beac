/*
 * Applies an update staged by AutoUpdater. It reads the process id and client root that follow
 * --apply-update and waits for that process to exit. It then copies every file under guard-update
 * over the root, keeping relative paths, and restarts the client with --autoplay. Any exception is
 * logged and turned into exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BradaLor
{
    internal static class UpdateInstaller
    {
        public static int Run(string[] args)
        {
            try
            {
                var index = Array.FindIndex(args, value => value.Equals("--apply-update", StringComparison.OrdinalIgnoreCase));
                // Expects the process id right after the flag and the root after that.
                var root = Path.GetFullPath(args[index + 2]);
                GuardLog.Initialize(root);
                try
                {
                    using (var launcher = Process.GetProcessById(int.Parse(args[index + 1]))) launcher.WaitForExit();
                }
                catch (ArgumentException) { }
                var staging = Path.Combine(root, "guard-update");
                foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                {
                    // GetFiles returns full paths under staging, so dropping its length plus the
                    // separator leaves the relative path, e.g. "data\x.bin".
                    var relative = file.Substring(staging.Length + 1);
                    var target = Path.Combine(root, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                    GuardLog.Write("Update installed: " + relative + ".");
                }
                var silent = args.Any(value => value.Equals("--silent", StringComparison.OrdinalIgnoreCase));
                var exe = Path.Combine(root, Path.GetFileName(typeof(UpdateInstaller).Assembly.Location));
                // The --silent flag given to this installer is carried through to the restarted
                // client.
                Process.Start(new ProcessStartInfo(exe, silent ? "--autoplay --silent" : "--autoplay") { WorkingDirectory = root, UseShellExecute = false });
                return 0;
            }
            catch (Exception ex)
            {
                GuardLog.Write("Update installation failed: " + ex.Message);
                return 1;
            }
        }
    }
}
