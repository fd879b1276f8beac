/*
 * Scans running processes and the game's loaded modules for blocked software, debuggers and
 * modules loaded from temporary folders. Every finding goes through Detect, which either passes
 * the status to the report callback and continues, or throws GuardViolation (first killing the
 * process on a name match), as settings.ShouldBlock decides. GetModuleDigest also returns a
 * SHA-256 hex digest of the sorted module names and paths. ReportStatus turns a matched token and
 * signal kind into a BLOCKED_<FAMILY>_<SIGNAL> code of the shape IsDetectionStatus accepts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BradaLor
{
    internal sealed class ProcessScanner
    {
        private readonly GuardSettings _settings;
        private readonly string _root;
        private readonly Action<string> _report;

        public ProcessScanner(GuardSettings settings, string root, Action<string> report = null)
        {
            _settings = settings;
            _root = root;
            _report = report;
        }

        public void CheckEnvironment(Process game)
        {
            // Checks both the managed and the native debugger flag of the guard's own process.
            if (Debugger.IsAttached || NativeMethods.IsDebuggerPresent())
                Detect("A debugger is attached to SYVAVEL Guard.", "BLOCKED_DEBUGGER_GUARD");

            var blocked = new HashSet<string>(_settings.BlockedProcesses, StringComparer.OrdinalIgnoreCase);
            var remote = new HashSet<string>(_settings.RemoteControlProcesses, StringComparer.OrdinalIgnoreCase);
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // A fresh copy per process keeps remote rules added for one process from
                    // carrying over to the next.
                    var blockedRules = new HashSet<string>(blocked, StringComparer.OrdinalIgnoreCase);
                    // Remote-control names count only for processes outside session 0.
                    if (_settings.BlockRemoteControl && process.SessionId != 0)
                    {
                        foreach (var rule in remote) blockedRules.Add(rule);
                    }
                    var name = process.ProcessName.ToLowerInvariant();
                    if (blockedRules.Contains(name))
                        Detect("Blocked software is running: " + process.ProcessName, ReportStatus(name, "PROCESS"), process);

                    var title = (process.MainWindowTitle ?? "").ToLowerInvariant();
                    foreach (var rule in blockedRules)
                    {
                        // Rules shorter than four characters and the two silent names are matched
                        // by process name only, never inside titles; e.g. a rule "l2" is skipped
                        // here.
                        if (rule.Equals("silent", StringComparison.OrdinalIgnoreCase)
                            || rule.Equals("silentl2", StringComparison.OrdinalIgnoreCase)
                            || rule.Length < 4)
                            continue;
                        if (title.Contains(rule))
                            Detect("Blocked software window detected: " + process.ProcessName, ReportStatus(rule, "WINDOW"));
                    }

                    try
                    {
                        // MainModule can throw for processes the guard cannot open; the inner
                        // catch skips those but lets GuardViolation through.
                        var version = process.MainModule.FileVersionInfo;
                        var metadata = string.Join(" ", new[]
                        {
                            version.ProductName ?? "",
                            version.FileDescription ?? "",
                            version.OriginalFilename ?? ""
                        }).ToLowerInvariant();
                        foreach (var rule in blockedRules)
                        {
                            if (rule.Length >= 4 && metadata.Contains(rule))
                                Detect("Blocked software signature detected: " + process.ProcessName, ReportStatus(rule, "METADATA"));
                        }
                    }
                    catch (GuardViolation) { throw; }
                    catch { }
                }
                catch (GuardViolation) { throw; }
                catch { }
                finally { process.Dispose(); }
            }

            if (game != null && !game.HasExited)
            {
                bool present;
                // Asks the OS whether a debugger is attached to the game process through its
                // handle.
                if (NativeMethods.CheckRemoteDebuggerPresent(game.Handle, out present) && present)
                    Detect("A debugger is attached to Lineage II.", "BLOCKED_DEBUGGER_GAME");
            }
        }

        private void Detect(string message, string status, Process process = null)
        {
            // When not blocking, the status is reported and the scan goes on to further findings.
            if (!_settings.ShouldBlock(status))
            {
                if (_report != null) _report(status);
                return;
            }
            if (process != null) TryTerminateBlockedProcess(process);
            throw new GuardViolation(message, status);
        }

        private static void TryTerminateBlockedProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    // Waits up to 1.5 seconds; kill failures are ignored so the violation is still
                    // thrown.
                    process.WaitForExit(1500);
                }
            }
            catch { }
        }

        internal static bool IsRemoteStatus(string status)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(status ?? "", @"^BLOCKED_(ANYDESK|TEAMVIEWER|RUSTDESK|PARSEC|SUPREMO|AMMYY|ULTRAVNC|TIGHTVNC)_(PROCESS|WINDOW|METADATA|MODULE)\z");
        }

        internal static bool IsDetectionStatus(string status)
        {
            // The 64-character cap is checked before the regex runs.
            return status != null && status.Length <= 64
                && System.Text.RegularExpressions.Regex.IsMatch(status,
                    @"^BLOCKED_((ADRENALINE|L2TOWER|L2WALKER|L2NET|L2CONTROL|L2PHX|SILENT|INTERLUDEBOT|CHEATENGINE|AUTOHOTKEY|AUTOIT|ANYDESK|TEAMVIEWER|RUSTDESK|PARSEC|SUPREMO|AMMYY|ULTRAVNC|TIGHTVNC|SOFTWARE|CUSTOM_[A-Z0-9_]{1,24})_(PROCESS|WINDOW|METADATA|MODULE)|DEBUGGER_(GUARD|GAME)|TEMP_MODULE)\z");
        }

        public string GetModuleDigest(Process game)
        {
            var items = new List<string>();
            try
            {
                foreach (ProcessModule module in game.Modules)
                {
                    var name = (module.ModuleName ?? "").ToLowerInvariant();
                    var path = (module.FileName ?? "").ToLowerInvariant();
                    foreach (var token in _settings.BlockedModuleTokens)
                    {
                        // Tokens are matched as substrings of the module name only, not the path.
                        if (name.Contains(token))
                            Detect("Blocked module is loaded: " + module.ModuleName, ReportStatus(token, "MODULE"));
                    }
                    if (_settings.BlockTempModules && IsTemporaryPath(path))
                        Detect("Untrusted temporary module is loaded: " + module.ModuleName, "BLOCKED_TEMP_MODULE");
                    items.Add(name + "|" + path);
                }
            }
            catch (GuardViolation) { throw; }
            catch (Exception ex)
            {
                GuardLog.Write("Module enumeration unavailable: " + ex.Message);
                items.Add("module-enumeration-unavailable");
            }
            // Ordinal sorting makes the digest independent of module load order.
            items.Sort(StringComparer.Ordinal);
            return CryptoTools.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", items)));
        }

        internal static string ReportStatus(string token, string signal)
        {
            // An unknown signal yields plain "BLOCKED".
            if (!System.Text.RegularExpressions.Regex.IsMatch(signal ?? "", @"^(PROCESS|WINDOW|METADATA|MODULE)$")) return "BLOCKED";
            var value = (token ?? "").Trim().ToLowerInvariant();
            string family = null;
            foreach (var candidate in new[] { "adrenaline", "l2tower", "l2walker", "l2net", "l2control", "l2phx", "interludebot", "cheatengine", "autohotkey", "anydesk", "teamviewer" })
            {
                // Prefix match with first hit winning, e.g. "teamviewer_service" gives TEAMVIEWER;
                // the later list needs an exact name.
                if (value.StartsWith(candidate, StringComparison.Ordinal)) { family = candidate.ToUpperInvariant(); break; }
            }
            if (value == "silent" || value == "silentl2") family = "SILENT";
            if (value == "autoit3" || value == "autoit3_x64") family = "AUTOIT";
            foreach (var candidate in new[] { "rustdesk", "parsec", "supremo", "ammyy", "ultravnc", "tightvnc" })
            {
                if (value == candidate) family = candidate.ToUpperInvariant();
            }
            if (family == null)
            {
                // E.g. "my-tool.exe" becomes MY_TOOL_EXE and gives
                // BLOCKED_CUSTOM_MY_TOOL_EXE_PROCESS; a token with spaces or over 24 characters
                // gives SOFTWARE.
                var normalized = value.ToUpperInvariant().Replace('.', '_').Replace('-', '_');
                family = System.Text.RegularExpressions.Regex.IsMatch(normalized, @"^[A-Z0-9_]{1,24}$") ? "CUSTOM_" + normalized : "SOFTWARE";
            }
            return "BLOCKED_" + family + "_" + signal;
        }

        private bool IsTemporaryPath(string path)
        {
            var temp = Path.GetTempPath().ToLowerInvariant();
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).ToLowerInvariant();
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToLowerInvariant();
            // Modules under the guard root never count as temporary, even if the root lies inside
            // AppData; all comparisons are lowercase prefix tests.
            if (path.StartsWith(_root.ToLowerInvariant())) return false;
            return path.StartsWith(temp) || path.StartsWith(appData) || path.StartsWith(localAppData);
        }
    }
}
