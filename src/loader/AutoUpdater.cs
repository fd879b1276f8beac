/*
 * Checks a remote update source against the local manifest and stages changed files for a separate
 * installer process. The URL comes from guard.settings. The downloaded manifest is compared byte
 * for byte with the local copy, then checked through GuardRunner.VerifyManifest. Each listed file
 * whose SHA-256 differs is downloaded into guard-update and re-hashed. A copy of the running
 * executable is then started from staging with --apply-update, this process id and the root, so
 * UpdateInstaller can wait for this process to exit before overwriting files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace BradaLor
{
    internal static class AutoUpdater
    {
        /// <summary>
        /// Returns true only once the installer has been started. False means there is nothing to
        /// do, no URL is set, or a stop was requested.
        /// </summary>
        public static bool CheckAndSchedule(string root, Action<string> status, Func<bool> stopped, bool silent)
        {
            var settings = Path.Combine(root, "guard.settings");
            var url = File.Exists(settings) ? GuardSettings.Load(settings).UpdateUrl : null;
            if (url == null) return false;
            // Relative manifest paths are appended straight to the URL, so it must end in a slash
            // to act as a folder.
            if (!url.EndsWith("/", StringComparison.Ordinal)) url += "/";
            var staging = Path.Combine(root, "guard-update");
            using (var web = new WebClient())
            {
                var manifest = web.DownloadData(url + "guard.manifest");
                var localManifest = Path.Combine(root, "guard.manifest");
                if (File.Exists(localManifest) && File.ReadAllBytes(localManifest).SequenceEqual(manifest)) return false;
                // The installer copies everything under guard-update, so files left from an
                // earlier run must be cleared first.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                File.WriteAllBytes(Path.Combine(staging, "guard.manifest"), manifest);
                web.DownloadFile(url + "guard.manifest.sig", Path.Combine(staging, "guard.manifest.sig"));
                foreach (var entry in new GuardRunner(status, _ => { }).VerifyManifest(staging, true))
                {
                    if (stopped()) return false;
                    var local = Path.Combine(root, entry.RelativePath);
                    // Files whose hash already matches are never staged, so the installer leaves
                    // them untouched.
                    if (File.Exists(local) && CryptoTools.Sha256File(local).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase)) continue;
                    status("Downloading update " + entry.RelativePath + "...");
                    var staged = Path.Combine(staging, entry.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(staged));
                    web.DownloadFile(url + entry.RelativePath.Replace('\\', '/'), staged);
                    if (!CryptoTools.Sha256File(staged).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new GuardViolation("Update file is invalid: " + entry.RelativePath);
                }
            }
            if (stopped()) return false;
            var exe = typeof(AutoUpdater).Assembly.Location;
            var installer = Path.Combine(staging, Path.GetFileName(exe));
            // A new executable listed in the manifest is already staged and is used instead.
            // Otherwise the current one is copied so the installer has something to run.
            if (!File.Exists(installer)) File.Copy(exe, installer);
            var arguments = "--apply-update " + Process.GetCurrentProcess().Id + " \"" + root.TrimEnd('\\', '/') + "\"" + (silent ? " --silent" : "");
            Process.Start(new ProcessStartInfo(installer, arguments) { UseShellExecute = false });
            GuardLog.Write("Client update staged; installer started.");
            return true;
        }
    }
}
