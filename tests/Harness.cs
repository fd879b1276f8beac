/*
 * Launches the helper scripts under stubs/ and the built guard executable as child processes, and
 * gives the tests ways to wait on them. Harness holds the shared paths and process helpers.
 * StubServer runs protection_server.py on two free loopback ports and collects its stdout lines.
 * Client lays out a fresh client folder with make-client.sh, pointed at that server, and reads the
 * guard's logs back from it. A test creates a StubServer first, then one or more Clients against
 * it, then starts the guard and polls logs or server lines with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BradaLor.Tests
{
    // Starts the stand-ins in stubs/ and the built guard the way a user does, on this machine only.
    internal static class Harness
    {
        /// <summary>
        /// Four levels above the test output folder. Stubs and the src/guard.settings read by
        /// RuleTests are both resolved from here, so changing the output folder depth breaks every
        /// such path.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Stubs = Path.Combine(Repo, "stubs");

        /// <summary>
        /// Binds to port 0 so the OS assigns an unused loopback port, reads that port and releases
        /// it. Another process could take the port before the caller binds it, so the value is only
        /// likely to be free.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Each environment entry is "NAME=value" split at the first '=', so values may contain '='
        /// and "PATH=/a:/b" sets PATH to /a:/b. Shell execution is off so that the variables and
        /// the stdout redirect take effect. Only stdout is captured.
        /// </summary>
        public static Process Start(string file, string arguments, params string[] environment)
        {
            var startInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var pair in environment) startInfo.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            return Process.Start(startInfo);
        }

        // A copy of sleep named cheatengine, started apart from this process (its shell reaps it); returns its pid.
        public static int Cheat()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The shell copies sleep into a fresh temp folder under the new name, backgrounds it,
            // prints its pid with $! and then waits, so the copy is a child of bash and not of the
            // test process.
            var shell = Start("bash", "-c 'cp /bin/sleep " + folder + "/cheatengine; " + folder + "/cheatengine 60 >/dev/null & echo $!; wait'");
            // Reads only the first stdout line, which is the echoed pid; bash keeps running until
            // the copy exits.
            return int.Parse(shell.StandardOutput.ReadLine());
        }

        public static bool Alive(int pid)
        {
            // In /proc/<pid>/stat the state letter follows the parenthesised command name. 'Z'
            // marks a zombie, which counts as dead here, and a missing /proc entry throws
            // IOException, which also means not alive.
            try { return File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim()[0] != 'Z'; }
            catch (IOException) { return false; }
        }

        public static bool GuardWindowShown()
        {
            // xdotool search exits 0 only when at least one visible window with that title
            // matched, so the exit code alone gives the answer.
            var search = Start("xdotool", "search --onlyvisible --name \"SYVAVEL Guard\"");
            search.WaitForExit();
            return search.ExitCode == 0;
        }

        /// <summary>
        /// Polls every 100 ms and throws TimeoutException once past the deadline, which fails the
        /// calling test. The condition is checked before the deadline, so one that is already true
        /// returns at once, even with seconds=0.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Condition not met in " + seconds + " s.");
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Owns one protection_server.py process and its collected stdout lines. Stop and Start can be
    /// called repeatedly, so a test can take the server down and bring it back.
    /// </summary>
    internal sealed class StubServer : IDisposable
    {
        /// <summary>
        /// Both ports are picked once per instance, so a restart through Start listens on the same
        /// ports and existing clients keep reaching it.
        /// </summary>
        public readonly int Port = Harness.FreePort();
        public readonly int HttpsPort = Harness.FreePort();
        private readonly string _options;
        /// <summary>
        /// Written by the output-reading thread and read by test threads, so every access locks on
        /// the list itself.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private Process _process;

        public StubServer(string options = "")
        {
            _options = options;
            Start();
        }

        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public void Start()
        {
            _process = Harness.Start("python3", Path.Combine(Harness.Stubs, "protection_server.py") + " --port " + Port + " --https-port " + HttpsPort
                + " --cert " + Path.Combine(Harness.Stubs, "localhost.pem") + " --key " + Path.Combine(Harness.Stubs, "localhost.key") + " " + _options);
            // Lines arrive on a background thread; a null Data marks the end of the stream and is
            // skipped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // Blocks until the script prints LISTENING (up to 30 s), then removes that marker.
            // Lines from before a restart are kept, which is why tests count repeated lines.
            Harness.WaitFor(() => Lines.Contains("LISTENING"));
            lock (_lines) _lines.Remove("LISTENING");
        }

        public void Stop()
        {
            // Kills the process only if it is still running, then waits until it has fully exited
            // before returning.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Each instance gets its own temp Root. The constructor builds the client there with a 2 s
    /// heartbeat and a 5 s failure grace, and appends any extra settings after these defaults.
    /// </summary>
    internal sealed class Client
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "syvavel-" + Guid.NewGuid().ToString("N"));

        public Client(StubServer server, params string[] settings)
        {
            var arguments = new[] { Root, "ServerPort=" + server.Port, "HeartbeatSeconds=2", "ServerFailureGraceSeconds=5" }.Concat(settings);
            // Each argument is wrapped in single quotes so values such as "Transport=Https" reach
            // the script as single words.
            var layout = Harness.Start("bash", Path.Combine(Harness.Stubs, "make-client.sh") + " " + string.Join(" ", arguments.Select(value => "'" + value + "'")));
            layout.WaitForExit();
            // A failing layout script fails the test before any guard is started.
            Assert.Equal(0, layout.ExitCode);
        }

        /// <summary>
        /// Joins the relative path onto Root unchanged; tests pass both backslash and slash forms.
        /// </summary>
        public string this[string relative]
        {
            get { return Path.Combine(Root, relative); }
        }

        public string Log
        {
            get
            {
                var logs = this["guard-logs"];
                // Concatenates every file in guard-logs in the order GetFiles returns them. Before
                // the guard has written anything the folder is absent and the result is empty, so
                // WaitFor conditions on Log keep polling.
                return Directory.Exists(logs) ? string.Concat(Directory.GetFiles(logs).Select(File.ReadAllText)) : "";
            }
        }

        public int GamePid
        {
            // Takes the text after the first "Game started, pid=" up to the next '.', so "Game
            // started, pid=4321." gives 4321. It throws if that line is not logged yet, so callers
            // wait for "Game started" first.
            get { return int.Parse(Log.Split(new[] { "Game started, pid=" }, StringSplitOptions.None)[1].Split('.')[0]); }
        }

        public Process Guard(string arguments, params string[] environment)
        {
            return Harness.Start(this["SYVAVEL_Guard.exe"], arguments, environment);
        }

        /// <summary>
        /// Fails the test if the run takes longer than 60 s. Tests expect exit code 0 for a pass
        /// and 10 for a failed check.
        /// </summary>
        public int Preflight(string exe = "SYVAVEL_Guard.exe")
        {
            var guard = Harness.Start(this[exe], "--preflight");
            Assert.True(guard.WaitForExit(60000));
            return guard.ExitCode;
        }
    }
}
