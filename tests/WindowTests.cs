/*
 * Drives MainForm through its own controls. Each test sets up roots and files with TestHost, then
 * hands a delegate to RunWindow. RunWindow queues the window onto the one STA thread, runs the
 * delegate after Load, and quits through the tray's Exit. Controls are found by a depth-first walk
 * of the control tree matched on text, and private members such as _tray and _scheduleTimer are
 * reached by reflection. Results are read from label text, list rows, the saved AppConfig, files'
 * on-disk size and the autostart entry.
 */
namespace SmartOnlineOnly.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// The window as Program runs it (Application.Run on an STA thread), under Xvfb. Each test
    /// drives it on the UI thread once it has loaded, and ends it with the tray's Exit.
    /// </summary>
    [Collection("Host")]
    public class WindowTests
    {
        private const long MB = TestHost.MB;

        [Fact]
        public void LoadPreviewsAndScanPreviewFillsTheFolderList()
        {
            string folder = TestHost.Reset();
            TestHost.MakeFile(Path.Combine(folder, "OneDrive"), "big.bin", 20 * MB, 240);
            TestHost.Register("OneDrive", Path.Combine(folder, "OneDrive"));
            TestHost.MakeFile(Path.Combine(folder, "Dropbox"), "small.txt", 1000, 240);
            TestHost.Register("Dropbox", Path.Combine(folder, "Dropbox"));
            TestHost.StopProvider("Dropbox");
            RunWindow(false, delegate(MainForm form)
            {
                // A preview runs at load with no click. It counts 20 MB plus the 1000-byte file
                // across both folders, and only the 20 MB file as ready.
                WaitForSummary(form, "Preview: 20.0 MB local across 2 folder(s), 1 files (20.0 MB) ready to offload.");
                Assert.Equal("Active", FindLabel(form, "Active").Text);
                // The window has a single ListView, so the first match is it.
                ListView list = Find<ListView>(form, delegate(ListView l) { return true; });
                Assert.Equal("OneDrive|20.0 MB|20.0 MB (1)", Row(list, "OneDrive"));
                // The stopped provider's row is marked "(off)". With nothing eligible, the last
                // column shows "0 B" and no count.
                Assert.Equal("Dropbox (off)|1000 B|0 B", Row(list, "Dropbox"));

                TestHost.MakeFile(Path.Combine(folder, "Work"), "big.bin", 30 * MB, 240);
                // A provider named "Other" is listed as "Cloud Files".
                TestHost.Register("Other", Path.Combine(folder, "Work"));
                // Scan Preview reads the registrations again and picks up the third folder: 20+30
                // = 50 MB now ready in 2 files.
                Click(form, "Scan Preview");
                WaitForSummary(form, "Preview: 50.0 MB local across 3 folder(s), 2 files (50.0 MB) ready to offload.");
                Assert.Equal("Cloud Files|30.0 MB|30.0 MB (1)", Row(list, "Work"));
            });
        }

        [Fact]
        public void RunNowOffloadsAndTheSummaryShowsTheTotal()
        {
            string big = IdleOneDriveFile();
            RunWindow(false, delegate(MainForm form)
            {
                // Waits until the preview started at load has shown before pressing Run Now.
                WaitForSummary(form, "Preview:");
                Click(form, "Run Now");
                // Only the text up to the opening bracket is compared; what follows is not
                // checked.
                WaitForSummary(form, "Last run: Offloaded 1 files (20.0 MB) (");
                Assert.EndsWith("  |  Total offloaded: 20.0 MB", FindLabel(form, "Last run:").Text);
            });
            // Checked after the window has quit.
            Assert.Equal(0, CloudInterop.GetOnDiskBytes(big));
        }

        [Fact]
        public void RulesAreSavedAtOnce_MediumIsRaisedToSmall_AndTheIntervalResetsTheTimer()
        {
            TestHost.Reset();
            RunWindow(false, delegate(MainForm form)
            {
                WaitForSummary(form, "No Dropbox or OneDrive");
                // The boxes come in depth-first order. Going by what is saved below, indexes 0, 1,
                // 3 and 4 are the small limit, medium limit, large keep hours and check interval.
                NumericUpDown[] boxes = FindAll<NumericUpDown>(form).ToArray();
                boxes[0].Value = 300;
                boxes[3].Value = 12;
                boxes[4].Value = 2;
                // Raising the small limit to 300 lifts the medium limit from its default 100 to
                // 300, so medium is never below small.
                Assert.Equal(300, boxes[1].Value);
                // 2 hours times 3,600,000 ms per hour gives the timer's 7,200,000 ms interval.
                Assert.Equal(2 * 3600000, ((System.Windows.Forms.Timer)Field(form, "_scheduleTimer")).Interval);
            });
            AppConfig saved = AppConfig.Load();
            Assert.Equal(300, saved.SmallFileLimitMB);
            Assert.Equal(300, saved.MediumFileLimitMB);
            Assert.Equal(12, saved.LargeKeepHours);
            Assert.Equal(2, saved.CheckIntervalHours);
        }

        [Fact]
        public void ScheduleRunsOnlyWhileRunsAreEnabled()
        {
            IdleOneDriveFile();
            RunWindow(false, delegate(MainForm form)
            {
                WaitForSummary(form, "Preview:");
                System.Windows.Forms.Timer schedule = (System.Windows.Forms.Timer)Field(form, "_scheduleTimer");
                // OnTick is protected. Invoking it fires the Tick handlers at once, without
                // waiting out the interval.
                MethodInfo tick = typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic);
                Click(form, "Pause");
                tick.Invoke(schedule, new object[] { EventArgs.Empty });
                // A tick while paused starts no run, so no last run time is saved.
                Assert.Null(AppConfig.Load().LastRunLocalTime);
                Click(form, "Resume");
                tick.Invoke(schedule, new object[] { EventArgs.Empty });
                // After Resume, the same tick runs an offload.
                WaitForSummary(form, "Last run: Offloaded 1 files");
            });
        }

        [Fact]
        public void PauseAndResumeFlipEnabledAndTheBadge()
        {
            TestHost.Reset();
            RunWindow(false, delegate(MainForm form)
            {
                Click(form, "Pause");
                Assert.False(AppConfig.Load().Enabled);
                Assert.NotNull(FindLabel(form, "Paused"));
                // The tray item resumes runs just as the window's button does, and restores the
                // badge and the Pause button.
                ClickTray(form, "Resume Automatic Runs");
                Assert.True(AppConfig.Load().Enabled);
                Assert.NotNull(FindLabel(form, "Active"));
                Assert.NotNull(Find<Button>(form, delegate(Button b) { return b.Text == "Pause"; }));
            });
        }

        [Fact]
        public void UncheckingAFolderDisablesItAndCheckingItEnablesIt()
        {
            string root = Path.GetDirectoryName(IdleOneDriveFile());
            RunWindow(false, delegate(MainForm form)
            {
                WaitForSummary(form, "Preview:");
                ListViewItem item = Find<ListView>(form, delegate(ListView l) { return true; }).Items[0];
                // The settings file is read on the very next line, so unchecking must save it
                // before the setter returns.
                item.Checked = false;
                // The disabled entry is the root folder's path, not the file's.
                Assert.Equal(new[] { root }, AppConfig.Load().DisabledRoots);
                item.Checked = true;
                Assert.Empty(AppConfig.Load().DisabledRoots);
            });
        }

        // The Run entry is the user's own registry; whatever was there is put back.
        [Fact]
        public void StartupBoxWritesAndRemovesTheRunEntry()
        {
            TestHost.Reset();
            bool before = Installer.IsAutoStartEnabled();
            // Clearing the entry first means the startup box starts unchecked whatever the user
            // had.
            Installer.SetAutoStart(false);
            try
            {
                RunWindow(false, delegate(MainForm form)
                {
                    CheckBox startup = Find<CheckBox>(form, delegate(CheckBox c) { return true; });
                    Assert.False(startup.Checked);
                    startup.Checked = true;
                    Assert.True(Installer.IsAutoStartEnabled());
                    startup.Checked = false;
                    Assert.False(Installer.IsAutoStartEnabled());
                });
            }
            finally
            {
                // Puts back the user's own setting even when the window's test failed.
                Installer.SetAutoStart(before);
            }
        }

        [Fact]
        public void ViewLogCreatesTheLog()
        {
            TestHost.Reset();
            RunWindow(false, delegate(MainForm form)
            {
                Click(form, "View Log");
            });
            // The log is read after the window quits; it is created with this line.
            Assert.Contains("Log opened.", File.ReadAllText(AppConfig.LogPath));
        }

        // The Run entry is the user's own registry; whatever was there is put back.
        [Fact]
        public void UninstallAfterYesRemovesTheStartupEntryAndTheSettingsAndQuits()
        {
            TestHost.Reset();
            // A settings folder exists beforehand, so its removal can be seen.
            new AppConfig().Save();
            bool before = Installer.IsAutoStartEnabled();
            Installer.SetAutoStart(true);
            // Uninstall quits the window itself, so RunWindowUntilQuit is used without RunWindow's
            // tray Exit.
            Exception failure = RunWindowUntilQuit(false, delegate(MainForm form)
            {
                // The question is modal; Yes is clicked from the UI thread's message loop.
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 200 };
                // Click blocks in the modal question's own message loop, and this timer fires
                // inside that loop.
                answer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        // The "&" is stripped because button text may carry a mnemonic marker.
                        Button yes = Find<Button>(open, delegate(Button b) { return b.Text.Replace("&", "") == "Yes"; });
                        // The main window is skipped. The timer stops before clicking, so Yes is
                        // pressed only once.
                        if (open != form && yes != null) { answer.Stop(); yes.PerformClick(); return; }
                    }
                };
                answer.Start();
                Click(form, "Uninstall");
            });
            // The result is read and the user's entry restored before any assertion can throw.
            bool after = Installer.IsAutoStartEnabled();
            Installer.SetAutoStart(before);
            Assert.Null(failure);
            Assert.False(after);
            Assert.False(Directory.Exists(AppConfig.FolderPath));
        }

        [Fact]
        public void CloseHidesToTheTrayAndOpenShowsTheWindow()
        {
            TestHost.Reset();
            RunWindow(false, delegate(MainForm form)
            {
                // A close by the user hides the window instead of disposing it.
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                ClickTray(form, "Open Smart Online-Only");
                Assert.True(form.Visible);

                // A sign-out or shutdown is not held back by the hide to the tray.
                FormClosingEventArgs shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                // Calling OnFormClosing directly with a shutdown reason checks the decision
                // without closing the window.
                typeof(Form).GetMethod("OnFormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { shutdown });
                Assert.False(shutdown.Cancel);
            });
        }

        [Fact]
        public void BackgroundStartHidesTheWindowAndRuns()
        {
            string big = IdleOneDriveFile();
            // A background start keeps the window hidden and begins a run without any click.
            RunWindow(true, delegate(MainForm form)
            {
                WaitForSummary(form, "Last run: Offloaded 1 files");
                Assert.False(form.Visible);
            });
            Assert.Equal(0, CloudInterop.GetOnDiskBytes(big));
        }

        [Fact]
        public void ScreenshotWritesAPngAndExits()
        {
            string png = Path.Combine(TestHost.Reset(), "shots", "window.png");
            // The program writes the screenshot and exits with 0 without entering the test's
            // window loop.
            Assert.Equal(0, TestHost.RunProgram("--screenshot " + TestHost.Quote(png)));
            byte[] head = new byte[4];
            using (FileStream fs = File.OpenRead(png)) { fs.Read(head, 0, 4); }
            // These are the first four bytes of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
        }

        // A registered OneDrive root, with no other roots, holding one 20 MB file idle for ten days.
        private static string IdleOneDriveFile()
        {
            string root = Path.Combine(TestHost.Reset(), "OneDrive");
            string big = TestHost.MakeFile(root, "big.bin", 20 * MB, 240);
            TestHost.Register("OneDrive", root);
            return big;
        }

        private static void RunWindow(bool background, Action<MainForm> drive)
        {
            Exception failure = RunWindowUntilQuit(background, delegate(MainForm form)
            {
                drive(form);
                ClickTray(form, "Exit");
            });
            // The original exception is kept as the inner exception.
            if (failure != null) { throw new Exception("The window's test failed.", failure); }
        }

        // One UI thread for every window, as in the program: under Mono, the await continuations
        // of a window made on a later thread never ran.
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        /// <summary>
        /// The thread is a background thread, so it never keeps the test process alive. It is STA
        /// as Windows Forms requires, and it runs queued actions one at a time, so windows never
        /// overlap.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread ui = new Thread(delegate() { foreach (Action a in work.GetConsumingEnumerable()) { a(); } });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        // Application.Run returns only once the window quits.
        private static Exception RunWindowUntilQuit(bool background, Action<MainForm> drive)
        {
            // The UI thread writes failure, and it is read only after quit is set.
            Exception failure = null;
            ManualResetEvent quit = new ManualResetEvent(false);
            UiWork.Add(delegate
            {
                try
                {
                    MainForm form = new MainForm(background, null);
                    // BeginInvoke posts drive so it runs after Load has returned, inside
                    // Application.Run's message loop, with the window shown.
                    form.Load += delegate
                    {
                        form.BeginInvoke(new Action(delegate
                        {
                            try { drive(form); }
                            catch (Exception ex) { failure = ex; ClickTray(form, "Exit"); }
                        }));
                    };
                    // Returns only when the window quits, either through the tray's Exit or
                    // through Uninstall.
                    Application.Run(form);
                }
                catch (Exception ex) { failure = ex; }
                // Set even after a failure, so the waiting test thread always wakes.
                quit.Set();
            });
            // Two minutes without quitting fails the test instead of hanging it.
            Assert.True(quit.WaitOne(120000), "The window did not quit.");
            return failure;
        }

        private static void WaitForSummary(MainForm form, string prefix)
        {
            // This runs on the UI thread, so instead of blocking it pumps messages with DoEvents,
            // letting the window's background work post its results. It gives up after 60 seconds
            // with every label's text in the message.
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (FindLabel(form, prefix) == null)
            {
                Assert.True(DateTime.UtcNow < deadline, "No label starts with: " + prefix + " Labels: " + string.Join(" / ", FindAll<Label>(form).ConvertAll(delegate(Label l) { return l.Text; })));
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static void Click(MainForm form, string text)
        {
            // A missing button makes Find return null and the click throw, which
            // RunWindowUntilQuit records as the failure.
            Find<Button>(form, delegate(Button b) { return b.Text == text; }).PerformClick();
        }

        private static void ClickTray(MainForm form, string text)
        {
            // The tray icon is a private field, reached by reflection, and its menu items are
            // matched on exact text.
            foreach (ToolStripItem item in ((NotifyIcon)Field(form, "_tray")).ContextMenuStrip.Items)
            {
                if (item.Text == text) { item.PerformClick(); return; }
            }
            Assert.True(false, "No tray item " + text);
        }

        private static object Field(MainForm form, string name)
        {
            // Only private instance fields are looked up; a wrong name makes GetField return null
            // and GetValue throw.
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static string Row(ListView list, string folder)
        {
            foreach (ListViewItem item in list.Items)
            {
                // Joins the size, local and eligible columns with "|"; null means no row's first
                // column matches the folder.
                if (item.Text == folder) { return item.SubItems[1].Text + "|" + item.SubItems[2].Text + "|" + item.SubItems[3].Text; }
            }
            return null;
        }

        private static Label FindLabel(Control root, string prefix)
        {
            // Returns the first label in tree order whose text starts with the prefix, or null if
            // none does.
            return Find<Label>(root, delegate(Label l) { return l.Text.StartsWith(prefix); });
        }

        private static T Find<T>(Control root, Predicate<T> match) where T : Control
        {
            return FindAll<T>(root).Find(match);
        }

        private static System.Collections.Generic.List<T> FindAll<T>(Control root) where T : Control
        {
            System.Collections.Generic.List<T> found = new System.Collections.Generic.List<T>();
            // Pre-order walk: a control is added before the controls nested inside it, which fixes
            // the index order that tests rely on.
            foreach (Control c in root.Controls)
            {
                if (c is T) { found.Add((T)c); }
                found.AddRange(FindAll<T>(c));
            }
            return found;
        }
    }
}
