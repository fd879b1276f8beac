/*
 * Drives the guard's GuardForm inside a separate AppDomain whose base folder is a client root.
 * WindowDriver is created in that domain, runs the form on its own STA thread, clicks PLAY and
 * returns the final status text with its colour as hex ARGB. The test-side Play unloads the domain
 * afterwards. L2_SECONDS is set on this test process's environment because the game is started
 * from inside it, and it stays set for later tests.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BradaLor.Tests
{
    public class WindowTests
    {
        // The guard's window runs in an AppDomain based in the client folder, as SYVAVEL_Guard.exe there would.
        private static string Play(Client client, string closeAt = null)
        {
            var domain = AppDomain.CreateDomain("client", null, new AppDomainSetup { ApplicationBase = client.Root });
            try
            {
                // The test assembly is loaded into the new domain by file path. Because
                // WindowDriver derives from MarshalByRefObject, the Play call runs in that domain
                // and only the string result crosses back.
                var window = (WindowDriver)domain.CreateInstanceFromAndUnwrap(new Uri(typeof(WindowDriver).Assembly.CodeBase).LocalPath, typeof(WindowDriver).FullName);
                return window.Play(closeAt);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void PlaySaysTheGameClosedSafely()
        {
            using (var server = new StubServer())
            {
                Environment.SetEnvironmentVariable("L2_SECONDS", "3");
                var client = new Client(server);
                Assert.Equal("Game closed safely.|FF78D094", Play(client));
                Assert.Contains(server.Lines, line => line.Contains(" sequence=2 status=OK "));
            }
        }

        [Fact]
        public void AViolationIsShownInRedReportedAndKillsTheGame()
        {
            using (var server = new StubServer())
            {
                Environment.SetEnvironmentVariable("L2_SECONDS", "60");
                var client = new Client(server);
                // A background thread starts the blocked process only after the game has started,
                // so the violation occurs mid-run while Play blocks this thread.
                var cheat = new Thread(() =>
                {
                    Harness.WaitFor(() => client.Log.Contains("Game started"));
                    Harness.Cheat();
                });
                cheat.Start();
                Assert.Equal("Blocked software is running: cheatengine|FFEE6969", Play(client));
                Assert.Contains(server.Lines, line => line.Contains(" status=BLOCKED_CHEATENGINE_PROCESS "));
                Assert.False(Harness.Alive(client.GamePid));
                // Every process still listed under that name must be dead or a zombie.
                Assert.Empty(System.Diagnostics.Process.GetProcessesByName("cheatengine").Where(process => Harness.Alive(process.Id)));
            }
        }

        [Fact]
        public void ClosingTheWindowKillsTheGame()
        {
            using (var server = new StubServer())
            {
                Environment.SetEnvironmentVariable("L2_SECONDS", "60");
                var client = new Client(server);
                // closeAt matches the status shown while the run is active, so the driver closes
                // the window mid-run; the game must then exit within 5 s.
                Assert.Equal("Protected session active.|FFF5F5F5", Play(client, "Protected session active."));
                Harness.WaitFor(() => !Harness.Alive(client.GamePid), 5);
            }
        }
    }

    public sealed class WindowDriver : MarshalByRefObject
    {
        // Clicks PLAY and returns the status and its colour when the run ends, or closes the window at closeAt.
        public string Play(string closeAt)
        {
            string result = null;
            var thread = new Thread(() =>
            {
                var form = new GuardForm(false, false);
                // The private _play button and _status label are read by reflection through Field.
                var play = (Button)Field(form, "_play");
                var status = (Label)Field(form, "_status");
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (_, __) =>
                {
                    // Keeps polling while PLAY is disabled, unless the status already equals
                    // closeAt. With closeAt null, only PLAY becoming enabled again ends the wait.
                    if (!play.Enabled && status.Text != closeAt) return;
                    timer.Stop();
                    result = status.Text + "|" + status.ForeColor.ToArgb().ToString("X");
                    // Closing the form ends Application.Run, which ends the thread and lets Join
                    // return result.
                    form.Close();
                };
                // The click waits for Shown, so the form's handle and message loop already exist.
                form.Shown += (_, __) =>
                {
                    play.PerformClick();
                    timer.Start();
                };
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment for its message loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        private static object Field(GuardForm form, string name)
        {
            return typeof(GuardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
