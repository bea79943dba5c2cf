/*
 * Picks one of three modes from the command line: uninstall after confirmation, a headless run or
 * dry run that logs one summary line and exits with a status code, or the tray window. The window
 * mode is kept to one instance per session by a named mutex.
 */
namespace SmartOnlineOnly
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;

    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

        /// <summary>
        /// STA, as the Windows Forms UI and its dialogs need.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Per-Monitor-v2 DPI awareness: crisp rendering at 125/150/200% scaling.
            try { SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
            catch
            {
                // Older Windows lacks the per-monitor call, so the missing entry point throws and
                // the system-wide DPI awareness call is tried instead.
                try { SetProcessDPIAware(); } catch { }
            }

            bool background = false;
            bool runOnce = false;
            bool dryRun = false;
            bool uninstall = false;
            string screenshotPath = null;
            // Flags match case-insensitively in any position. Uninstall wins over a run, and a run
            // wins over the window.
            foreach (string a in args)
            {
                if (a.Equals("--background", StringComparison.OrdinalIgnoreCase)) { background = true; }
                if (a.Equals("--run-once", StringComparison.OrdinalIgnoreCase)) { runOnce = true; }
                if (a.Equals("--dry-run", StringComparison.OrdinalIgnoreCase)) { dryRun = true; }
                if (a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)) { uninstall = true; }
            }
            // Stops one short of the end so that a value can follow. A trailing "--screenshot"
            // with no value is ignored, and if it is given twice the last one wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i].Equals("--screenshot", StringComparison.OrdinalIgnoreCase))
                {
                    screenshotPath = args[i + 1];
                }
            }

            if (uninstall)
            {
                DialogResult answer = MessageBox.Show(
                    "Remove Smart Online-Only from startup and delete its settings?\n\nYour cloud files and folders will NOT be touched.",
                    "Uninstall Smart Online-Only",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (answer == DialogResult.Yes)
                {
                    Installer.UninstallSelf();
                    MessageBox.Show("Smart Online-Only has been uninstalled.", "Uninstall Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }

            if (runOnce || dryRun)
            {
                AppConfig cfg = AppConfig.Load();
                // When both flags are given, --dry-run wins, since dryRun is passed on as is.
                RunReport report = OffloadEngine.Execute(cfg, dryRun, null);
                string msg =
                    "Mode=" + (dryRun ? "DryRun" : "RunOnce") +
                    " | Roots=" + report.Roots.Count +
                    " | Local=" + OffloadEngine.FormatBytes(report.TotalLocalBytes) +
                    " | Eligible=" + report.TotalEligibleCount + " (" + OffloadEngine.FormatBytes(report.TotalEligibleBytes) + ")" +
                    " | Offloaded=" + report.TotalEvictedCount + " (" + OffloadEngine.FormatBytes(report.TotalEvictedBytes) + ")" +
                    " | Failed=" + report.TotalFailedCount;
                AppConfig.AppendLog(msg);
                string outFile = null;
                // Scanned the same way as "--screenshot", and the file is overwritten with the
                // summary line.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i].Equals("--out", StringComparison.OrdinalIgnoreCase))
                    {
                        outFile = args[i + 1];
                    }
                }
                if (!string.IsNullOrEmpty(outFile))
                {
                    File.WriteAllText(outFile, msg + Environment.NewLine);
                }
                // Exit code is 2 when any file failed to evict, otherwise 0. A dry run evicts
                // nothing, so it always returns 0.
                return report.TotalFailedCount > 0 ? 2 : 0;
            }

            bool createdNew;
            // The Local prefix scopes the mutex to the current logon session. The first instance
            // keeps it for as long as Application.Run lasts.
            Mutex mutex = new Mutex(true, "Local\\SmartOnlineOnly_SingleInstance", out createdNew);
            try
            {
                // A screenshot run may start beside a running instance, while a background start
                // that finds one exits without a message.
                if (!createdNew && string.IsNullOrEmpty(screenshotPath))
                {
                    if (!background)
                    {
                        MessageBox.Show("Smart Online-Only is already running in the system tray (near the clock).", "Smart Online-Only", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(background, screenshotPath));
                return 0;
            }
            finally { if (mutex != null) { mutex.Dispose(); } }
        }
    }
}
