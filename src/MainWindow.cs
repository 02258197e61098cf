/*
 * Hosts a local web workspace in a WinForms window. It finds a folder holding the expected
 * scripts, starts Node on a session script there, and reads one JSON line from its standard output
 * naming a loopback pairing URL, which it then shows in WebView2. Startup tries the saved folder,
 * then an environment variable, then the app directory, and falls back to a folder dialog.
 * Navigation and permission requests are limited to the pairing URL's scheme, host and port, kept
 * in allowed, which stays null while disconnected. Closing disposes the view and stops the Node
 * process before the form actually closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AlterDesktop
{
    public sealed class MainWindow : Form
    {
        readonly WebView2 view = new WebView2();
        readonly Label status = new Label();
        readonly MenuStrip menu = new MenuStrip();
        /// <summary>
        /// Folder holding workspace.txt and the WebView2 user data; it is created in the
        /// constructor.
        /// </summary>
        readonly string state;
        /// <summary>
        /// Running Node child process, or null; StopBridge takes ownership of it and clears the
        /// field.
        /// </summary>
        Process bridge;
        /// <summary>
        /// Set only after a pairing URL passes validation, so Reload, Permits and the retry hints
        /// treat null as "not connected".
        /// </summary>
        Uri allowed;
        bool closing;
        bool busy;
        /// <summary>
        /// Window state from before full screen, restored when full screen is left.
        /// </summary>
        FormWindowState previous = FormWindowState.Normal;

        public MainWindow(string statePath)
        {
            state = statePath;
            Directory.CreateDirectory(state);
            Text = "ALTER";
            MinimumSize = new System.Drawing.Size(420, 420);
            Size = new System.Drawing.Size(1180, 800);
            BackColor = System.Drawing.Color.FromArgb(10, 17, 26);
            ForeColor = System.Drawing.Color.White;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var workspace = new ToolStripMenuItem("&Workspace");
            ((ToolStripMenuItem)workspace.DropDownItems.Add("Choose ALTER folder…", null, async (s, e) => await Choose())).ShortcutKeys = Keys.Control | Keys.O;
            ((ToolStripMenuItem)workspace.DropDownItems.Add("Reload", null, (s, e) => { if (allowed != null) view.Reload(); })).ShortcutKeys = Keys.F5;
            ((ToolStripMenuItem)workspace.DropDownItems.Add("Full screen", null, (s, e) => FullScreen())).ShortcutKeys = Keys.F11;
            workspace.DropDownItems.Add("Quit", null, (s, e) => Close());
            menu.Items.Add(workspace);
            MainMenuStrip = menu;

            status.Dock = DockStyle.Fill;
            status.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            status.Font = new System.Drawing.Font("Segoe UI", 12F);
            status.Text = "Opening ALTER…";
            view.Dock = DockStyle.Fill;
            view.Visible = false;
            Controls.Add(view);
            Controls.Add(status);
            Controls.Add(menu);

            // The first candidate folder that passes ValidRoot is connected to; if none passes,
            // the user is asked to pick one.
            Shown += async (s, e) =>
            {
                var last = File.Exists(Config) ? File.ReadAllText(Config).Trim() : "";
                if (!ValidRoot(last)) last = Environment.GetEnvironmentVariable("ALTER_DESKTOP_ROOT");
                if (!ValidRoot(last)) last = AppDomain.CurrentDomain.BaseDirectory;
                if (ValidRoot(last)) await Connect(last); else await Choose();
            };
            // The first close is cancelled so the view and Node process can be shut down
            // asynchronously. Close is then called again, and the closing flag makes that second
            // pass return at once and let the form close.
            FormClosing += async (s, e) =>
            {
                if (closing) return;
                e.Cancel = true;
                closing = true;
                Enabled = false;
                view.Dispose();
                await StopBridge();
                // Mono ignores Close() on a disabled form.
                Enabled = true;
                Close();
            };
        }

        string Config => Path.Combine(state, "workspace.txt");

        /// <summary>
        /// Both scripts/desktop-session.mjs and src/main.mjs must exist; a null, blank or missing
        /// folder is rejected.
        /// </summary>
        static bool ValidRoot(string p) => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p)
            && File.Exists(Path.Combine(p, "scripts", "desktop-session.mjs"))
            && File.Exists(Path.Combine(p, "src", "main.mjs"));

        void FullScreen()
        {
            // A border style of None is what marks the window as full screen here.
            if (FormBorderStyle != FormBorderStyle.None)
            {
                previous = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = previous;
            }
        }

        async Task Choose()
        {
            // Ignored while a connection attempt is running or the window is closing, so two
            // bridges are never started at once.
            if (busy || closing) return;
            using (var dialog = new FolderBrowserDialog { Description = "Choose your existing ALTER checkout", ShowNewFolderButton = false })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    // Cancelling the dialog keeps an existing connection; the hint only replaces
                    // the status text when nothing is connected.
                    if (allowed == null) status.Text = "Use Workspace → Choose ALTER folder to connect.";
                    return;
                }
                if (!ValidRoot(dialog.SelectedPath))
                {
                    MessageBox.Show(this, "Select the folder containing ALTER’s src and scripts directories.");
                    return;
                }
                await Connect(dialog.SelectedPath);
            }
        }

        bool Permits(string value)
        {
            return allowed != null && Uri.TryCreate(value, UriKind.Absolute, out var candidate)
                && candidate.Scheme == allowed.Scheme && candidate.Host == allowed.Host
                && candidate.Port == allowed.Port && candidate.UserInfo.Length == 0;
        }

        async Task Connect(string folder)
        {
            // The old connection is dropped before anything else, so a failure leaves the window
            // in the disconnected state.
            busy = true;
            allowed = null;
            view.Visible = false;
            status.Visible = true;
            status.Text = "Connecting to your local workspace…";
            try
            {
                await StopBridge();
                if (closing) return;
                // WebView2 is set up once; later connections reuse it and its handlers, which read
                // the current allowed value each time.
                if (view.CoreWebView2 == null)
                {
                    var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(state, "WebView"));
                    // Each await can finish after the user started closing, and the form is
                    // disposing the view then, so work stops here.
                    if (closing) return;
                    await view.EnsureCoreWebView2Async(environment);
                    view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                    view.CoreWebView2.Settings.IsWebMessageEnabled = false;
                    view.CoreWebView2.NavigationStarting += (s, e) => { if (!Permits(e.Uri)) e.Cancel = true; };
                    view.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
                    view.CoreWebView2.PermissionRequested += (s, e) =>
                    {
                        // A permission is granted only for pages on the pairing origin and only
                        // when the user triggered the request; all others are denied.
                        if (!Permits(e.Uri) || !e.IsUserInitiated) e.State = CoreWebView2PermissionState.Deny;
                    };
                }
                if (closing) return;
                // Node is looked up only at this fixed Program Files location, not on PATH.
                var node = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
                if (!File.Exists(node)) throw new IOException("Install the supported 64-bit Node 24 runtime.");
                bridge = Process.Start(new ProcessStartInfo(node, "scripts/desktop-session.mjs")
                {
                    WorkingDirectory = folder,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // Standard error is read asynchronously so its pipe keeps draining while only
                // standard output is awaited.
                bridge.BeginErrorReadLine();
                var output = bridge.StandardOutput.ReadLineAsync();
                // Waits up to 30 seconds for the first output line; on timeout the pending read is
                // left behind and an error is raised.
                var completed = await Task.WhenAny(output, Task.Delay(30000));
                if (completed != output) throw new IOException("The local server timed out.");
                if (closing) return;
                var line = await output;
                // End of stream yields null; "{}" then deserializes to a Session with a null url,
                // which fails the check below.
                if (line == null) line = "{}";
                var session = new JavaScriptSerializer().Deserialize<Session>(line);
                if (session == null || !Uri.TryCreate(session.url, UriKind.Absolute, out var url)
                    || url.Host != "127.0.0.1" || url.Scheme != "http" || url.UserInfo.Length != 0
                    || url.AbsolutePath != "/" || !url.Fragment.StartsWith("#pair=", StringComparison.Ordinal))
                    throw new IOException("The local server did not return a pairing link. Check the home gateway and Node version.");
                // The folder is remembered only after a valid link was received, so the next start
                // reconnects to it.
                File.WriteAllText(Config, Path.GetFullPath(folder));
                allowed = url;
                status.Visible = false;
                view.Visible = true;
                view.CoreWebView2.Navigate(url.AbsoluteUri);
            }
            catch (Exception e)
            {
                if (!closing) status.Text = e.Message + "\n\nUse Workspace → Choose ALTER folder to retry.";
            }
            finally
            {
                busy = false;
            }
            // On failure the started process is stopped here; during closing, the FormClosing
            // handler stops it instead.
            if (allowed == null && !closing) await StopBridge();
        }

        async Task StopBridge()
        {
            // The field is cleared before any await, so a later call sees null and cannot stop the
            // same process twice.
            var process = bridge;
            bridge = null;
            if (process == null) return;
            try
            {
                if (!process.HasExited)
                {
                    // Closing standard input signals the script to shut down; it gets 40 seconds
                    // off the UI thread before it is killed.
                    process.StandardInput.Close();
                    await Task.Run(() =>
                    {
                        if (!process.WaitForExit(40000))
                        {
                            process.Kill();
                            process.WaitForExit();
                        }
                    });
                }
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                // The process is disposed even when its state calls throw
                // InvalidOperationException.
                process.Dispose();
            }
        }

        /// <summary>
        /// Shape of the JSON line; the lowercase url property matches the key the serializer reads.
        /// </summary>
        public class Session
        {
            public string url { get; set; }
        }
    }
}
