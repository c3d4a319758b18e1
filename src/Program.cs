/*
 * Runs a local Python agent as a hidden child process and keeps a Windows tray icon for it while
 * it lives. A named mutex lets only the first launch start the agent; any later launch just opens
 * the browser dashboard and returns. The tray context checks the bundled files, starts the
 * process, and polls a health endpoint in the background so the dashboard opens once the server
 * answers. A one-minute timer then polls a reminders endpoint and shows any text as a balloon tip.
 * Every exit path, whether the menu, a failed start or the agent dying, ends in ExitThreadCore,
 * which stops the timer, removes the icon and kills the process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ContactHarborLauncher
{
    static class Program
    {
        /// <summary>
        /// The health and reminder URLs repeat this host and port as separate literals, so a port
        /// change must be made in all three places.
        /// </summary>
        const string DashboardUrl = "http://127.0.0.1:8775/";
        internal const string ProductName = "Contact Harbor";
        /// <summary>
        /// Held in a static field and kept alive after Application.Run, so the mutex is not
        /// collected and its name stays claimed while the tray runs.
        /// </summary>
        static Mutex singleInstance;

        [STAThread]
        static void Main()
        {
            bool createdNew;
            // createdNew comes back false when another process already owns this name.
            singleInstance = new Mutex(true, @"ContactHarbor-5D5430A4-90D8-4C99-8F1E-8A8BE236B987", out createdNew);
            if (!createdNew)
            {
                // A second launch starts nothing and only reopens the dashboard served by the
                // first instance.
                OpenDashboard();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AgentApplicationContext context = new AgentApplicationContext();
            // The constructor may already have called ExitThread after missing files or a failed
            // start; in that case the message loop is skipped.
            if (!context.IsExiting) Application.Run(context);
            GC.KeepAlive(singleInstance);
        }

        internal static void OpenDashboard()
        {
            try
            {
                // Shell execution hands the URL to the default browser; a plain process start
                // could not run a URL.
                Process.Start(new ProcessStartInfo(DashboardUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("The dashboard could not be opened.\n\n" + ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    sealed class AgentApplicationContext : ApplicationContext
    {
        readonly NotifyIcon trayIcon;
        Process agentProcess;
        System.Windows.Forms.Timer reminderTimer;
        /// <summary>
        /// Set only in ExitThreadCore; the polling loop, the timer and the Exited handler read it
        /// to tell a deliberate shutdown from a crash.
        /// </summary>
        bool requestedExit;

        internal bool IsExiting
        {
            get { return requestedExit; }
        }

        internal AgentApplicationContext()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string runtimePython = Path.Combine(root, "runtime", "pythonw.exe");
            string application = Path.Combine(root, "app", "app.py");
            if (!File.Exists(runtimePython) || !File.Exists(application))
            {
                MessageBox.Show("The application files are incomplete. Keep Contact Harbor.exe, the app folder and the runtime folder together.", Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning here leaves the tray icon, process and timer null, which is why
                // ExitThreadCore checks each one.
                ExitThread();
                return;
            }

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open dashboard", null, delegate { Program.OpenDashboard(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit Contact Harbor", null, delegate { ExitThread(); });

            trayIcon = new NotifyIcon();
            trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            trayIcon.Text = "Contact Harbor - running";
            trayIcon.ContextMenuStrip = menu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate { Program.OpenDashboard(); };

            Directory.CreateDirectory(Path.Combine(root, "app", "data"));
            agentProcess = new Process();
            agentProcess.StartInfo = new ProcessStartInfo();
            agentProcess.StartInfo.FileName = runtimePython;
            agentProcess.StartInfo.Arguments = "\"" + application + "\"";
            agentProcess.StartInfo.WorkingDirectory = Path.Combine(root, "app");
            agentProcess.StartInfo.UseShellExecute = false;
            agentProcess.StartInfo.CreateNoWindow = true;
            // Keeps Python from writing bytecode cache files into the app folder.
            agentProcess.StartInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
            agentProcess.EnableRaisingEvents = true;
            agentProcess.Exited += AgentProcessExited;
            // Raises Exited on the UI thread, which owns the tray icon and the message loop.
            agentProcess.SynchronizingObject = menu;

            try
            {
                agentProcess.Start();
                trayIcon.ShowBalloonTip(2500, Program.ProductName, "Contact Harbor is running locally. Double-click the tray icon to reopen it.", ToolTipIcon.Info);
                // Polling runs on a pool thread so the constructor can return and the message loop
                // can start.
                ThreadPool.QueueUserWorkItem(delegate { OpenDashboardWhenReady(); });
                reminderTimer = new System.Windows.Forms.Timer();
                // 60000 ms, so one reminder check per minute; a Forms timer ticks on the UI thread
                // that owns the tray icon.
                reminderTimer.Interval = 60000;
                reminderTimer.Tick += delegate { CheckDueReminder(); };
                reminderTimer.Start();
            }
            catch (Exception ex)
            {
                trayIcon.Visible = false;
                MessageBox.Show("Contact Harbor could not start.\n\n" + ex.Message, Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitThread();
            }
        }

        void OpenDashboardWhenReady()
        {
            if (Environment.GetEnvironmentVariable("CONTACT_HARBOR_NO_BROWSER") == "1") return;
            // At most 40 attempts with 250 ms pauses, about ten seconds plus request time, and it
            // stops early once exit is requested.
            for (int i = 0; i < 40 && !requestedExit; i++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadString("http://127.0.0.1:8775/api/health");
                        Program.OpenDashboard();
                        return;
                    }
                }
                catch
                {
                    // Any failure, such as a refused connection while the server is still
                    // starting, is treated as not ready yet.
                    Thread.Sleep(250);
                }
            }
        }

        void CheckDueReminder()
        {
            if (requestedExit || agentProcess == null || agentProcess.HasExited) return;
            // Errors are ignored, and the next tick simply tries again.
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    // An empty or whitespace body means no reminder is due, and then no balloon is
                    // shown.
                    string message = client.DownloadString("http://127.0.0.1:8775/api/reminders/notification").Trim();
                    if (!string.IsNullOrWhiteSpace(message)) trayIcon.ShowBalloonTip(8000, "Contact Harbor follow-up", message, ToolTipIcon.Info);
                }
            }
            catch
            {
            }
        }

        void AgentProcessExited(object sender, EventArgs e)
        {
            // ExitThreadCore sets the flag before killing the agent, so the Exited event raised by
            // that kill is ignored here.
            if (requestedExit) return;
            if (trayIcon != null) trayIcon.Visible = false;
            MessageBox.Show("The Contact Harbor stopped unexpectedly. Start it again, or review the application files if this continues.", Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            requestedExit = true;
            if (reminderTimer != null)
            {
                reminderTimer.Stop();
                reminderTimer.Dispose();
            }
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
            if (agentProcess != null)
            {
                try
                {
                    // If the process has already ended, any error from Kill is swallowed; the wait
                    // allows up to 3 seconds before the handle is disposed.
                    if (!agentProcess.HasExited)
                    {
                        agentProcess.Kill();
                        agentProcess.WaitForExit(3000);
                    }
                }
                catch
                {
                }
                agentProcess.Dispose();
            }
            base.ExitThreadCore();
        }
    }
}
