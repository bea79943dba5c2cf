/*
 * Shows the window that configures and triggers cloud-file offloading, and keeps the app alive in
 * the notification area between runs. The constructor loads the shared AppConfig and builds the
 * controls, the tray menu and a schedule timer. Run Now, Scan Preview, the tray's Run Now, the
 * timer tick and Load all go through StartRun. StartRun runs OffloadEngine.Execute on a worker
 * thread, then refreshes the folder list, drive bar and summary on the UI thread. Rule edits,
 * pause toggles and folder checkboxes write straight into _cfg and save it at once. A non-empty
 * screenshot path gives a one-shot mode with no tray icon: one preview run, a capture, then a real
 * close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SmartOnlineOnly
{
    /// <summary>
    /// Main window that also hosts the tray icon and the schedule timer. A user's close only hides
    /// it, unless ExitApp was called or a screenshot path was given.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once and shared by every handler; each change made through the UI is written back
        /// with _cfg.Save().
        /// </summary>
        private readonly AppConfig _cfg;
        /// <summary>
        /// When true, Load hides the window and runs only if automatic runs are enabled.
        /// </summary>
        private readonly bool _startHidden;
        /// <summary>
        /// Non-empty turns on screenshot mode: the tray icon stays hidden, the first completed run
        /// captures the window to this file, and the form then closes for real.
        /// </summary>
        private readonly string _screenshotPath;

        // UI controls
        private Label _statusBadge;
        private Label _driveLabel;
        private ProgressBar _driveBar;
        private ListView _rootsList;
        private NumericUpDown _numSmallMB;
        private NumericUpDown _numMediumMB;
        private NumericUpDown _numMediumHours;
        private NumericUpDown _numLargeHours;
        private NumericUpDown _numIntervalHours;
        private CheckBox _chkStartup;
        private Label _summaryLabel;
        private Button _btnRunNow;
        private Button _btnPreview;
        private Button _btnPause;
        private Button _btnLog;
        private Button _btnUninstall;

        /// <summary>
        /// Once the window is hidden, the tray icon and its menu are the way back to it, and its
        /// Exit item ends the process.
        /// </summary>
        private readonly NotifyIcon _tray;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread; the handler itself checks Enabled and
        /// _isBusy, so the timer keeps running while paused.
        /// </summary>
        private readonly System.Windows.Forms.Timer _scheduleTimer;
        /// <summary>
        /// Kept so RefreshStatusBadge can relabel it; it is still null while BuildUi runs, which is
        /// why that method null-checks it.
        /// </summary>
        private ToolStripMenuItem _trayPauseItem;
        /// <summary>
        /// True from the start of a run until its finally block, so the timer, buttons and tray
        /// cannot start overlapping runs.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Set just before a deliberate exit so FormClosing stops turning the close into a hide.
        /// </summary>
        private bool _reallyExit;
        /// <summary>
        /// Raised while PopulateRoots rebuilds the list, because adding items and setting their
        /// Checked state can fire ItemChecked and would otherwise rewrite DisabledRoots.
        /// </summary>
        private bool _suppressItemCheck;
        /// <summary>
        /// Per-session flag so the "still running" balloon shows only once.
        /// </summary>
        private bool _shownTrayHint;

        private static readonly Color BgPage = Color.FromArgb(247, 249, 252);
        private static readonly Color BgCard = Color.White;
        private static readonly Color BorderSubtle = Color.FromArgb(226, 232, 240);
        private static readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
        private static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
        private static readonly Color AccentBlue = Color.FromArgb(37, 99, 235);
        private static readonly Color GreenBg = Color.FromArgb(220, 252, 231);
        private static readonly Color GreenFg = Color.FromArgb(22, 101, 52);
        private static readonly Color AmberBg = Color.FromArgb(254, 243, 199);
        private static readonly Color AmberFg = Color.FromArgb(146, 64, 14);

        public MainForm(bool startHidden, string screenshotPath)
        {
            _cfg = AppConfig.Load();
            _startHidden = startHidden;
            _screenshotPath = screenshotPath;

            Text = "Smart Online-Only";
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Installer.CurrentExePath);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = BgPage;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            ClientSize = new Size(650, 615);

            BuildUi();

            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open Smart Online-Only", null, delegate { ShowFromTray(); });
            trayMenu.Items.Add("Run Now", null, delegate { StartRun(false); });
            // The initial label follows Enabled; RefreshStatusBadge keeps it in step afterwards.
            _trayPauseItem = new ToolStripMenuItem(_cfg.Enabled ? "Pause Automatic Runs" : "Resume Automatic Runs", null, delegate { TogglePause(); });
            trayMenu.Items.Add(_trayPauseItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Exit", null, delegate { ExitApp(); });

            // The icon is shown only outside screenshot mode, so a capture run leaves nothing in
            // the notification area.
            _tray = new NotifyIcon
            {
                Icon = this.Icon,
                Text = "Smart Online-Only",
                ContextMenuStrip = trayMenu,
                Visible = string.IsNullOrEmpty(_screenshotPath)
            };
            _tray.DoubleClick += delegate { ShowFromTray(); };

            _scheduleTimer = new System.Windows.Forms.Timer();
            // The interval must be set before Start; UpdateTimerInterval converts the configured
            // hours to milliseconds.
            UpdateTimerInterval();
            _scheduleTimer.Tick += delegate
            {
                // Ticks that arrive while paused or mid-run are dropped, not queued, so the next
                // attempt waits a full interval.
                if (_cfg.Enabled && !_isBusy) StartRun(false);
            };
            _scheduleTimer.Start();

            Load += MainForm_Load;
            FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Lays out every control at absolute coordinates on the 650 by 615 client area with a
        /// 20-pixel margin, so contentWidth is 610. Each rule box is created with its config value
        /// before it gets a ValueChanged handler, so building the form triggers no save.
        /// </summary>
        private void BuildUi()
        {
            int pad = 20;
            int contentWidth = ClientSize.Width - pad * 2;

            var title = new Label { Text = "Smart Online-Only", Font = new Font("Segoe UI Semibold", 15f), ForeColor = TextPrimary, AutoSize = true, Location = new Point(pad, 16) };
            Controls.Add(title);

            var subtitle = new Label { Text = "Keeps small and recently used cloud files local. Offloads big idle files automatically.", ForeColor = TextMuted, AutoSize = true, Location = new Point(pad, 46) };
            Controls.Add(subtitle);

            _statusBadge = new Label
            {
                AutoSize = false,
                Size = new Size(88, 26),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Semibold", 9f),
                Location = new Point(ClientSize.Width - pad - 88, 18)
            };
            Controls.Add(_statusBadge);

            // Drive usage card
            var driveCard = CreateCard(pad, 78, contentWidth, 215);
            Controls.Add(driveCard);
            _driveLabel = new Label { Text = "Checking drive space...", Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = TextPrimary, AutoSize = true, Location = new Point(14, 12) };
            driveCard.Controls.Add(_driveLabel);
            _driveBar = new ProgressBar { Location = new Point(14, 34), Size = new Size(contentWidth - 28, 10), Style = ProgressBarStyle.Continuous };
            driveCard.Controls.Add(_driveBar);
            var rootsHint = new Label { Text = "Detected Cloud Folders (uncheck any folder to leave it alone)", ForeColor = TextMuted, Font = new Font("Segoe UI", 8.8f), AutoSize = true, Location = new Point(14, 54) };
            driveCard.Controls.Add(rootsHint);
            // The list is 610 - 28 = 582 pixels wide; the four columns total 578 pixels, so they
            // fit inside the card's 14-pixel insets.
            _rootsList = new ListView
            {
                Location = new Point(14, 76),
                Size = new Size(contentWidth - 28, 124),
                View = View.Details,
                FullRowSelect = true,
                CheckBoxes = true,
                BorderStyle = BorderStyle.FixedSingle,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            _rootsList.Columns.Add("Folder", 235);
            _rootsList.Columns.Add("Provider", 90);
            _rootsList.Columns.Add("On Disk", 110);
            _rootsList.Columns.Add("Ready to Offload", 143);
            // Checking or unchecking a row edits DisabledRoots through RootsList_ItemChecked.
            _rootsList.ItemChecked += RootsList_ItemChecked;
            driveCard.Controls.Add(_rootsList);

            // Rules card
            var rulesCard = CreateCard(pad, 305, contentWidth, 182);
            Controls.Add(rulesCard);
            var rulesHeader = new Label { Text = "Smart Offload Rules", Font = new Font("Segoe UI Semibold", 10f), ForeColor = TextPrimary, AutoSize = true, Location = new Point(14, 12) };
            rulesCard.Controls.Add(rulesHeader);

            // Rows are 34 pixels apart, and labels sit 3 pixels lower than their boxes so the text
            // lines up.
            int ruleY = 44;
            AddRuleLabel(rulesCard, "Always keep files smaller than:", 14, ruleY + 3);
            // Ranges are small 1 to 5000 MB, medium 10 to 50000 MB, hours 1 to 720 and interval 1
            // to 48; config values outside them are clamped by AddNum.
            _numSmallMB = AddNum(rulesCard, 250, ruleY, 1, 5000, _cfg.SmallFileLimitMB);
            AddRuleLabel(rulesCard, "MB locally (docs, PDFs, photos)", 332, ruleY + 3);
            ruleY += 34;
            AddRuleLabel(rulesCard, "Offload files up to:", 14, ruleY + 3);
            _numMediumMB = AddNum(rulesCard, 250, ruleY, 10, 50000, _cfg.MediumFileLimitMB);
            AddRuleLabel(rulesCard, "MB after", 332, ruleY + 3);
            _numMediumHours = AddNum(rulesCard, 396, ruleY, 1, 720, _cfg.MediumKeepHours);
            AddRuleLabel(rulesCard, "hours untouched", 478, ruleY + 3);
            ruleY += 34;
            AddRuleLabel(rulesCard, "Offload larger files after:", 14, ruleY + 3);
            _numLargeHours = AddNum(rulesCard, 250, ruleY, 1, 720, _cfg.LargeKeepHours);
            AddRuleLabel(rulesCard, "hours untouched (videos, zips)", 332, ruleY + 3);
            ruleY += 34;
            AddRuleLabel(rulesCard, "Check automatically every:", 14, ruleY + 3);
            _numIntervalHours = AddNum(rulesCard, 250, ruleY, 1, 48, _cfg.CheckIntervalHours);
            AddRuleLabel(rulesCard, "hours (skips unsynced and pinned files)", 332, ruleY + 3);

            // All five boxes share this handler, which saves every rule and reschedules the timer.
            EventHandler rulesChanged = delegate { SaveRulesFromUi(); };
            _numSmallMB.ValueChanged += rulesChanged;
            _numMediumMB.ValueChanged += rulesChanged;
            _numMediumHours.ValueChanged += rulesChanged;
            _numLargeHours.ValueChanged += rulesChanged;
            _numIntervalHours.ValueChanged += rulesChanged;

            _chkStartup = new CheckBox
            {
                Text = "Start automatically when I sign in to Windows (runs silently in system tray)",
                AutoSize = true,
                ForeColor = TextPrimary,
                Location = new Point(pad, 498),
                Checked = Installer.IsAutoStartEnabled()
            };
            // Checked was set from Installer.IsAutoStartEnabled before this handler is attached,
            // so opening the window does not call SetAutoStart.
            _chkStartup.CheckedChanged += ChkStartup_CheckedChanged;
            Controls.Add(_chkStartup);

            // Last run summary
            _summaryLabel = new Label
            {
                Location = new Point(pad, 526),
                Size = new Size(contentWidth, 24),
                ForeColor = TextMuted,
                Text = FormatSummaryLine()
            };
            Controls.Add(_summaryLabel);

            // Buttons
            int btnY = 560;
            _btnRunNow = new Button { Text = "Run Now", Location = new Point(pad, btnY), Size = new Size(116, 36), BackColor = AccentBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand };
            _btnRunNow.FlatAppearance.BorderSize = 0;
            // Run Now does a real run; Scan Preview below runs the same path as a dry run.
            _btnRunNow.Click += delegate { StartRun(false); };
            Controls.Add(_btnRunNow);

            _btnPreview = CreateSecondaryButton("Scan Preview", pad + 126, btnY, 118);
            _btnPreview.Click += delegate { StartRun(true); };
            Controls.Add(_btnPreview);

            _btnPause = CreateSecondaryButton(_cfg.Enabled ? "Pause" : "Resume", pad + 254, btnY, 94);
            _btnPause.Click += delegate { TogglePause(); };
            Controls.Add(_btnPause);

            _btnLog = CreateSecondaryButton("View Log", pad + 358, btnY, 96);
            _btnLog.Click += delegate { OpenLog(); };
            Controls.Add(_btnLog);

            // Right-aligned at 650 - 20 - 96 = 534.
            _btnUninstall = CreateSecondaryButton("Uninstall", ClientSize.Width - pad - 96, btnY, 96);
            _btnUninstall.ForeColor = Color.FromArgb(185, 28, 28);
            _btnUninstall.Click += delegate { PromptUninstall(); };
            Controls.Add(_btnUninstall);

            // Both are filled once here; the drive bar is refreshed again after each run and when
            // the window comes back from the tray.
            RefreshStatusBadge();
            RefreshDriveBar();
        }

        /// <summary>
        /// Returns a white panel with a one-pixel border redrawn on each paint; the rectangle uses
        /// Width - 1 and Height - 1 because DrawRectangle covers one pixel past its size, which
        /// would clip the right and bottom edges.
        /// </summary>
        private static Panel CreateCard(int x, int y, int w, int h)
        {
            var p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = BgCard };
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(BorderSubtle))
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            };
            return p;
        }

        private static void AddRuleLabel(Control parent, string text, int x, int y)
        {
            var lbl = new Label { Text = text, AutoSize = true, ForeColor = TextPrimary, Location = new Point(x, y) };
            parent.Controls.Add(lbl);
        }

        /// <summary>
        /// Clamps val into [min, max] before assigning, since NumericUpDown throws when Value is
        /// outside its range; a saved small limit of 6000 MB shows as 5000.
        /// </summary>
        private static NumericUpDown AddNum(Control parent, int x, int y, int min, int max, int val)
        {
            var num = new NumericUpDown
            {
                Location = new Point(x, y),
                Size = new Size(74, 25),
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, val))
            };
            parent.Controls.Add(num);
            return num;
        }

        private static Button CreateSecondaryButton(string text, int x, int y, int w)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 36), BackColor = BgCard, ForeColor = TextPrimary, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = BorderSubtle;
            return b;
        }

        /// <summary>
        /// A hidden start defers Hide with BeginInvoke, because the form becomes visible after Load
        /// returns and an immediate Hide would be undone; it then does a real run only when
        /// enabled. A visible start does a dry-run preview, so the folder list and figures fill in
        /// without offloading anything.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            if (_startHidden)
            {
                BeginInvoke(new Action(delegate
                {
                    Hide();
                    if (_cfg.Enabled) StartRun(false);
                }));
            }
            else
            {
                StartRun(true);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close by the user hides to the tray, while a sign-out or shutdown is let through.
            // The balloon hint appears only on the first hide of each session.
            if (!_reallyExit && string.IsNullOrEmpty(_screenshotPath) && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!_shownTrayHint)
                {
                    _shownTrayHint = true;
                    // The balloon is requested for 2500 milliseconds.
                    _tray.ShowBalloonTip(2500, "Smart Online-Only", "Still running in the system tray. Right-click the icon to exit.", ToolTipIcon.Info);
                }
            }
        }

        /// <summary>
        /// Restores a hidden or minimized window, brings it to the front and re-reads drive space,
        /// which may have changed while it was hidden.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            RefreshDriveBar();
        }

        /// <summary>
        /// _reallyExit must be set before Application.Exit so FormClosing lets the close through;
        /// the tray icon is hidden first so it goes away with the app.
        /// </summary>
        private void ExitApp()
        {
            _reallyExit = true;
            _tray.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// Picks badge text and colours from Enabled and relabels both pause controls, either of
        /// which may still be null when called from BuildUi.
        /// </summary>
        private void RefreshStatusBadge()
        {
            if (_cfg.Enabled)
            {
                _statusBadge.Text = "Active";
                _statusBadge.BackColor = GreenBg;
                _statusBadge.ForeColor = GreenFg;
            }
            else
            {
                _statusBadge.Text = "Paused";
                _statusBadge.BackColor = AmberBg;
                _statusBadge.ForeColor = AmberFg;
            }
            if (_btnPause != null) _btnPause.Text = _cfg.Enabled ? "Pause" : "Resume";
            if (_trayPauseItem != null) _trayPauseItem.Text = _cfg.Enabled ? "Pause Automatic Runs" : "Resume Automatic Runs";
        }

        /// <summary>
        /// Measures the drive that holds the Windows system directory. For total 500 GB and free
        /// 125 GB, used is 375 GB, pctUsed 75 and pctFree 25; the label shows the free share and
        /// the bar the used share. A zero total gives 0 percent instead of a division by zero. Any
        /// failure leaves the label and bar as they were.
        /// </summary>
        private void RefreshDriveBar()
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                long total = drive.TotalSize;
                long free = drive.AvailableFreeSpace;
                long used = total - free;
                int pctUsed = total > 0 ? (int)Math.Round(100.0 * used / total) : 0;
                int pctFree = 100 - pctUsed;
                // A drive name such as "C:\" is shown as "C:".
                _driveLabel.Text = string.Format("System Drive ({0})  |  {1} free of {2} ({3}% free)",
                    drive.Name.TrimEnd('\\'),
                    OffloadEngine.FormatBytes(free),
                    OffloadEngine.FormatBytes(total),
                    pctFree);
                // Clamped to the bar's default 0 to 100 range.
                _driveBar.Value = Math.Max(0, Math.Min(100, pctUsed));
            }
            catch { }
        }

        private string FormatSummaryLine()
        {
            // Each part is omitted when empty. This gives, for example, "Last run: <summary>
            // (<time>)  |  Total offloaded: 3.2 GB".
            string freed = _cfg.TotalFreedBytes > 0 ? "  |  Total offloaded: " + OffloadEngine.FormatBytes(_cfg.TotalFreedBytes) : "";
            string ran = string.IsNullOrEmpty(_cfg.LastRunLocalTime) ? "" : " (" + _cfg.LastRunLocalTime + ")";
            return "Last run: " + _cfg.LastRunSummary + ran + freed;
        }

        /// <summary>
        /// Copies all five boxes into _cfg, saves and reschedules the timer, so a rule change takes
        /// effect without a restart.
        /// </summary>
        private void SaveRulesFromUi()
        {
            // With small 300 and medium 100, medium becomes 300; that assignment fires
            // ValueChanged again, so this method re-enters once and the config is saved twice.
            if (_numMediumMB.Value < _numSmallMB.Value) _numMediumMB.Value = _numSmallMB.Value; // safety
            _cfg.SmallFileLimitMB = (int)_numSmallMB.Value;
            _cfg.MediumFileLimitMB = (int)_numMediumMB.Value;
            _cfg.MediumKeepHours = (int)_numMediumHours.Value;
            _cfg.LargeKeepHours = (int)_numLargeHours.Value;
            _cfg.CheckIntervalHours = (int)_numIntervalHours.Value;
            _cfg.Save();
            UpdateTimerInterval();
        }

        /// <summary>
        /// Uses at least one hour; 4 hours gives 14,400,000 ms, and the box maximum of 48 hours
        /// gives 172,800,000 ms, well within int range.
        /// </summary>
        private void UpdateTimerInterval()
        {
            int hours = Math.Max(1, _cfg.CheckIntervalHours);
            _scheduleTimer.Interval = hours * 60 * 60 * 1000;
        }

        /// <summary>
        /// Flips and saves Enabled; the timer keeps ticking and its handler reads the new value,
        /// and a run already in progress is not stopped.
        /// </summary>
        private void TogglePause()
        {
            _cfg.Enabled = !_cfg.Enabled;
            _cfg.Save();
            RefreshStatusBadge();
        }

        /// <summary>
        /// A failure is shown in a message box, and the checkbox keeps the state the user gave it.
        /// </summary>
        private void ChkStartup_CheckedChanged(object sender, EventArgs e)
        {
            try { Installer.SetAutoStart(_chkStartup.Checked); }
            catch (Exception ex) { MessageBox.Show("Could not update startup setting: " + ex.Message, "Smart Online-Only", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Tag holds the root's local path, and the placeholder row has no Tag, so it is ignored. A
        /// checked row is removed from DisabledRoots, an unchecked one is added, and the config is
        /// saved.
        /// </summary>
        private void RootsList_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (_suppressItemCheck) return;
            var path = e.Item.Tag as string;
            if (string.IsNullOrEmpty(path)) return;
            if (e.Item.Checked) _cfg.DisabledRoots.Remove(path);
            else _cfg.DisabledRoots.Add(path);
            _cfg.Save();
        }

        /// <summary>
        /// Writes an entry first when the log file is missing, so the shell has a file to open;
        /// UseShellExecute opens it in the program associated with its type, and errors are
        /// ignored.
        /// </summary>
        private void OpenLog()
        {
            try
            {
                if (!File.Exists(AppConfig.LogPath)) AppConfig.AppendLog("Log opened.");
                Process.Start(new ProcessStartInfo(AppConfig.LogPath) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Uninstalls and exits only on Yes; No leaves everything as it was.
        /// </summary>
        private void PromptUninstall()
        {
            var result = MessageBox.Show(
                "Remove Smart Online-Only from startup and delete its app folder and settings?\n\nYour Dropbox and OneDrive files will NOT be touched.",
                "Uninstall Smart Online-Only", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                Installer.UninstallSelf();
                ExitApp();
            }
        }

        /// <summary>
        /// An empty or null statusText leaves the summary label unchanged, which StartRun uses when
        /// it only needs to re-enable the buttons. Pause, log and uninstall buttons stay enabled
        /// throughout.
        /// </summary>
        private void SetBusy(bool busy, string statusText)
        {
            _isBusy = busy;
            _btnRunNow.Enabled = !busy;
            _btnPreview.Enabled = !busy;
            if (!string.IsNullOrEmpty(statusText)) _summaryLabel.Text = statusText;
        }

        /// <summary>
        /// Every caller is on the UI thread, so the _isBusy check needs no lock. The engine runs on
        /// a thread-pool thread, and after await the code resumes on the UI thread and can touch
        /// controls directly. Errors are shown and logged, and finally always clears busy.
        /// </summary>
        private async void StartRun(bool dryRun)
        {
            if (_isBusy) return;
            SetBusy(true, dryRun ? "Scanning cloud folders..." : "Scanning and offloading...");

            try
            {
                Func<RunReport> work = delegate
                {
                    return OffloadEngine.Execute(_cfg, dryRun, delegate(string msg)
                    {
                        // Progress messages arrive on the worker thread, so they are posted to the
                        // UI thread, and dropped once the form is disposed or has no handle.
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(delegate { _summaryLabel.Text = msg; }));
                    });
                };

                RunReport report = await System.Threading.Tasks.Task.Run(work);

                PopulateRoots(report);
                RefreshDriveBar();

                // A preview reports totals from the report itself, or a not-found message when
                // there are no roots.
                if (dryRun)
                {
                    _summaryLabel.Text = report.Roots.Count == 0
                        ? "No Dropbox or OneDrive Cloud Files folders found for this Windows user."
                        : string.Format("Preview: {0} local across {1} folder(s), {2} files ({3}) ready to offload.",
                            OffloadEngine.FormatBytes(report.TotalLocalBytes), report.Roots.Count,
                            report.TotalEligibleCount, OffloadEngine.FormatBytes(report.TotalEligibleBytes));
                }
                else
                {
                    // A real run shows the summary line rebuilt from _cfg.
                    _summaryLabel.Text = FormatSummaryLine();
                }

                // Screenshot mode re-enables the buttons so they are not captured greyed out,
                // waits 350 ms for a repaint, captures, then sets _reallyExit so Close is not
                // turned into a hide.
                if (!string.IsNullOrEmpty(_screenshotPath))
                {
                    SetBusy(false, null);
                    await System.Threading.Tasks.Task.Delay(350);
                    CaptureSelf(_screenshotPath);
                    _reallyExit = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                _summaryLabel.Text = "Error: " + ex.Message;
                AppConfig.AppendLog("UI ERROR: " + ex.Message);
            }
            finally
            {
                SetBusy(false, null);
            }
        }

        /// <summary>
        /// Rebuilds the list from the report with ItemChecked suppressed. With no roots it adds one
        /// unchecked placeholder row without a Tag; otherwise each root gives one row tagged with
        /// its local path and checked from its Enabled flag.
        /// </summary>
        private void PopulateRoots(RunReport report)
        {
            _suppressItemCheck = true;
            _rootsList.Items.Clear();

            if (report.Roots.Count == 0)
            {
                var empty = new ListViewItem("No supported cloud folders detected");
                empty.SubItems.Add("-");
                empty.SubItems.Add("-");
                empty.SubItems.Add("Needs Dropbox/OneDrive CfApi");
                empty.Checked = false;
                _rootsList.Items.Add(empty);
            }
            else
            {
                foreach (var r in report.Roots)
                {
                    var item = new ListViewItem(r.Root.DisplayName);
                    item.Tag = r.Root.LocalPath;
                    item.Checked = r.Enabled;
                    // Kinds other than Dropbox and OneDrive are shown as "Cloud Files".
                    string provider = r.Root.Kind == CloudProviderKind.Dropbox ? "Dropbox" :
                                      r.Root.Kind == CloudProviderKind.OneDrive ? "OneDrive" : "Cloud Files";
                    // "(off)" marks a root whose provider is not running.
                    if (!r.ProviderRunning) provider += " (off)";
                    item.SubItems.Add(provider);
                    item.SubItems.Add(OffloadEngine.FormatBytes(r.LocalBytes));
                    // Shows the eligible bytes with the file count in brackets, or "0 B" when
                    // nothing is eligible.
                    string reclaimable = r.EligiblePaths.Count > 0
                        ? string.Format("{0} ({1})", OffloadEngine.FormatBytes(r.EligibleBytes), r.EligiblePaths.Count)
                        : "0 B";
                    item.SubItems.Add(reclaimable);
                    _rootsList.Items.Add(item);
                }
            }
            _suppressItemCheck = false;
        }

        /// <summary>
        /// Width and Height include the window frame, so the whole window is drawn; the target
        /// folder is created first, and failures are ignored so screenshot mode still closes.
        /// </summary>
        private void CaptureSelf(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }
    }
}
