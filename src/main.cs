/*
 * Entry point that chooses a mode from the command-line switches. An update pass exits with the
 * installer's code. A copy outside the resolved client root relaunches the copy there with the
 * same arguments. A preflight run exits with the runner's code and shows no window. Otherwise the
 * guard window opens and starts one GuardRunner on a background thread. The runner reports through
 * two callbacks that the form moves onto the UI thread, and the runner field acts as a busy flag
 * that is cleared when a run ends and used to stop a run when the window closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BradaLor
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Switches are matched case-insensitively anywhere in args, and the update check comes
            // before root resolution so it runs from wherever this copy lives.
            if (args.Any(value => value.Equals("--apply-update", StringComparison.OrdinalIgnoreCase)))
            {
                // Environment.Exit ends the process, so the following return is not reached.
                Environment.Exit(UpdateInstaller.Run(args));
                return;
            }
            try
            {
                var localRoot = AppDomain.CurrentDomain.BaseDirectory;
                var clientRoot = SyvaVelLauncher.ClientRootLocator.Resolve(localRoot);
                // When this executable is not in the client root, the copy there is started with
                // the same arguments and this process leaves, so only that copy runs the guard.
                if (!SyvaVelLauncher.ClientRootLocator.SameDirectory(clientRoot, localRoot))
                {
                    var guard = Process.Start(SyvaVelLauncher.ClientRootLocator.CreateStartInfo(clientRoot, args));
                    if (guard == null)
                    {
                        throw new IOException("The main SYVAVEL Guard could not be started.");
                    }
                    // In preflight mode the caller receives the other copy's exit code by waiting
                    // on it; otherwise this process returns at once.
                    if (args.Any(value => value.Equals("--preflight", StringComparison.OrdinalIgnoreCase)))
                    {
                        guard.WaitForExit();
                        Environment.Exit(guard.ExitCode);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure while resolving or relaunching is shown to the user and ends the
                // process with exit code 1.
                MessageBox.Show(ex.Message, "SYVAVEL", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
                return;
            }

            if (args.Any(value => value.Equals("--preflight", StringComparison.OrdinalIgnoreCase)))
            {
                // Preflight gets no-op status and finish callbacks and silent set to false, since
                // there is no window to report to.
                var preflight = new GuardRunner(_ => { }, _ => { }, false);
                Environment.Exit(preflight.Preflight());
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var autoPlay = args.Any(value => value.Equals("--autoplay", StringComparison.OrdinalIgnoreCase));
            var silent = args.Any(value => value.Equals("--silent", StringComparison.OrdinalIgnoreCase));
            Application.Run(new GuardForm(autoPlay, silent));
        }
    }

    internal sealed class GuardForm : Form
    {
        private readonly Label _status;
        private readonly Button _play;
        private readonly ProgressBar _progress;
        private readonly bool _silent;
        private GuardRunner _runner;

        public GuardForm(bool autoPlay, bool silent)
        {
            _silent = silent;
            Text = "SYVAVEL Guard";
            ClientSize = new Size(500, 230);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(25, 27, 31);
            ForeColor = Color.WhiteSmoke;
            Font = new Font("Segoe UI", 9F);

            var title = new Label { Text = "SYVAVEL Guard", AutoSize = true, Location = new Point(28, 24), ForeColor = Color.FromArgb(224, 185, 88), Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold) };
            var version = new Label { Text = "SYVAVEL-PROD-20260907-10", AutoSize = true, Location = new Point(31, 72), ForeColor = Color.FromArgb(170, 174, 182) };
            _status = new Label { Text = "Ready to verify client.", Location = new Point(31, 111), Size = new Size(438, 24), AutoEllipsis = true };
            _progress = new ProgressBar { Location = new Point(31, 139), Size = new Size(438, 7), Style = ProgressBarStyle.Continuous };
            _play = new Button { Text = "PLAY", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(48, 51, 58), ForeColor = Color.White, Location = new Point(338, 168), Size = new Size(131, 36) };
            _play.FlatAppearance.BorderColor = Color.FromArgb(224, 185, 88);
            _play.Click += PlayClick;
            Controls.Add(title);
            Controls.Add(version);
            Controls.Add(_status);
            Controls.Add(_progress);
            Controls.Add(_play);
            FormClosing += GuardFormClosing;
            // A silent window is transparent, minimized and off the taskbar from construction so
            // it does not flash, and it is hidden once shown.
            if (_silent)
            {
                ShowInTaskbar = false;
                Opacity = 0;
                WindowState = FormWindowState.Minimized;
            }
            Shown += (_, __) =>
            {
                if (_silent)
                {
                    Hide();
                }
                if (autoPlay)
                {
                    // BeginInvoke defers StartGame until the Shown handler has returned, so the
                    // run starts after the window is up.
                    BeginInvoke(new Action(StartGame));
                }
            };
        }

        private void PlayClick(object sender, EventArgs e)
        {
            StartGame();
        }

        private void StartGame()
        {
            // Only one run is allowed at a time, because the field stays set until Finished clears
            // it, so repeated clicks or autoplay do nothing.
            if (_runner != null) return;
            _play.Enabled = false;
            _progress.Style = ProgressBarStyle.Marquee;
            _runner = new GuardRunner(SetStatus, Finished, _silent);
            // As a background thread, a run still in progress does not keep the process alive
            // after the message loop ends.
            new Thread(_runner.Run) { Name = "SYVAVEL-Guard", IsBackground = true }.Start();
        }

        private void SetStatus(string value)
        {
            // Callbacks arrive from the runner thread, so they are dropped after disposal and
            // otherwise re-posted to the UI thread.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(SetStatus), value);
                return;
            }
            _status.Text = value;
        }

        private void Finished(string error)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Finished), error);
                return;
            }
            // A null error means success. In silent mode only an error is shown, and closing the
            // form ends Application.Run.
            if (_silent)
            {
                if (error != null)
                {
                    MessageBox.Show(error, "SYVAVEL Guard", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Close();
                return;
            }
            _progress.Style = ProgressBarStyle.Continuous;
            // Success fills the bar to 100 with green text, while an error empties it and shows
            // the message in red.
            _progress.Value = error == null ? 100 : 0;
            _status.ForeColor = error == null ? Color.FromArgb(120, 208, 148) : Color.FromArgb(238, 105, 105);
            _status.Text = error == null ? "Game closed safely." : error;
            // Clearing the runner lets StartGame begin another run.
            _runner = null;
            _play.Enabled = true;
        }

        private void GuardFormClosing(object sender, FormClosingEventArgs e)
        {
            // In silent mode Finished closes the form without clearing the runner, so Stop is also
            // called after a finished run.
            if (_runner != null) _runner.Stop();
        }
    }
}
