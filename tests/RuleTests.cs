/*
 * Checks the guard's rule logic in-process, without starting any process. It covers
 * GuardSettings.Load on variants of the shipped src/guard.settings, the status names and classes
 * from ProcessScanner, and GuardSettings.ShouldBlock. Settings writes each variant to its own temp
 * file, so every case starts from the shipped file with only the listed keys changed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BradaLor.Tests
{
    public class RuleTests
    {
        // The shipped guard.settings, each change "Key=Value" replacing that key and a bare "Key" removing it.
        private static string Settings(params string[] changes)
        {
            var lines = File.ReadAllLines(Path.Combine(Harness.Repo, "src", "guard.settings")).ToList();
            foreach (var change in changes)
            {
                // A change without '=' only removes its key. "=orphan" removes nothing, because no
                // line starts with "=", and is then added as a line with an empty key.
                lines.RemoveAll(line => line.StartsWith(change.Split('=')[0] + "=", StringComparison.Ordinal));
                if (change.Contains("=")) lines.Add(change);
            }
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Each case expects a GuardViolation with exactly this message. Removing BuildId reports
        /// it as missing, while a present but unusable value such as HeartbeatSeconds=31 reports
        /// the key as invalid.
        /// </summary>
        [Theory]
        [InlineData("BuildId", "Guard setting is missing: BuildId")]
        [InlineData("=orphan", "Guard settings contain an invalid line.")]
        [InlineData("Transport=Udp", "Guard setting is invalid: Transport")]
        [InlineData("ServerPath=/guard/../admin", "Guard setting is invalid: ServerPath")]
        [InlineData("HeartbeatSeconds=31", "Guard setting is invalid: HeartbeatSeconds")]
        [InlineData("ReportOnly=yes", "Guard setting is invalid: ReportOnly")]
        public void SettingsThatTheGuardCannotUseAreRefused(string change, string message)
        {
            var path = Settings(change);
            Assert.Equal(message, Assert.Throws<GuardViolation>(() => GuardSettings.Load(path)).Message);
        }

        [Fact]
        public void OptionalSettingsAreOffWhenAbsent()
        {
            // Removing both keys must leave both flags false, and no UpdateUrl line must give
            // null.
            var settings = GuardSettings.Load(Settings("ReportOnly", "ServerManagedPolicy"));
            Assert.False(settings.ReportOnly || settings.ServerManagedPolicy);
            Assert.Null(settings.UpdateUrl);
            Assert.True(GuardSettings.Load(Settings("ReportOnly=true")).ReportOnly);
        }

        /// <summary>
        /// The status is built from BLOCKED_, the token's family and the signal. "my.tool" with
        /// PROCESS gives BLOCKED_CUSTOM_MY_TOOL_PROCESS, a token with spaces falls back to
        /// SOFTWARE, and SCREEN yields plain BLOCKED, the only status here that is not a detection.
        /// Of these cases only TIGHTVNC counts as remote.
        /// </summary>
        [Theory]
        [InlineData("cheatengine-x86_64", "PROCESS", "BLOCKED_CHEATENGINE_PROCESS")]
        [InlineData("silentl2", "WINDOW", "BLOCKED_SILENT_WINDOW")]
        [InlineData("autoit3_x64", "METADATA", "BLOCKED_AUTOIT_METADATA")]
        [InlineData("tightvnc", "MODULE", "BLOCKED_TIGHTVNC_MODULE")]
        [InlineData("my.tool", "PROCESS", "BLOCKED_CUSTOM_MY_TOOL_PROCESS")]
        [InlineData("a tool with spaces", "PROCESS", "BLOCKED_SOFTWARE_PROCESS")]
        [InlineData("cheatengine", "SCREEN", "BLOCKED")]
        public void DetectionsAreReportedUnderTheirFamily(string token, string signal, string status)
        {
            Assert.Equal(status, ProcessScanner.ReportStatus(token, signal));
            Assert.Equal(status != "BLOCKED", ProcessScanner.IsDetectionStatus(status));
            Assert.Equal(status.Contains("TIGHTVNC"), ProcessScanner.IsRemoteStatus(status));
        }

        /// <summary>
        /// Plain BLOCKED is blocked under ReportOnly, and a detection status under ReportOnly is
        /// blocked only when ServerManagedPolicy is set. With a runtime policy the two flags
        /// decide: a remote-app status is not blocked when only hack tools are blocked, and a
        /// hack-tool status is not blocked when only remote apps are.
        /// </summary>
        [Theory]
        [InlineData("BLOCKED", true, false, false, false, false, true)]
        [InlineData("BLOCKED_CHEATENGINE_PROCESS", true, true, false, false, false, true)]
        [InlineData("BLOCKED_CHEATENGINE_PROCESS", true, false, false, false, false, false)]
        [InlineData("BLOCKED_ANYDESK_PROCESS", false, false, true, true, false, false)]
        [InlineData("BLOCKED_CHEATENGINE_PROCESS", false, false, true, false, true, false)]
        public void ShouldBlockFollowsReportOnlyAndTheServerPolicy(string status, bool reportOnly, bool serverManaged,
            bool hasPolicy, bool blockHackTools, bool blockRemoteApps, bool expected)
        {
            var settings = new GuardSettings
            {
                ReportOnly = reportOnly,
                ServerManagedPolicy = serverManaged,
                HasRuntimePolicy = hasPolicy,
                BlockHackTools = blockHackTools,
                BlockRemoteApps = blockRemoteApps
            };
            Assert.Equal(expected, settings.ShouldBlock(status));
        }
    }
}
