/*
 * Launches a desktop window around a local web app that a background worker process serves. Main
 * registers a per-user URL protocol, checks any link argument and writes it to a handoff JSON
 * file, and allows one window per user through a named mutex. It also runs a setup script when
 * bundled components are missing, then runs PodcastWindow. The window starts the worker, waits for
 * it to write a session file holding its URL and token, and loads that URL in a locked-down
 * WebView2. Closing goes through the worker's HTTP API, and a timer closes the window once the
 * worker process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class DesktopProgram
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        string executable = Application.ExecutablePath;
        // Rewrites the per-user protocol registration on every launch, so the open command points
        // at the executable now running; %1 passes the whole link as the single argument checked
        // below.
        using (var protocol = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\podcastusb"))
        {
            protocol.SetValue("", "URL:Podcast USB");
            protocol.SetValue("URL Protocol", "");
            using (var command = protocol.CreateSubKey("shell\\open\\command"))
            {
                command.SetValue("", "\"" + executable + "\" \"%1\"");
            }
        }
        // Exactly one argument is treated as a protocol link; any other count skips link handling
        // and just opens or focuses the window.
        if (args.Length == 1)
        {
            Uri link;
            // The link must parse as absolute, use the podcastusb scheme with host audiobook, and
            // be at most 4096 characters. Anything else exits with code 1 before the mutex or
            // window is touched.
            if (!Uri.TryCreate(args[0], UriKind.Absolute, out link) || link.Scheme != "podcastusb" || link.Host != "audiobook" || args[0].Length > 4096)
            {
                return 1;
            }
            var values = HttpUtility.ParseQueryString(link.Query);
            Uri server;
            // The server parameter must be a plain http or https address with no user info, query
            // or fragment, and id must be 1 to 200 characters. A missing server gives null, which
            // TryCreate rejects.
            if (!Uri.TryCreate(values["server"], UriKind.Absolute, out server) || (server.Scheme != "https" && server.Scheme != "http") || !string.IsNullOrEmpty(server.UserInfo) || !string.IsNullOrEmpty(server.Query) || !string.IsNullOrEmpty(server.Fragment) || string.IsNullOrEmpty(values["id"]) || values["id"].Length > 200)
            {
                return 1;
            }
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PodcastUSB");
            Directory.CreateDirectory(data);
            var json = new JavaScriptSerializer();
            File.WriteAllText(Path.Combine(data, "book-handoff.json"), json.Serialize(new Dictionary<string, string> { { "server", server.AbsoluteUri.TrimEnd('/') }, { "item", values["id"] } }));
        }

        bool first;
        // The mutex name is scoped to the session and the user name; first is false when another
        // process already holds it.
        using (var instance = new Mutex(true, "Local\\PodcastUSB.Desktop." + Environment.UserName, out first))
        {
            if (!first)
            {
                // Focuses the first other process with this name that has a main window, then
                // exits with 0 whether or not one was found.
                foreach (var existing in Process.GetProcessesByName("Podcast USB"))
                {
                    if (existing.Id != Process.GetCurrentProcess().Id && existing.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(existing.MainWindowHandle, 9);
                        SetForegroundWindow(existing.MainWindowHandle);
                        break;
                    }
                }
                return 0;
            }
            try
            {
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var root = AppDomain.CurrentDomain.BaseDirectory;
                // Setup counts as ready only when the runtime, both tools and the
                // desktop-ready.json marker all exist under the application folder.
                if (!SetupReady(root))
                {
                    var startSetup = new ProcessStartInfo
                    {
                        FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"),
                        Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(root, "Setup.ps1") + "\" -NoLaunch",
                        WorkingDirectory = root,
                        UseShellExecute = false
                    };
                    // Blocks until the script exits, then requires both a zero exit code and a
                    // fresh readiness check.
                    var setup = Process.Start(startSetup);
                    setup.WaitForExit();
                    if (setup.ExitCode != 0 || !SetupReady(root))
                    {
                        MessageBox.Show("First-time setup could not finish. Run Setup Podcast USB.cmd in the extracted folder and keep its error message.", "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 1;
                    }
                }
                Application.Run(new PodcastWindow(root));
                return 0;
            }
            catch (Exception)
            {
                // Any exception thrown from the setup steps or out of Application.Run ends here
                // with exit code 1.
                MessageBox.Show("Podcast USB could not open. Run Setup Podcast USB.cmd in the extracted folder to check its components.", "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    private static bool SetupReady(string root)
    {
        return File.Exists(Path.Combine(root, "runtime\\pythonw.exe")) && File.Exists(Path.Combine(root, "tools\\ffmpeg.exe")) && File.Exists(Path.Combine(root, "tools\\ffprobe.exe")) && File.Exists(Path.Combine(root, "desktop-ready.json"));
    }
}

/// <summary>
/// Hosts the worker's web UI and owns the worker process. Every close is deferred in ClosingWindow
/// until allowClose is set, which happens only after the worker has exited or startup has failed.
/// </summary>
internal sealed class PodcastWindow : Form
{
    private readonly string root;
    private readonly string data;
    private readonly WebView2 view;
    private readonly Label loading;
    private readonly System.Net.Http.HttpClient client;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly System.Windows.Forms.Timer monitor = new System.Windows.Forms.Timer();
    private Process worker;
    /// <summary>
    /// Base URL of the worker (scheme, host, port and a trailing slash). It stays null until a
    /// valid session is found, and ClosingWindow uses that to tell a starting app from a running
    /// one.
    /// </summary>
    private Uri address;
    private string token;
    /// <summary>
    /// ready is set on the first successful page load and, together with failed, decides whether a
    /// worker exit is reported as unexpected. closeRequested stays true once the worker has
    /// accepted a close request.
    /// </summary>
    private bool ready;
    private bool allowClose;
    private bool checkingClose;
    private bool everNavigated;
    private bool failed;
    private bool closeRequested;

    public PodcastWindow(string appRoot)
    {
        root = appRoot;
        data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PodcastUSB");
        Directory.CreateDirectory(data);
        Text = "Podcast USB";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1440, 1000);
        MinimumSize = new System.Drawing.Size(960, 720);
        BackColor = System.Drawing.Color.FromArgb(12, 21, 25);
        string icon = Path.Combine(root, "Podcast USB.ico");
        if (File.Exists(icon)) Icon = new System.Drawing.Icon(icon);
        loading = new Label { Dock = DockStyle.Fill, Text = "Opening Podcast USB…", ForeColor = System.Drawing.Color.FromArgb(144, 231, 191), TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = new System.Drawing.Font("Segoe UI", 18) };
        // The view is added first and the label second; both fill the form, and the label covers
        // the hidden view until the first page load succeeds.
        view = new WebView2 { Dock = DockStyle.Fill, Visible = false, DefaultBackgroundColor = BackColor };
        Controls.Add(view);
        Controls.Add(loading);
        // The proxy is disabled because every request goes to the loopback address. The 4-second
        // timeout bounds close-time status checks.
        client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseProxy = false });
        client.Timeout = TimeSpan.FromSeconds(4);
        // Starts the worker after the form is first shown, so the loading label is on screen while
        // it waits.
        Shown += async (s, e) => await StartWorker();
        FormClosing += ClosingWindow;
        FormClosed += (s, e) => { monitor.Stop(); client.Dispose(); view.Dispose(); };
        monitor.Interval = 800;
        // Polls the worker every 800 ms and closes the window once the worker has exited. A
        // nonzero exit is reported only if the page had loaded and startup had not already failed.
        monitor.Tick += (s, e) =>
        {
            if (worker != null && worker.HasExited)
            {
                monitor.Stop();
                allowClose = true;
                if (ready && !failed && worker.ExitCode != 0) MessageBox.Show(this, "The background program stopped unexpectedly. Open Podcast USB again; any interrupted USB update will be checked on the next scan.", "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        };
    }

    private async System.Threading.Tasks.Task StartWorker()
    {
        try
        {
            // --parent-pid passes this process's id to app.py.
            var start = new ProcessStartInfo
            {
                FileName = Path.Combine(root, "runtime\\pythonw.exe"),
                Arguments = "\"" + Path.Combine(root, "app.py") + "\" --desktop --no-browser --parent-pid=" + Process.GetCurrentProcess().Id,
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            worker = Process.Start(start);
            string sessionPath = Path.Combine(data, "session.json");
            Dictionary<string, object> session = null;
            // Polls up to 150 times with 200 ms pauses, roughly 30 seconds, and stops early if the
            // worker exits. Only a session whose pid matches this worker is accepted, so a file
            // left by an earlier run is ignored.
            for (int attempt = 0; attempt < 150; attempt++)
            {
                if (worker.HasExited) break;
                if (File.Exists(sessionPath))
                {
                    try
                    {
                        // Read and parse errors are retried on the next attempt, since the file
                        // may be mid-write; the serializer reports malformed JSON as
                        // ArgumentException.
                        var candidate = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(sessionPath));
                        if (candidate != null && candidate.ContainsKey("pid") && Convert.ToInt32(candidate["pid"]) == worker.Id)
                        {
                            session = candidate;
                            break;
                        }
                    }
                    catch (IOException) { }
                    catch (ArgumentException) { }
                }
                await System.Threading.Tasks.Task.Delay(200);
            }
            if (session == null)
            {
                throw new InvalidOperationException("The background program did not start. If the older browser edition is open, use Quit program there, then open this desktop edition again.");
            }
            var full = new Uri(Convert.ToString(session["url"]));
            // The fragment length includes the '#', so the token must be at least 19 characters.
            if (full.Scheme != Uri.UriSchemeHttp || full.Host != "127.0.0.1" || full.Fragment.Length < 20)
            {
                throw new InvalidOperationException("The local app session is invalid. Close and reopen Podcast USB.");
            }
            address = new Uri(full.GetLeftPart(UriPartial.Authority) + "/");
            token = full.Fragment.Substring(1);
            client.DefaultRequestHeaders.Add("X-App-Token", token);

            // The WebView2 profile lives in its own folder under the per-user data folder.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "DesktopWebView"));
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // Pop-up windows are swallowed, and any navigation whose scheme, host or port differs
            // from address is cancelled, so the view stays on the local app.
            view.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
            view.CoreWebView2.NavigationStarting += (s, e) =>
            {
                Uri target;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || target.Scheme != address.Scheme || target.Host != address.Host || target.Port != address.Port) e.Cancel = true;
            };
            view.CoreWebView2.NavigationCompleted += (s, e) =>
            {
                // A failure before any successful load leaves the label up with an error text.
                // Later failures are ignored, so the current page stays visible.
                if (!e.IsSuccess && !everNavigated)
                {
                    loading.Text = "The app window could not load. Close and reopen Podcast USB.";
                    return;
                }
                if (e.IsSuccess)
                {
                    everNavigated = true;
                    ready = true;
                    loading.Visible = false;
                    view.Visible = true;
                    view.BringToFront();
                }
            };
            // The exit monitor starts before the first navigation, so a worker crash during page
            // load still closes the window.
            monitor.Start();
            view.CoreWebView2.Navigate(full.AbsoluteUri);
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages thrown above are shown as they are; other errors
            // get a generic runtime hint. Setting failed keeps the monitor from adding a second
            // message.
            failed = true;
            string message = ex is InvalidOperationException ? ex.Message : "The desktop window could not start. Run Setup Podcast USB.cmd to check the Microsoft WebView2 runtime.";
            MessageBox.Show(this, message, "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // If the session was read, the worker is asked to quit, ignoring any error, before the
            // window closes.
            if (address != null)
            {
                try { await client.PostAsync(new Uri(address, "api/quit"), new System.Net.Http.StringContent("{}", System.Text.Encoding.UTF8, "application/json")); }
                catch (Exception) { }
            }
            allowClose = true;
            Close();
        }
    }

    /// <summary>
    /// Shows a modal prompt whose result ClosingWindow maps as follows: Cancel keeps running, No
    /// means finish then close, and Yes means cancel and close. Enter and Escape both choose Keep
    /// running.
    /// </summary>
    private DialogResult ConfirmActiveClose(Dictionary<string, object> status)
    {
        using (var prompt = new Form())
        using (var timer = new System.Windows.Forms.Timer())
        {
            prompt.Text = "Close Podcast USB?";
            prompt.StartPosition = FormStartPosition.CenterParent;
            prompt.ClientSize = new System.Drawing.Size(740, 400);
            prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
            prompt.MaximizeBox = false;
            prompt.MinimizeBox = false;
            prompt.ShowInTaskbar = false;
            prompt.Font = new System.Drawing.Font("Segoe UI", 10F);
            prompt.AutoScaleMode = AutoScaleMode.Dpi;
            var info = new Label { Location = new System.Drawing.Point(22, 18), Size = new System.Drawing.Size(694, 310), AutoEllipsis = true };
            var keep = new Button { Text = "Keep running", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(22, 346), Size = new System.Drawing.Size(170, 34) };
            var finish = new Button { Text = "Finish then close", DialogResult = DialogResult.No, Location = new System.Drawing.Point(278, 346), Size = new System.Drawing.Size(200, 34) };
            var cancel = new Button { Text = "Cancel && close", DialogResult = DialogResult.Yes, Location = new System.Drawing.Point(492, 346), Size = new System.Drawing.Size(224, 34) };
            // Refreshes the text and buttons from a status snapshot. When busy turns false, the
            // finish button reads Close now but still returns No.
            Action<Dictionary<string, object>> update = current =>
            {
                info.Text = CloseInformation(current);
                cancel.Enabled = current.ContainsKey("can_cancel") && Convert.ToBoolean(current["can_cancel"]);
                finish.Text = Convert.ToBoolean(current["busy"]) ? "Finish then close" : "Close now";
            };
            update(status);
            prompt.Controls.AddRange(new Control[] { info, keep, finish, cancel });
            prompt.AcceptButton = keep;
            prompt.CancelButton = keep;
            // Status is polled each second while the prompt is open. The fetching flag skips ticks
            // while a request is still pending, which can last up to the 4-second client timeout,
            // and fetch errors leave the last text in place.
            bool fetching = false;
            timer.Interval = 1000;
            timer.Tick += async (s, e) =>
            {
                if (fetching) return;
                fetching = true;
                try
                {
                    var current = json.Deserialize<Dictionary<string, object>>(await client.GetStringAsync(new Uri(address, "api/status")));
                    if (!prompt.IsDisposed) update(current);
                }
                catch (Exception) { }
                finally { fetching = false; }
            };
            timer.Start();
            // ShowDialog blocks here until a button or Escape closes the prompt.
            var result = prompt.ShowDialog(this);
            timer.Stop();
            return result;
        }
    }

    /// <summary>
    /// Turns a seconds value into words: null, NaN and infinity read as still estimating, and zero
    /// or less as finished. Examples: 45.2 gives about 46 seconds, 3599 gives about 60 minutes, and
    /// 4000 rounds up to 67 minutes, giving about 1 hours 7 minutes.
    /// </summary>
    private static string Estimate(object value)
    {
        if (value == null) return "still estimating";
        double seconds = Convert.ToDouble(value);
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "still estimating";
        if (seconds <= 0) return "finished";
        if (seconds < 60) return "about " + Math.Ceiling(seconds).ToString() + " seconds";
        if (seconds < 3600) return "about " + Math.Ceiling(seconds / 60).ToString() + " minutes";
        return "about " + Math.Floor(Math.Ceiling(seconds / 60) / 60).ToString() + " hours " + (Math.Ceiling(seconds / 60) % 60).ToString() + " minutes";
    }

    /// <summary>
    /// Builds the prompt text from the status dictionary. busy must be present; when busy, message
    /// is also read directly, and kind too unless committing is true. All other keys are optional.
    /// </summary>
    private static string CloseInformation(Dictionary<string, object> status)
    {
        if (!Convert.ToBoolean(status["busy"])) return "The task has finished. It is safe to close Podcast USB.";
        var message = new System.Text.StringBuilder();
        message.Append("Something is still running.\r\n\r\n");
        message.AppendLine(Convert.ToString(status["message"]));
        object downloadEta = null, processingEta = null, processingTitle = null, committing = null;
        status.TryGetValue("download_eta", out downloadEta);
        status.TryGetValue("processing_eta", out processingEta);
        status.TryGetValue("processing_title", out processingTitle);
        status.TryGetValue("committing", out committing);
        message.AppendLine();
        object transferValue;
        if (status.TryGetValue("transfer", out transferValue) && transferValue is Dictionary<string, object>)
        {
            var transfer = (Dictionary<string, object>)transferValue;
            object eta = null, percent = null;
            transfer.TryGetValue("batch_eta", out eta);
            transfer.TryGetValue("batch_percent", out percent);
            // A missing batch_percent converts to 0, so the line reads 0%. A transfer value that
            // is not a nested dictionary skips this line.
            message.AppendLine("USB update: " + Math.Round(Convert.ToDouble(percent)).ToString() + "% — " + Estimate(eta) + " remaining.");
        }
        // While the final commit runs, the overall and queue estimates are left out and a notice
        // replaces the closing guidance.
        if (committing == null || !Convert.ToBoolean(committing))
        {
            object totalEta = null, queueEta = null;
            status.TryGetValue("preparation_eta", out totalEta);
            status.TryGetValue("processing_queue_eta", out queueEta);
            message.AppendLine("Whole preparation remaining: " + Estimate(totalEta) + ".");
            message.AppendLine("All audio processing remaining: " + Estimate(queueEta) + ".");
        }
        // The downloads line appears only for a positive estimate.
        if (downloadEta != null && Convert.ToDouble(downloadEta) > 0) message.AppendLine("Downloads remaining: " + Estimate(downloadEta) + ".");
        if (!string.IsNullOrEmpty(Convert.ToString(processingTitle))) message.AppendLine("Current audio task: " + Estimate(processingEta) + " remaining.");
        if (committing != null && Convert.ToBoolean(committing)) message.AppendLine("The final USB update is finishing.\r\nIt must finish safely before the program closes.");
        else
        {
            if (Convert.ToString(status["kind"]) == "prepare") message.AppendLine("More episodes may still need processing; USB copying follows.");
            else message.AppendLine("Overall finish time: still estimating.");
            message.AppendLine();
            message.AppendLine("Finish then close completes the work and closes automatically.");
            // The cancel hint appears only when can_cancel is true, matching the enabled state of
            // the Cancel & close button.
            if (status.ContainsKey("can_cancel") && Convert.ToBoolean(status["can_cancel"]))
                message.AppendLine("Cancel & close stops preparation. The USB stays unchanged; downloads are kept for retry.");
        }
        return message.ToString();
    }

    /// <summary>
    /// Cancels every close until allowClose is set, then negotiates with the worker: a busy worker
    /// gets the prompt and a close request, and an idle one gets a quit followed by a short wait
    /// for its exit. e.Cancel is set before the first await because the closing event reads it as
    /// soon as this handler yields.
    /// </summary>
    private async void ClosingWindow(object sender, FormClosingEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        // checkingClose drops repeat close attempts while one is in progress. After a close
        // request has been accepted, the user is only told to wait.
        if (checkingClose) return;
        if (closeRequested)
        {
            MessageBox.Show(this, "The program will close automatically when the current task has stopped or finished safely.", "Closing Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Before the session is read there is no address to query.
        if (!ready && address == null)
        {
            MessageBox.Show(this, "The app is still starting. Please wait a moment.", "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        checkingClose = true;
        // The monitor is paused during the check so it cannot close the window mid-dialog; the
        // finally block restarts it unless closing was allowed.
        monitor.Stop();
        try
        {
            var current = json.Deserialize<Dictionary<string, object>>(await client.GetStringAsync(new Uri(address, "api/status")));
            if (Convert.ToBoolean(current["busy"]))
            {
                var choice = ConfirmActiveClose(current);
                // Keep running returns without sending a request; Yes sends mode cancel and No
                // sends mode finish.
                if (choice == DialogResult.Cancel) return;
                var payload = new System.Net.Http.StringContent(json.Serialize(new Dictionary<string, string> { { "mode", choice == DialogResult.Yes ? "cancel" : "finish" } }), System.Text.Encoding.UTF8, "application/json");
                var closeResponse = await client.PostAsync(new Uri(address, "api/request-close"), payload);
                if (!closeResponse.IsSuccessStatusCode)
                {
                    var response = json.Deserialize<Dictionary<string, object>>(await closeResponse.Content.ReadAsStringAsync());
                    MessageBox.Show(this, Convert.ToString(response["error"]), "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Once the request is accepted, the view is disabled and the title shows the
                // chosen mode; the monitor then closes the window when the worker exits.
                closeRequested = true;
                view.Enabled = false;
                Text = choice == DialogResult.Yes ? "Podcast USB — cancelling and closing…" : "Podcast USB — will close when finished";
                return;
            }
            var quitResponse = await client.PostAsync(new Uri(address, "api/quit"), new System.Net.Http.StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
            // A refused quit is reported to the user as a running task.
            if (!quitResponse.IsSuccessStatusCode)
            {
                MessageBox.Show(this, "A task is running. Let it finish before closing the app.", "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Waits up to 30 × 100 ms, about 3 seconds, for the worker to exit before allowing the
            // close.
            for (int attempt = 0; attempt < 30 && !worker.HasExited; attempt++) await System.Threading.Tasks.Task.Delay(100);
            if (!worker.HasExited)
            {
                MessageBox.Show(this, "Podcast USB is finishing its shutdown. Please try closing again in a moment.", "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            allowClose = true;
            Close();
        }
        catch (Exception)
        {
            // A failed request, such as a timeout or a refused connection, closes the window only
            // if the worker has already exited; otherwise the window stays open.
            if (worker != null && worker.HasExited)
            {
                allowClose = true;
                Close();
                return;
            }
            MessageBox.Show(this, "The background program is not responding. Please leave the app open for now so any active USB task can finish.", "Podcast USB", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            checkingClose = false;
            if (!allowClose && !IsDisposed) monitor.Start();
        }
    }
}
