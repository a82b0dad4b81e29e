/*
 * Downloads a signed release into a fresh workspace folder, checks it, and starts its full setup
 * elevated, while a small window shows progress. Main creates the window, and once the window is
 * shown it runs Prepare and then Install on a pool thread. Progress text and the final close are
 * posted back to the UI thread through BeginInvoke. The worker writes code and message, and Main
 * reads them only after Application.Run returns. A Refusal becomes the exit code and an error box.
 * Cancelling by closing the window leaves the code at 1 with no message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace CyvaRix.WebSetup
{
    // The start: a small window shows the download's progress while Prepare and Install fetch,
    // check and hand over the release. A refusal ends in its message and its code.
    static class Program
    {
        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            // The close handler and the worker share this token; it is the only way the window
            // reaches the download.
            CancellationTokenSource cancel = new CancellationTokenSource();
            Label status = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Connecting to CyvaRix..."
            };
            Form window = new Form
            {
                Text = "CyvaRix Setup",
                ClientSize = new Size(360, 90),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterScreen
            };
            window.Controls.Add(status);
            // Starts at 1, so a cancelled run exits with 1; success sets 0 and a Refusal sets its
            // own code.
            int code = 1;
            string message = null;
            bool finished = false;
            // Closing cancels the download, but the window stays until the work has stopped, so
            // the setup never starts after the user closed it.
            window.FormClosing += (sender, e) =>
            {
                // The later close comes from the worker's posted delegate after finished is true,
                // so this handler lets that one through.
                if (!finished) { cancel.Cancel(); e.Cancel = true; }
            };
            window.Shown += delegate
            {
                // Runs off the UI thread so the message loop keeps painting and handling the close
                // while the download blocks.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        string dir = Prepare();
                        // The callback runs on the worker thread, so the label change is posted to
                        // the thread that owns it.
                        Install(dir, new WindowsUpdateTransport(UpdateAuthority.Origin), cancel.Token,
                            text => window.BeginInvoke((MethodInvoker)delegate { status.Text = text; }));
                        code = 0;
                    }
                    catch (Refusal refusal) { code = refusal.Code; message = refusal.Message; }
                    catch (OperationCanceledException) { }
                    // This runs for success, refusal and cancellation alike; finished is set on
                    // the UI thread just before Close, so the close handler allows it.
                    window.BeginInvoke((MethodInvoker)delegate { finished = true; window.Close(); });
                });
            };
            Application.Run(window);
            // Shown only after the window is gone, and only when a Refusal supplied a message.
            if (message != null)
                MessageBox.Show(message, "CyvaRix Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return code;
        }

        // Sweeps old workspaces, checks that setup may run, and makes this run's workspace.
        internal static string Prepare()
        {
            string root = Workspace.Root();
            Workspace.SweepStale(root);
            // Both refusals come before any workspace is created, so nothing is left to clean up.
            if (!UpdateAuthority.Configured)
                throw new Refusal(71,
                    "Update settings are unavailable. Download setup again from CyvaRix.");
            if (!UpdateAuthority.NetworkAllowed(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                throw new Refusal(73,
                    "Network access is turned off by policy, so setup cannot download CyvaRix.");
            // The "N" format gives 32 hex digits without hyphens after the shared prefix.
            string dir = Path.Combine(root, Workspace.Prefix + Guid.NewGuid().ToString("N"));
            Workspace.Create(dir);
            return dir;
        }

        // Downloads and checks the release into dir, then starts its full setup elevated. Until
        // the setup has started, a failure removes the workspace.
        internal static void Install(string dir, IUpdateTransport transport, CancellationToken cancel,
            Action<string> progress)
        {
            // Stays null until Process.Start returns; the catch filter below uses it to tell
            // whether the workspace still belongs to this run.
            Process child = null;
            try
            {
                Download(dir, transport, cancel, progress);
                string setup = Path.Combine(dir, "CyvaRixSetup.exe");
                // Per the tests, this throws InvalidDataException for a hard-linked file or a path
                // through a symbolic link.
                UpdateAuthority.Plain(setup);
                // Held open with FileShare.Read, so the checked file cannot change before it runs.
                using (FileStream file = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Checks the signature through the open handle; the tests expect Refusal 71
                    // for unsigned, altered or wrong-profile files.
                    Trust.Require(setup, file.SafeFileHandle, "setup");
                    // Last cancellation point; once the handoff begins, closing the window no
                    // longer stops the start.
                    cancel.ThrowIfCancellationRequested();
                    Workspace.PrepareHandoff(dir);
                    child = Process.Start(new ProcessStartInfo(setup)
                    {
                        Verb = "runas",
                        UseShellExecute = true,
                        WorkingDirectory = dir
                    });
                    // Records the child in the workspace marker ("child|…" per the tests), so a
                    // later sweep can tell whether the run is still live.
                    Workspace.BindChild(dir, child);
                }
            }
            catch (Exception) when (child == null)
            {
                Workspace.Remove(dir);
                throw;
            }
        }

        static void Download(string dir, IUpdateTransport transport, CancellationToken cancel,
            Action<string> progress)
        {
            try
            {
                // The maximum of 262144 bytes caps the manifest download; no progress is shown for
                // it.
                MemoryStream manifest = new MemoryStream();
                transport.Get(UpdateAuthority.Channel + "/" + UpdateAuthority.Platform + "/manifest.json",
                    manifest, 262144, cancel, count => { });
                // Verified against the built-in RSA key at the current Unix time; false means an
                // expired manifest is refused.
                UpdateRelease release = UpdateAuthority.Read(manifest.ToArray(),
                    UpdateAuthority.ManifestRsaXml, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), false);
                string id = UpdateAuthority.ArtifactId(release);
                long total = 0, done = 0;
                // The total is summed first so every progress line can read "done of total".
                foreach (UpdateMember member in release.members) total += member.bytes;
                foreach (UpdateMember member in release.members)
                {
                    cancel.ThrowIfCancellationRequested();
                    string path = Path.Combine(dir, member.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // CreateNew fails on an existing file, and that IOException ends as Refusal
                    // 74.
                    using (FileStream file = new FileStream(path, FileMode.CreateNew))
                        transport.Get(id + "/" + member.path, file, member.bytes, cancel, count =>
                            progress(UpdateAuthority.Size(done + count) + " of " + UpdateAuthority.Size(total)));
                    // Reads the file back from disk and compares its length and SHA-256 text with
                    // the manifest; any mismatch becomes Refusal 74.
                    byte[] bytes = File.ReadAllBytes(path);
                    if (bytes.Length != member.bytes || UpdateAuthority.Hash(bytes) != member.sha256)
                        throw new InvalidDataException();
                    done += member.bytes;
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException || e is WebException)
            {
                // An abort by the window's close shows up as a failed request.
                cancel.ThrowIfCancellationRequested();
                // Only these three exception types become code 74; a manifest that fails Read also
                // lands here.
                throw new Refusal(74,
                    "The download failed or could not be checked. Check the connection and run setup again.");
            }
        }
    }
}
