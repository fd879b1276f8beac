/*
 * Reads the guard's key=value settings file into a GuardSettings instance, checking each value and
 * throwing GuardViolation at the first one that is missing or out of range. The same object then
 * decides whether a scan status should lead to blocking. Load assigns every field except
 * HasRuntimePolicy, BlockHackTools and BlockRemoteApps, which stay false until something else sets
 * them. ShouldBlock reads those three fields, so its answers change once they are assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BradaLor
{
    internal sealed class GuardSettings
    {
        public string BuildId;
        public string ServerHost;
        public int ServerPort;
        public string Transport;
        public string ServerPath;
        public string GamePath;
        public string GameWorkingDirectory;
        public int HeartbeatSeconds;
        public int ServerFailureGraceSeconds;
        public bool BlockRemoteControl;
        public bool BlockTempModules;
        public bool ReportOnly;
        public bool ServerManagedPolicy;
        /// <summary>
        /// Load does not set this field. While it is false, ShouldBlock falls back to
        /// ServerManagedPolicy and ReportOnly.
        /// </summary>
        public bool HasRuntimePolicy;
        public bool BlockHackTools;
        public bool BlockRemoteApps;
        public string[] BlockedProcesses;
        public string[] RemoteControlProcesses;
        public string[] BlockedModuleTokens;
        public string UpdateUrl;

        public static GuardSettings Load(string path)
        {
            // Keys match regardless of letter case, and a key repeated later in the file
            // overwrites the earlier value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var split = line.IndexOf('=');
                // Splits at the first '=', so values may themselves contain '='. A line with no
                // '=', or one that starts with '=', has no key and aborts the whole load.
                if (split <= 0) throw new GuardViolation("Guard settings contain an invalid line.");
                values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }

            var settings = new GuardSettings();
            settings.BuildId = Required(values, "BuildId");
            settings.ServerHost = Required(values, "ServerHost");
            settings.ServerPort = ParseInt(values, "ServerPort", 1, 65535);
            settings.Transport = Required(values, "Transport");
            // Accepts only Tcp or Https in any letter case, and keeps the value exactly as
            // written.
            if (!settings.Transport.Equals("Tcp", StringComparison.OrdinalIgnoreCase)
                && !settings.Transport.Equals("Https", StringComparison.OrdinalIgnoreCase))
                throw new GuardViolation("Guard setting is invalid: Transport");
            settings.ServerPath = Required(values, "ServerPath");
            // For example, '/api/v1' passes, while 'api' and '/a/../b' throw.
            if (!settings.ServerPath.StartsWith("/", StringComparison.Ordinal) || settings.ServerPath.Contains(".."))
                throw new GuardViolation("Guard setting is invalid: ServerPath");
            settings.GamePath = Required(values, "GamePath");
            settings.GameWorkingDirectory = Required(values, "GameWorkingDirectory");
            // Both ranges are inclusive: HeartbeatSeconds allows 2 to 30 and the failure grace
            // allows 5 to 120.
            settings.HeartbeatSeconds = ParseInt(values, "HeartbeatSeconds", 2, 30);
            settings.ServerFailureGraceSeconds = ParseInt(values, "ServerFailureGraceSeconds", 5, 120);
            settings.BlockRemoteControl = ParseBool(values, "BlockRemoteControl");
            settings.BlockTempModules = ParseBool(values, "BlockTempModules");
            // The list keys are required, so a blank BlockedProcesses, RemoteControlProcesses or
            // BlockedModuleTokens line aborts the load.
            settings.BlockedProcesses = ParseList(values, "BlockedProcesses");
            // An absent key gives false, but a key that is present with a blank or non-boolean
            // value still throws.
            settings.ReportOnly = values.ContainsKey("ReportOnly") && ParseBool(values, "ReportOnly");
            settings.ServerManagedPolicy = values.ContainsKey("ServerManagedPolicy") && ParseBool(values, "ServerManagedPolicy");
            settings.RemoteControlProcesses = ParseList(values, "RemoteControlProcesses");
            settings.BlockedModuleTokens = ParseList(values, "BlockedModuleTokens");
            // UpdateUrl is null when absent. When present it must be non-blank, and its format is
            // not checked further.
            settings.UpdateUrl = values.ContainsKey("UpdateUrl") ? Required(values, "UpdateUrl") : null;
            return settings;
        }

        /// <summary>
        /// Checks run in order. A status that is not a detection always blocks. Under
        /// server-managed policy with no runtime policy yet, detections block too. Without runtime
        /// policy, detections block unless ReportOnly is set. With runtime policy, remote statuses
        /// follow BlockRemoteApps and other detections follow BlockHackTools.
        /// </summary>
        internal bool ShouldBlock(string status)
        {
            if (!ProcessScanner.IsDetectionStatus(status)) return true;
            if (ServerManagedPolicy && !HasRuntimePolicy) return true;
            if (!HasRuntimePolicy) return !ReportOnly;
            return ProcessScanner.IsRemoteStatus(status) ? BlockRemoteApps : BlockHackTools;
        }

        private static string Required(Dictionary<string, string> values, string key)
        {
            string value;
            if (!values.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value))
                throw new GuardViolation("Guard setting is missing: " + key);
            return value;
        }

        private static int ParseInt(Dictionary<string, string> values, string key, int minimum, int maximum)
        {
            int value;
            // Non-integers and values outside minimum to maximum inclusive throw an exception that
            // names the key.
            if (!int.TryParse(Required(values, key), out value) || value < minimum || value > maximum)
                throw new GuardViolation("Guard setting is invalid: " + key);
            return value;
        }

        private static bool ParseBool(Dictionary<string, string> values, string key)
        {
            bool value;
            // bool.TryParse accepts only true or false in any letter case, so values such as yes,
            // 1 or on are rejected.
            if (!bool.TryParse(Required(values, key), out value))
                throw new GuardViolation("Guard setting is invalid: " + key);
            return value;
        }

        private static string[] ParseList(Dictionary<string, string> values, string key)
        {
            // Entries are trimmed, lowercased and emptied of blanks, so 'A.exe, ,b.EXE' becomes
            // a.exe and b.exe.
            return Required(values, key).Split(',')
                .Select(value => value.Trim().ToLowerInvariant())
                .Where(value => value.Length > 0)
                .ToArray();
        }
    }
}
