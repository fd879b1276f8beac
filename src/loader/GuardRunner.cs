/*
 * Runs a guarded launch of the game client. It checks a signed manifest of client files, repairs
 * or rejects files that differ, forces automation entries in the client's options file off, locks
 * chosen files and authenticates with an attestation server. Preflight and Run share that
 * verification path in the same order: Preflight stops before launching and returns an exit code,
 * while Run starts the game and keeps checking it in MonitorGame until it ends. Observations
 * raised by the process scanner are queued by QueueObservation and sent in small batches by
 * FlushObservations after each server ping. Fatal checks throw GuardViolation, and both entry
 * points dispose the attestation client and release file locks in their finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BradaLor
{
    /// <summary>
    /// One instance drives one guarded session. Stop may be called from another thread, so _stop is
    /// volatile and the loops that poll it see the change.
    /// </summary>
    internal sealed class GuardRunner
    {
        /// <summary>
        /// Receives progress text for display at each stage of Run and VerifyFiles.
        /// </summary>
        private readonly Action<string> _status;
        /// <summary>
        /// Called once when Run ends, with null on success or a clean stop, otherwise with the
        /// error text.
        /// </summary>
        private readonly Action<string> _finished;
        /// <summary>
        /// Only passed on to the updater check.
        /// </summary>
        private readonly bool _silent;
        private volatile bool _stop;
        private Process _game;
        private AttestationClient _attestation;
        private GuardSettings _settings;
        private string _root;
        /// <summary>
        /// Hex SHA-256 of the raw manifest bytes, set by VerifyManifest and handed to
        /// AttestationClient, so the manifest must be verified before the client is built.
        /// </summary>
        private string _manifestHash;
        private string _installId;
        private string _hardwareHash;
        /// <summary>
        /// Read streams opened with FileShare.Read, so other processes can read these files but not
        /// write or delete them while the session lasts.
        /// </summary>
        private readonly List<FileStream> _locks = new List<FileStream>();
        /// <summary>
        /// FIFO of observation codes not yet delivered, capped at 256 by QueueObservation.
        /// </summary>
        private readonly Queue<string> _pendingReports = new Queue<string>();
        /// <summary>
        /// Mirrors the queue's contents so the same code is never queued twice.
        /// </summary>
        private readonly HashSet<string> _pendingReportCodes = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Time each code was last delivered, used to drop repeats within one minute.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastReports = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        public GuardRunner(Action<string> status, Action<string> finished, bool silent = false)
        {
            _status = status;
            _finished = finished;
            _silent = silent;
        }

        /// <summary>
        /// Runs every check Run does, including a server ping and an environment scan, but neither
        /// runs the updater nor starts the game. It returns 0 on success and 10 on any exception,
        /// and it never calls _finished.
        /// </summary>
        public int Preflight()
        {
            try
            {
                // _root must be set first because SafePath and every manifest path resolve against
                // it.
                _root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                GuardLog.Initialize(_root);
                var manifest = VerifyManifest();
                VerifyFiles(manifest);
                PrepareClientAutomationConfig();
                _settings = GuardSettings.Load(Path.Combine(_root, "guard.settings"));
                if (!_settings.BuildId.Equals("SYVAVEL-PROD-20260907-10", StringComparison.Ordinal))
                    throw new GuardViolation("Guard build configuration does not match.");
                // The scanner is built before the server connection exists, but it only reports
                // through QueueObservation, which holds codes until FlushObservations can send
                // them.
                var scanner = new ProcessScanner(_settings, _root, QueueObservation);
                LockFiles(manifest);
                _installId = DeviceIdentity.GetInstallId();
                _hardwareHash = DeviceIdentity.GetHardwareHash("SYVAVEL-PROD-20260907-10");
                _attestation = new AttestationClient(_settings, _manifestHash, _installId, _hardwareHash);
                _attestation.Connect();
                _attestation.PingWithReconnect(new string('0', 64), _settings.ServerFailureGraceSeconds);
                // Null because no game process exists yet, so only the surrounding environment is
                // scanned.
                scanner.CheckEnvironment(null);
                FlushObservations();
                GuardLog.Write("Preflight completed successfully.");
                return 0;
            }
            catch (Exception ex)
            {
                GuardLog.Write("Preflight failed: " + ex.Message);
                return 10;
            }
            finally
            {
                if (_attestation != null) _attestation.Dispose();
                foreach (var lockedFile in _locks) lockedFile.Dispose();
                _locks.Clear();
            }
        }

        /// <summary>
        /// Performs the full session: update check, manifest and file verification, options
        /// cleanup, locks, server authentication, then launches the game and blocks in MonitorGame
        /// until the game exits or Stop is called.
        /// </summary>
        public void Run()
        {
            string error = null;
            try
            {
                _root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
                GuardLog.Initialize(_root);
                GuardLog.Write("Guard start, build=SYVAVEL-PROD-20260907-10.");
                _status("Checking for client updates...");
                // When the updater schedules an update, the process exits with code 0 so the
                // update can replace the client files.
                if (AutoUpdater.CheckAndSchedule(_root, _status, () => _stop, _silent))
                {
                    GuardLog.Write("Closing launcher so the verified update can be installed.");
                    Environment.Exit(0);
                    return;
                }
                _status("Verifying signed manifest...");
                var manifest = VerifyManifest();
                VerifyFiles(manifest);
                // The options file is normalised before settings load and before locking, so the
                // launch starts from a clean configuration.
                PrepareClientAutomationConfig();
                _settings = GuardSettings.Load(Path.Combine(_root, "guard.settings"));
                if (!_settings.BuildId.Equals("SYVAVEL-PROD-20260907-10", StringComparison.Ordinal))
                    throw new GuardViolation("Guard build configuration does not match.");
                var scanner = new ProcessScanner(_settings, _root, QueueObservation);
                LockFiles(manifest);
                _installId = DeviceIdentity.GetInstallId();
                _hardwareHash = DeviceIdentity.GetHardwareHash("SYVAVEL-PROD-20260907-10");
                _attestation = new AttestationClient(_settings, _manifestHash, _installId, _hardwareHash);
                _status("Authenticating with SYVAVEL server...");
                _attestation.Connect();
                _attestation.PingWithReconnect(new string('0', 64), _settings.ServerFailureGraceSeconds);
                scanner.CheckEnvironment(null);
                FlushObservations();
                // A Stop during verification ends the run here; the finally block still calls
                // _finished with a null error.
                if (_stop) return;
                _status("Protection active. Starting Lineage II...");
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = SafePath(_settings.GamePath);
                startInfo.WorkingDirectory = SafePath(_settings.GameWorkingDirectory);
                // Launches the executable directly, not through the shell, so Process.Start
                // returns the started process to monitor.
                startInfo.UseShellExecute = false;
                _game = Process.Start(startInfo);
                if (_game == null) throw new GuardViolation("Lineage II could not be started.");
                GuardLog.Write("Game started, pid=" + _game.Id + ".");
                _status("Protected session active.");
                // Blocks until the game exits or a check throws.
                MonitorGame(scanner);
            }
            catch (GuardViolation ex)
            {
                // GuardViolation text is passed to _finished unchanged, its ReportStatus is sent
                // to the server without waiting on the outcome, and any running game is killed.
                error = ex.Message;
                GuardLog.Write("BLOCKED: " + ex.Message);
                TryReportBlocked(ex.ReportStatus);
                KillGame();
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its stack trace and kills the game, but nothing
                // is reported to the server.
                error = "Guard error: " + ex.Message;
                GuardLog.Write(error + Environment.NewLine + ex);
                KillGame();
            }
            finally
            {
                if (_attestation != null) _attestation.Dispose();
                foreach (var lockedFile in _locks) lockedFile.Dispose();
                _locks.Clear();
                _finished(error);
            }
        }

        public void Stop()
        {
            _stop = true;
            KillGame();
        }

        /// <summary>
        /// Reads guard.manifest from the given folder or _root, checks its RSA signature, and
        /// parses its entries. allowNewerBuild accepts a build line at or after the expected one,
        /// and _manifestHash is overwritten even when another folder is checked.
        /// </summary>
        internal List<ManifestEntry> VerifyManifest(string root = null, bool allowNewerBuild = false)
        {
            string manifestPath = Path.Combine(root ?? _root, "guard.manifest");
            string signaturePath = Path.Combine(root ?? _root, "guard.manifest.sig");
            if (!File.Exists(manifestPath) || !File.Exists(signaturePath))
                throw new GuardViolation("Guard manifest is missing.");
            byte[] bytes = File.ReadAllBytes(manifestPath);
            byte[] signature;
            // The signature file holds Base64 text; whitespace is trimmed and any decoding error
            // becomes a GuardViolation.
            try { signature = Convert.FromBase64String(File.ReadAllText(signaturePath).Trim()); }
            catch { throw new GuardViolation("Guard manifest signature is invalid."); }
            var rsa = new RSACryptoServiceProvider();
            // PersistKeyInCsp false keeps the imported public key out of the machine key store.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(GuardKeyData.Value)));
            // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over a SHA-256
            // hash of the exact file bytes, so any byte change, including line endings, fails.
            if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new GuardViolation("Guard manifest signature verification failed.");
            _manifestHash = CryptoTools.Sha256Hex(bytes);
            // Removing CR lets CRLF and LF manifests split the same way.
            string[] lines = Encoding.UTF8.GetString(bytes).Replace("\r", "").Split('\n');
            // The comparison is ordinal, so with allowNewerBuild a build line that sorts after the
            // expected one passes and one that sorts before it fails; without it the line must
            // match exactly.
            if (lines.Length < 3 || lines[0] != "SYVAVEL-GUARD-MANIFEST-V1"
                || (allowNewerBuild ? string.CompareOrdinal(lines[1], "build=SYVAVEL-PROD-20260907-10") < 0 : lines[1] != "build=SYVAVEL-PROD-20260907-10"))
                throw new GuardViolation("Guard manifest format is invalid.");
            var entries = new List<ManifestEntry>();
            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;
                // Each entry is "file|relative path|hash|flag". Only a flag of exactly "lock" sets
                // Lock. The hash is length-checked at 64 characters and uppercased, but its
                // characters are not checked.
                string[] parts = line.Split('|');
                if (parts.Length != 4 || parts[0] != "file" || parts[2].Length != 64)
                    throw new GuardViolation("Guard manifest contains an invalid entry.");
                entries.Add(new ManifestEntry(parts[1], parts[2].ToUpperInvariant(), parts[3] == "lock"));
            }
            // Blank lines are skipped, but a manifest made only of blank lines still fails here.
            if (entries.Count == 0) throw new GuardViolation("Guard manifest does not protect any files.");
            return entries;
        }

        /// <summary>
        /// For each entry, in manifest order, it rejects links and hash mismatches, first trying a
        /// repair for the few files TryRepairClientFile accepts. It then scans the top level of the
        /// system folder for blocked file names.
        /// </summary>
        private void VerifyFiles(IEnumerable<ManifestEntry> entries)
        {
            foreach (var entry in entries)
            {
                if (_stop) throw new GuardViolation("Guard stopped.");
                _status("Checking " + entry.RelativePath + "...");
                string fullPath = SafePath(entry.RelativePath);
                // A missing file is given one repair attempt; for paths outside the repair list
                // this returns false and the next line throws.
                if (!File.Exists(fullPath) && TryRepairClientFile(entry)) fullPath = SafePath(entry.RelativePath);
                if (!File.Exists(fullPath)) throw new GuardViolation("Protected file is missing: " + entry.RelativePath);
                // A reparse point counts as a mismatch without being hashed, so a link is also
                // offered for repair, which deletes the link and writes a real file.
                bool isLink = (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0;
                bool matches = !isLink && CryptoTools.Sha256File(fullPath).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase);
                // After a successful repair both the link and hash checks are recomputed against
                // the restored file.
                if (!matches && TryRepairClientFile(entry))
                {
                    isLink = (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0;
                    matches = !isLink && CryptoTools.Sha256File(fullPath).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase);
                }
                // Checked before the hash result so a link gets its own message even when repair
                // was not possible.
                if (isLink) throw new GuardViolation("Protected file cannot be a link: " + entry.RelativePath);
                if (!matches) throw new GuardViolation("Client file was modified: " + entry.RelativePath);
            }
            string systemPath = Path.Combine(_root, "system");
            if (Directory.Exists(systemPath))
            {
                foreach (string file in Directory.GetFiles(systemPath, "*", SearchOption.TopDirectoryOnly))
                {
                    // Names are lowercased, so the two blocked substrings match in any case.
                    string name = Path.GetFileName(file).ToLowerInvariant();
                    if (name.Contains("adrenaline") || name.Contains("l2walker"))
                        throw new GuardViolation("Blocked client extension detected: " + Path.GetFileName(file));
                }
            }
        }

        /// <summary>
        /// Restores one of six fixed system files from guard-assets. It returns false for any other
        /// path and throws if the stored copy is missing or its hash differs from the manifest.
        /// Slashes are turned into backslashes and the names are compared ignoring case, so
        /// "system/l2ui.u" also qualifies.
        /// </summary>
        private bool TryRepairClientFile(ManifestEntry entry)
        {
            string relative = entry.RelativePath.Replace('/', '\\');
            if (!relative.Equals("system\\Interface.u", StringComparison.OrdinalIgnoreCase) &&
                !relative.Equals("system\\interface.xdat", StringComparison.OrdinalIgnoreCase) &&
                !relative.Equals("system\\l2ui.u", StringComparison.OrdinalIgnoreCase) &&
                !relative.Equals("system\\L2UI_CH3.u", StringComparison.OrdinalIgnoreCase) &&
                !relative.Equals("system\\NWindow.u", StringComparison.OrdinalIgnoreCase) &&
                !relative.Equals("system\\sysstring-e.dat", StringComparison.OrdinalIgnoreCase))
                return false;

            string asset = SafePath("guard-assets\\" + relative);
            if (!File.Exists(asset) || !CryptoTools.Sha256File(asset).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase))
                throw new GuardViolation("Signed repair asset is invalid: " + entry.RelativePath);
            string target = SafePath(entry.RelativePath);
            // A unique temporary name in the same folder lets the copy finish before the target is
            // touched.
            string temp = target + ".syvavel-repair-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(asset, temp, true);
                if (File.Exists(target))
                {
                    // Clears read-only and other attributes so File.Delete does not fail on them.
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }
                File.Move(temp, target);
                GuardLog.Write("Restored clean client file: " + entry.RelativePath + ".");
                return true;
            }
            finally
            {
                // Runs only if the move did not happen; after success the temporary file no longer
                // exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Opens a read stream for each entry flagged for locking. If one open fails, the streams
        /// already opened stay in _locks until the caller's finally disposes them.
        /// </summary>
        private void LockFiles(IEnumerable<ManifestEntry> entries)
        {
            foreach (var entry in entries.Where(value => value.Lock))
            {
                string fullPath = SafePath(entry.RelativePath);
                _locks.Add(new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
        }

        /// <summary>
        /// Polls three schedules every 250 ms. All start at DateTime.MinValue, so the first pass
        /// runs every check at once. The options file is checked roughly every pass, the process
        /// scan about every second, and the heartbeat every HeartbeatSeconds; with HeartbeatSeconds
        /// of 30, pings come about every 30 s plus up to one sleep.
        /// </summary>
        private void MonitorGame(ProcessScanner scanner)
        {
            DateTime nextHeartbeat = DateTime.MinValue;
            DateTime nextConfigCheck = DateTime.MinValue;
            DateTime nextProcessScan = DateTime.MinValue;
            while (!_stop && !_game.HasExited)
            {
                if (DateTime.UtcNow >= nextConfigCheck)
                {
                    // Reapplies the forced values before validating, so a change made between
                    // passes is reset. Validation throws only if a disallowed value or missing key
                    // remains after that rewrite.
                    PrepareClientAutomationConfig();
                    ValidateClientAutomationConfig();
                    nextConfigCheck = DateTime.UtcNow.AddMilliseconds(250);
                }
                if (DateTime.UtcNow >= nextProcessScan)
                {
                    scanner.CheckEnvironment(_game);
                    nextProcessScan = DateTime.UtcNow.AddSeconds(1);
                }
                if (DateTime.UtcNow >= nextHeartbeat)
                {
                    string moduleDigest = scanner.GetModuleDigest(_game);
                    _attestation.PingWithReconnect(moduleDigest, _settings.ServerFailureGraceSeconds);
                    // Queued observations go out right after a ping.
                    FlushObservations();
                    nextHeartbeat = DateTime.UtcNow.AddSeconds(_settings.HeartbeatSeconds);
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Drops a code delivered less than a minute ago, one already pending, or any code once 256
        /// are pending. For example, a code delivered 40 seconds ago is ignored, and one delivered
        /// 61 seconds ago is queued again.
        /// </summary>
        private void QueueObservation(string status)
        {
            DateTime lastReport;
            if (_lastReports.TryGetValue(status, out lastReport) &&
                DateTime.UtcNow - lastReport < TimeSpan.FromMinutes(1))
                return;
            if (_pendingReportCodes.Contains(status) || _pendingReports.Count >= 256) return;
            _pendingReportCodes.Add(status);
            _pendingReports.Enqueue(status);
        }

        private void FlushObservations()
        {
            if (_attestation == null) return;
            // Sends at most four codes per call in queue order. A code leaves the queue only after
            // ReportBlocked returns, and the first failure stops the batch, so the order is kept
            // for the next attempt.
            for (int sent = 0; sent < 4 && _pendingReports.Count > 0; sent++)
            {
                string status = _pendingReports.Peek();
                try
                {
                    _attestation.ReportBlocked(status);
                    _lastReports[status] = DateTime.UtcNow;
                    _pendingReports.Dequeue();
                    _pendingReportCodes.Remove(status);
                }
                catch (Exception ex)
                {
                    GuardLog.Write("Observation delivery deferred: " + ex.Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Rewrites system\Option.ini, read in the system default ANSI encoding. Four display keys
        /// are forced to False, and skill-slot and auto-potion keys are forced to 0. Display keys
        /// absent from the file are appended in a new section. The file is written back only when
        /// something changed.
        /// </summary>
        private void PrepareClientAutomationConfig()
        {
            string optionPath = SafePath("system\\Option.ini");
            if (!File.Exists(optionPath)) throw new GuardViolation("Client options file is missing.");
            string[] lines = File.ReadAllLines(optionPath, Encoding.Default);
            bool changed = false;
            bool foundHideAutoSkills = false;
            bool foundHoldTarget = false;
            bool foundHideHoldTarget = false;
            bool foundHideAssist = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string trimmed = lines[i].Trim();
                int separator = trimmed.IndexOf('=');
                // Skips lines without '=' and lines starting with it, such as section headers, so
                // key matching ignores sections.
                if (separator <= 0) continue;
                string key = trimmed.Substring(0, separator).Trim();
                if (key.Equals("HideAutoSkills", StringComparison.OrdinalIgnoreCase))
                {
                    foundHideAutoSkills = true;
                    changed |= ReplaceOptionValue(lines, i, key, "False");
                }
                else if (key.Equals("HoldTarget", StringComparison.OrdinalIgnoreCase))
                {
                    foundHoldTarget = true;
                    changed |= ReplaceOptionValue(lines, i, key, "False");
                }
                else if (key.Equals("HideHoldTarget", StringComparison.OrdinalIgnoreCase))
                {
                    foundHideHoldTarget = true;
                    changed |= ReplaceOptionValue(lines, i, key, "False");
                }
                else if (key.Equals("HideAssist", StringComparison.OrdinalIgnoreCase))
                {
                    foundHideAssist = true;
                    changed |= ReplaceOptionValue(lines, i, key, "False");
                }
                else if (IsAutomationSlot(key))
                {
                    changed |= ReplaceOptionValue(lines, i, key, "0");
                }
                else if (IsAutoPotionSetting(key))
                {
                    changed |= ReplaceOptionValue(lines, i, key, "0");
                }
            }
            var additions = new List<string>();
            if (!foundHideAutoSkills) additions.Add("HideAutoSkills=False");
            if (!foundHoldTarget) additions.Add("HoldTarget=False");
            if (!foundHideHoldTarget) additions.Add("HideHoldTarget=False");
            if (!foundHideAssist) additions.Add("HideAssist=False");
            if (additions.Count > 0)
            {
                int oldLength = lines.Length;
                // Grows the array by the missing keys plus a blank line and a section header. If
                // only HoldTarget is missing, three lines are added: "", "[BradaLor]" and
                // "HoldTarget=False".
                Array.Resize(ref lines, lines.Length + additions.Count + 2);
                lines[oldLength] = "";
                lines[oldLength + 1] = "[BradaLor]";
                for (int i = 0; i < additions.Count; i++) lines[oldLength + 2 + i] = additions[i];
                changed = true;
            }
            if (changed)
            {
                // Rejoins with Environment.NewLine and a trailing newline, so the file's original
                // line endings are replaced.
                File.WriteAllText(optionPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, Encoding.Default);
                GuardLog.Write("Embedded client automation settings were cleared.");
            }
        }

        /// <summary>
        /// Read-only counterpart of PrepareClientAutomationConfig. It throws on the first line with
        /// a disallowed value and, after the scan, if any of the four display keys is absent.
        /// Duplicate keys are each checked.
        /// </summary>
        private void ValidateClientAutomationConfig()
        {
            string optionPath = SafePath("system\\Option.ini");
            if (!File.Exists(optionPath)) throw new GuardViolation("Client options file was removed.");
            bool foundHideAutoSkills = false;
            bool foundHoldTarget = false;
            bool foundHideHoldTarget = false;
            bool foundHideAssist = false;
            foreach (string rawLine in File.ReadAllLines(optionPath, Encoding.Default))
            {
                string trimmed = rawLine.Trim();
                int separator = trimmed.IndexOf('=');
                if (separator <= 0) continue;
                string key = trimmed.Substring(0, separator).Trim();
                string value = trimmed.Substring(separator + 1).Trim();
                if (key.Equals("HideAutoSkills", StringComparison.OrdinalIgnoreCase))
                {
                    foundHideAutoSkills = true;
                    if (!value.Equals("False", StringComparison.OrdinalIgnoreCase))
                        throw new GuardViolation("Embedded client auto-skill controls were hidden.");
                }
                else if (key.Equals("HoldTarget", StringComparison.OrdinalIgnoreCase))
                {
                    foundHoldTarget = true;
                    if (!value.Equals("False", StringComparison.OrdinalIgnoreCase))
                        throw new GuardViolation("Embedded Hold Target was enabled.");
                }
                else if (key.Equals("HideHoldTarget", StringComparison.OrdinalIgnoreCase))
                {
                    foundHideHoldTarget = true;
                    if (!value.Equals("False", StringComparison.OrdinalIgnoreCase))
                        throw new GuardViolation("Hold Target control was hidden.");
                }
                else if (key.Equals("HideAssist", StringComparison.OrdinalIgnoreCase))
                {
                    foundHideAssist = true;
                    if (!value.Equals("False", StringComparison.OrdinalIgnoreCase))
                        throw new GuardViolation("Party Assist control was hidden.");
                }
                else if (IsAutomationSlot(key) && value != "0")
                {
                    throw new GuardViolation("Embedded client auto-skills were enabled.");
                }
                else if (IsAutoPotionSetting(key) && value != "0")
                {
                    throw new GuardViolation("Embedded client auto-potions were enabled.");
                }
            }
            if (!foundHideAutoSkills)
                throw new GuardViolation("Embedded client auto-skill display setting was removed.");
            if (!foundHoldTarget || !foundHideHoldTarget || !foundHideAssist)
                throw new GuardViolation("Required Silent interface settings were removed.");
        }

        /// <summary>
        /// Prefix match ignoring case, so "skillbox_item_12" counts as a slot.
        /// </summary>
        private static bool IsAutomationSlot(string key)
        {
            return key.StartsWith("SkillBox_Item_", StringComparison.OrdinalIgnoreCase) ||
                   key.StartsWith("SkillBox_Spam_Spam_Item_", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAutoPotionSetting(string key)
        {
            return key.Equals("Type_HP", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("Type_QHP", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("MPUse", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("HPUse", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("FatCPUse", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("SmallCPUse", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("QHPUse", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("ElixirHPUse", StringComparison.OrdinalIgnoreCase) ||
                   key.Equals("ElixirCPUse", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes "key=value" using the key's casing from the file and reports whether the line
        /// changed. The whole trimmed line is compared ignoring case, so "HoldTarget = False" still
        /// differs and is rewritten without the spaces.
        /// </summary>
        private static bool ReplaceOptionValue(string[] lines, int index, string key, string value)
        {
            string replacement = key + "=" + value;
            if (lines[index].Trim().Equals(replacement, StringComparison.OrdinalIgnoreCase))
                return false;
            lines[index] = replacement;
            return true;
        }

        /// <summary>
        /// Rejects blank and rooted paths, resolves the rest against _root with ".." segments
        /// normalised, and requires the result to start with _root. For example, "..\\other.exe"
        /// resolves to the parent folder and throws.
        /// </summary>
        private string SafePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
                throw new GuardViolation("Protected path is invalid.");
            string fullPath = Path.GetFullPath(Path.Combine(_root, relativePath));
            if (!fullPath.StartsWith(_root, StringComparison.OrdinalIgnoreCase))
                throw new GuardViolation("Protected path escapes the client folder.");
            return fullPath;
        }

        /// <summary>
        /// Any failure to report is ignored so it cannot replace the original error.
        /// </summary>
        private void TryReportBlocked(string status)
        {
            try { if (_attestation != null) _attestation.ReportBlocked(status); }
            catch { }
        }

        /// <summary>
        /// Errors are ignored, for example when the process exits between the HasExited check and
        /// Kill.
        /// </summary>
        private void KillGame()
        {
            try { if (_game != null && !_game.HasExited) _game.Kill(); }
            catch { }
        }
    }
}
