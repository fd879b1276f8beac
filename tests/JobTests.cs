/*
 * Runs the built guard end to end against protection_server.py and judges each outcome by exit
 * codes, the client's guard-logs and the lines the server prints. Each test starts a StubServer,
 * lays out one or more Clients, tampers with files, settings, the environment or the server, then
 * launches the guard with --preflight or --autoplay. Preflight runs are awaited directly. Autoplay
 * runs are observed by polling and killed in finally blocks, so a failed assertion leaves no guard
 * running. L2_SECONDS is set to 1 or 3 for runs that should end by themselves and to 20 or 60 for
 * runs that must stay up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BradaLor.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Sixty-four zeros, compared with the digest field of server lines. Preflight heartbeats
        /// carry it, while autoplay OK lines ending in any other value are counted as module
        /// heartbeats.
        /// </summary>
        private static readonly string NoModule = new string('0', 64);

        /// <summary>
        /// One client on TCP and a second on HTTPS hit the same server. Each pattern is therefore
        /// expected exactly twice: one HELLO with the expected build and one sequence=1 OK
        /// heartbeat per preflight.
        /// </summary>
        [Fact]
        public void PreflightPassesACleanClientOverTcpAndHttps()
        {
            using (var server = new StubServer())
            {
                var client = new Client(server);
                Assert.Equal(0, client.Preflight());
                Assert.Contains("Preflight completed successfully.", client.Log);
                Assert.Equal(0, new Client(server, "Transport=Https", "ServerPort=" + server.HttpsPort).Preflight());
                Assert.Equal(2, server.Lines.Count(line => line.StartsWith("HELLO build=SYVAVEL-PROD-20260907-10 ")));
                Assert.Equal(2, server.Lines.Count(line => line.Contains(" sequence=1 status=OK digest=" + NoModule)));
            }
        }

        /// <summary>
        /// Every case must exit with 10 and log "Preflight failed: " followed by the reason. The
        /// faults are a byte appended to l2.exe, a changed first manifest character, an empty
        /// extension file, a stopped server, the guard run under strace, and server-side options.
        /// </summary>
        [Theory]
        [InlineData("modified", "Client file was modified: system\\l2.exe")]
        [InlineData("manifest", "Guard manifest signature verification failed.")]
        [InlineData("extension", "Blocked client extension detected: adrenaline.dll")]
        [InlineData("debugger", "A debugger is attached to SYVAVEL Guard.")]
        [InlineData("refused", "This client build was not accepted by the protection server.")]
        [InlineData("down", "Connection refused")]
        [InlineData("unsigned hello", "The protection server could not be verified.")]
        [InlineData("unsigned pong", "Protection heartbeat was lost: Invalid protection policy response.")]
        public void PreflightFailsWithTheReasonInTheLog(string fault, string reason)
        {
            // The "refused" case starts the server with a different build id. The two unsigned
            // cases become the options --unsigned hello and --unsigned pong, and every other case
            // uses the defaults.
            using (var server = new StubServer(fault == "refused" ? "--build SYVAVEL-PROD-20260101-01" : fault.StartsWith("unsigned") ? "--" + fault : ""))
            {
                var client = new Client(server);
                if (fault == "modified") File.AppendAllText(client["system\\l2.exe"], "#");
                // Only the first character is replaced, so the file keeps its length and layout,
                // and the expected reason is the signature check.
                if (fault == "manifest") File.WriteAllText(client["guard.manifest"], "s" + File.ReadAllText(client["guard.manifest"]).Substring(1));
                if (fault == "extension") File.WriteAllText(client["system/adrenaline.dll"], "");
                if (fault == "down") server.Stop();
                // The debugger case runs the guard through mono under strace -f, so it starts
                // already traced.
                var guard = fault == "debugger"
                    ? Harness.Start("strace", "-f -o /dev/null mono " + client["SYVAVEL_Guard.exe"] + " --preflight")
                    : client.Guard("--preflight");
                Assert.True(guard.WaitForExit(60000));
                Assert.Equal(10, guard.ExitCode);
                Assert.Contains("Preflight failed: " + reason, client.Log);
            }
        }

        [Fact]
        public void AutoplayKeepsOptionsClearedAndSendsModuleHeartbeats()
        {
            using (var server = new StubServer())
            {
                var client = new Client(server);
                var options = client["system\\Option.ini"];
                // L2_SECONDS=20 keeps the game running through the checks below.
                var guard = client.Guard("--autoplay", "L2_SECONDS=20");
                try
                {
                    Harness.WaitFor(() => client.Log.Contains("Game started"));
                    Assert.True(Harness.GuardWindowShown());
                    // Only lines containing '=' are compared, in file order, so every listed
                    // option must already hold these values once the game has started.
                    Assert.Equal(new[] { "HideAutoSkills=False", "HoldTarget=False", "HideHoldTarget=False", "SkillBox_Item_1=0", "HPUse=0", "HideAssist=False" },
                        File.ReadAllLines(options).Where(line => line.Contains("=")));
                    // Changing SkillBox_Item_1 while the game runs checks that the guard sets it
                    // back to 0.
                    File.WriteAllText(options, File.ReadAllText(options).Replace("SkillBox_Item_1=0", "SkillBox_Item_1=12"));
                    Harness.WaitFor(() => File.ReadAllText(options).Contains("SkillBox_Item_1=0"));
                    // At least two OK heartbeats must carry a digest other than NoModule.
                    Harness.WaitFor(() => server.Lines.Count(line => line.Contains(" status=OK ") && !line.EndsWith(NoModule)) >= 2);
                    Assert.True(Harness.Alive(client.GamePid));
                    Assert.DoesNotContain("BLOCKED", client.Log);
                }
                finally
                {
                    guard.Kill();
                }
            }
        }

        [Fact]
        public void SilentAutoplayEndsByItselfWhenTheGameExits()
        {
            using (var server = new StubServer())
            {
                var client = new Client(server);
                // L2_SECONDS=3 lets the game end on its own. The guard must then exit 0 within 60
                // s without ever showing a window, and the game pid must be gone.
                var guard = client.Guard("--silent --autoplay", "L2_SECONDS=3");
                Harness.WaitFor(() => client.Log.Contains("Game started"));
                Assert.False(Harness.GuardWindowShown());
                Assert.True(guard.WaitForExit(60000));
                Assert.Equal(0, guard.ExitCode);
                Assert.False(Harness.Alive(client.GamePid));
            }
        }

        /// <summary>
        /// The guard, its config and its library are copied into launcher/ under the client root.
        /// Started from there, the copy exits within 10 s while the main client logs a game start.
        /// Preflights run from the copy pass or fail on the main client's files, and no guard-logs
        /// folder appears beside the copy.
        /// </summary>
        [Fact]
        public void ACopyOutsideTheClientRootStartsTheMainGuard()
        {
            using (var server = new StubServer())
            {
                var client = new Client(server);
                Directory.CreateDirectory(client["launcher"]);
                foreach (var file in new[] { "SYVAVEL_Guard.exe", "SYVAVEL_Guard.exe.config", "libkernel32-stub.so" })
                    File.Copy(client[file], client["launcher/" + file]);
                var launcher = Harness.Start(client["launcher/SYVAVEL_Guard.exe"], "--silent --autoplay", "L2_SECONDS=1");
                Assert.True(launcher.WaitForExit(10000));
                Harness.WaitFor(() => client.Log.Contains("Game started"));
                Assert.Equal(0, client.Preflight("launcher/SYVAVEL_Guard.exe"));
                File.AppendAllText(client["system\\l2.exe"], "#");
                Assert.Equal(10, client.Preflight("launcher/SYVAVEL_Guard.exe"));
                Assert.False(Directory.Exists(client["launcher/guard-logs"]));
            }
        }

        [Fact]
        public void AnUpdateIsVerifiedStagedInstalledAndPlayed()
        {
            // A python http.server on a free port serves a temp release folder, which clients
            // receive as UpdateUrl.
            var port = Harness.FreePort();
            var release = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var web = Harness.Start("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + release);
            using (var server = new StubServer())
            {
                try
                {
                    var client = new Client(server, "UpdateUrl=http://localhost:" + port + "/");
                    Directory.CreateDirectory(Path.Combine(release, "system"));
                    File.WriteAllText(Path.Combine(release, "system/Interface.u"), "SYVAVEL interface package 2\n");
                    var hash = CryptoTools.Sha256File(Path.Combine(release, "system/Interface.u")).ToLowerInvariant();
                    // The release manifest is the client's own manifest with the Interface.u line
                    // swapped for the new file's lowercase SHA-256 and the lock flag;
                    // sign-manifest.sh then signs it inside the release folder.
                    var manifest = File.ReadAllLines(client["guard.manifest"])
                        .Select(line => line.Contains("Interface.u") ? "file|system\\Interface.u|" + hash + "|lock" : line);
                    File.WriteAllText(Path.Combine(release, "guard.manifest"), string.Join("\n", manifest) + "\n");
                    Harness.Start("sh", Path.Combine(Harness.Stubs, "sign-manifest.sh") + " " + release).WaitForExit();

                    // The silent run with L2_SECONDS=1 must install the served Interface.u before
                    // starting the game.
                    var guard = client.Guard("--silent --autoplay", "L2_SECONDS=1");
                    Assert.True(guard.WaitForExit(30000));
                    Harness.WaitFor(() => client.Log.Contains("Game started"));
                    Assert.Contains("Update installed: system\\Interface.u.", client.Log);
                    Assert.Equal("SYVAVEL interface package 2\n", File.ReadAllText(client["system\\Interface.u"]));

                    // Appending to the served file after signing makes its hash differ from the
                    // signed manifest, so a fresh client must block the update.
                    File.AppendAllText(Path.Combine(release, "system/Interface.u"), "#");
                    var stale = new Client(server, "UpdateUrl=http://localhost:" + port + "/");
                    guard = stale.Guard("--autoplay");
                    Harness.WaitFor(() => stale.Log.Contains("BLOCKED: Update file is invalid: system\\Interface.u"));
                    guard.Kill();
                }
                finally
                {
                    // The web server is killed even when an assertion fails; the StubServer is
                    // disposed by its using block.
                    web.Kill();
                }
            }
        }

        [Theory]
        [InlineData("damaged", 0, "Restored clean client file: system\\Interface.u.")]
        [InlineData("missing", 0, "Restored clean client file: system\\Interface.u.")]
        [InlineData("asset", 10, "Signed repair asset is invalid: system\\Interface.u")]
        public void AnInterfaceFileIsRepairedOnlyFromAnAssetWithTheManifestHash(string fault, int exit, string logged)
        {
            using (var server = new StubServer())
            {
                var client = new Client(server);
                // Both "damaged" (bytes appended) and "missing" (file deleted) must be restored
                // from guard-assets with exit code 0.
                if (fault == "missing") File.Delete(client["system\\Interface.u"]);
                else File.AppendAllText(client["system\\Interface.u"], "patched");
                // The "asset" case also corrupts the repair copy, so its hash no longer matches
                // the manifest, repair is refused and preflight exits 10.
                if (fault == "asset") File.AppendAllText(client["guard-assets\\system\\Interface.u"], "patched");
                Assert.Equal(exit, client.Preflight());
                Assert.Contains(logged, client.Log);
            }
        }

        [Theory]
        [InlineData("adrenaline", "Blocked module is loaded: adrenaline_hook.so", "BLOCKED_ADRENALINE_MODULE")]
        [InlineData("temp", "Untrusted temporary module is loaded: /", "BLOCKED_TEMP_MODULE")]
        public void AModuleInTheGameEndsTheRun(string fault, string message, string status)
        {
            using (var server = new StubServer())
            {
                var client = new Client(server);
                var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
                // The temp folder receives the client's library under the blocked module name and
                // a copy of /bin/sleep.
                File.Copy(client["libkernel32-stub.so"], Path.Combine(temp, "adrenaline_hook.so"));
                Harness.Start("cp", "/bin/sleep " + temp).WaitForExit();
                // The "temp" case puts that folder first on PATH, so commands resolved through
                // PATH come from it. The other case makes the dynamic loader preload the library
                // into processes started with this environment.
                var guard = client.Guard("--autoplay", "L2_SECONDS=20", fault == "temp"
                    ? "PATH=" + temp + ":" + Environment.GetEnvironmentVariable("PATH")
                    : "LD_PRELOAD=" + Path.Combine(temp, "adrenaline_hook.so"));
                try
                {
                    // The run must log BLOCKED with the message, the server must receive the
                    // matching status, and the game process must end.
                    Harness.WaitFor(() => client.Log.Contains("BLOCKED: " + message));
                    Harness.WaitFor(() => server.Lines.Any(line => line.Contains(" status=" + status + " ")));
                    Harness.WaitFor(() => !Harness.Alive(client.GamePid));
                }
                finally
                {
                    guard.Kill();
                }
            }
        }

        /// <summary>
        /// ReportOnly=true only reports the process, and so does the server policy "0 1" under
        /// ServerManagedPolicy. The policy "1 0" makes preflight fail with exit code 10.
        /// </summary>
        [Theory]
        [InlineData("", "ReportOnly=true", 0)]
        [InlineData("--policy 0 1", "ServerManagedPolicy=true", 0)]
        [InlineData("--policy 1 0", "ServerManagedPolicy=true", 10)]
        public void ABlockedProcessIsReportedOrBlockedAsTheSettingsAndServerSay(string policy, string setting, int exit)
        {
            using (var server = new StubServer(policy))
            {
                var client = new Client(server, setting);
                // Harness.Cheat starts the process outside this test's process tree. The wait
                // makes sure it is visible by name before preflight runs.
                var cheat = Harness.Cheat();
                try
                {
                    Harness.WaitFor(() => Process.GetProcessesByName("cheatengine").Length > 0);
                    Assert.Equal(exit, client.Preflight());
                    if (exit == 0) Assert.Contains(server.Lines, line => line.Contains(" status=BLOCKED_CHEATENGINE_PROCESS "));
                    else Assert.Contains("Preflight failed: Blocked software is running: cheatengine", client.Log);
                    // When the run only reports, the process must stay alive; when it blocks, the
                    // process must be gone within 5 s.
                    Harness.WaitFor(() => Harness.Alive(cheat) == (exit == 0), 5);
                }
                finally
                {
                    // Removes a leftover process, so later tests that look up processes by that
                    // name start with none.
                    if (Harness.Alive(cheat)) Process.GetProcessById(cheat).Kill();
                }
            }
        }

        [Fact]
        public void HeartbeatsReconnectWithinTheGraceAndEndTheRunPastIt()
        {
            using (var server = new StubServer())
            {
                var client = new Client(server);
                var guard = client.Guard("--autoplay", "L2_SECONDS=60");
                try
                {
                    // Waits for the second heartbeat, then keeps the server down for 2 s, which is
                    // inside the 5 s grace that Client sets.
                    Harness.WaitFor(() => server.Lines.Any(line => line.Contains(" sequence=2 status=OK ")));
                    server.Stop();
                    Thread.Sleep(2000);
                    server.Start();
                    // Server lines survive restarts, so a second sequence=2 OK line can only come
                    // from the guard's new connection after the restart.
                    Harness.WaitFor(() => server.Lines.Count(line => line.Contains(" sequence=2 status=OK ")) == 2);
                    Assert.DoesNotContain("BLOCKED", client.Log);
                    // This time the server stays down past the grace, so the guard must log the
                    // lost heartbeat and end the game.
                    server.Stop();
                    Harness.WaitFor(() => client.Log.Contains("BLOCKED: Protection heartbeat was lost"));
                    Harness.WaitFor(() => !Harness.Alive(client.GamePid));
                }
                finally
                {
                    guard.Kill();
                }
            }
        }
    }
}
