/*
 * Checks the offload engine end to end against sync roots that TestHost registers. Some tests
 * launch the program with --dry-run or --run-once and read its one-line report, the log and the
 * saved settings; others call OffloadEngine.Execute directly and inspect the RunReport. Each test
 * first calls TestHost.Reset, then makes files with a size and an age in hours, then registers the
 * folder, optionally naming pinned or unsynced files. CloudInterop.GetOnDiskBytes shows whether a
 * file still holds its bytes locally, so 0 means it was offloaded.
 */
namespace SmartOnlineOnly.Tests
{
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// Every class in the "Host" collection shares the registry, the settings folder and the log,
    /// so xUnit runs them one at a time rather than in parallel.
    /// </summary>
    [Collection("Host")]
    public class OffloadTests
    {
        private const long MB = TestHost.MB;

        /// <summary>
        /// The C library's symlink makes a real symbolic link on this host, so the scan's treatment
        /// of linked folders can be tested; it returns 0 on success.
        /// </summary>
        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        [Fact]
        public void DryRunCountsWithoutChangingAnyFile()
        {
            string folder = TestHost.Reset();
            string output = Path.Combine(folder, "out.txt");
            // With nothing registered, every figure in the report is zero, and only the report's
            // opening is compared.
            Assert.Equal(0, TestHost.RunProgram("--dry-run --out " + TestHost.Quote(output)));
            Assert.StartsWith("Mode=DryRun | Roots=0 | Local=0 B | Eligible=0 (0 B) | Offloaded=0 (0 B) | Failed=0", File.ReadAllText(output));

            string root = Path.Combine(folder, "OneDrive");
            // 20 MB is over the default 10 MB small-file limit, and the file has been idle for 240
            // hours, so it is eligible.
            string big = TestHost.MakeFile(root, "video.mp4", 20 * MB, 240);
            TestHost.Register("OneDrive", root);
            Assert.Equal(0, TestHost.RunProgram("--dry-run --out " + TestHost.Quote(output)));

            Assert.StartsWith("Mode=DryRun | Roots=1 | Local=20.0 MB | Eligible=1 (20.0 MB) | Offloaded=0 (0 B) | Failed=0", File.ReadAllText(output));
            // A dry run counts the file as eligible but leaves all 20 MB on disk.
            Assert.Equal(20 * MB, CloudInterop.GetOnDiskBytes(big));
            Assert.Contains("Mode=DryRun | Roots=1", File.ReadAllText(AppConfig.LogPath));
            // A dry run still writes the log but records no last run time.
            Assert.Null(AppConfig.Load().LastRunLocalTime);
        }

        [Fact]
        public void RunOnceOffloadsOneDriveByUnpinningAndDropboxThroughItsEvictCommand()
        {
            string folder = TestHost.Reset();
            string oneDrive = Path.Combine(folder, "OneDrive");
            string dropbox = Path.Combine(folder, "Dropbox");
            string odBig = TestHost.MakeFile(oneDrive, "big.iso", 20 * MB, 240);
            string odPinned = TestHost.MakeFile(oneDrive, "pinned.iso", 20 * MB, 240);
            string odSmall = TestHost.MakeFile(oneDrive, "notes.txt", 1000, 240);
            string dbBig = TestHost.MakeFile(dropbox, "big.zip", 30 * MB, 240);
            string dbPinned = TestHost.MakeFile(dropbox, "pinned.zip", 30 * MB, 240);
            // The pinned files are kept whatever their size. The 1000-byte notes.txt is kept as a
            // small file. That leaves big.iso (20 MB) and big.zip (30 MB) to offload.
            TestHost.Register("OneDrive", oneDrive, "--pinned", odPinned);
            TestHost.Register("Dropbox", dropbox, "--pinned", dbPinned);
            string output = Path.Combine(folder, "out.txt");

            Assert.Equal(0, TestHost.RunProgram("--run-once --out " + TestHost.Quote(output)));

            // Local is 20+20+30+30 MB plus 1000 B, which rounds away at one decimal, giving 100.0
            // MB. Eligible and offloaded are both 20+30 = 50.0 MB.
            Assert.Contains("Mode=RunOnce | Roots=2 | Local=100.0 MB | Eligible=2 (50.0 MB) | Offloaded=2 (50.0 MB) | Failed=0", File.ReadAllText(output));
            Assert.Equal(0, CloudInterop.GetOnDiskBytes(odBig));
            Assert.Equal(0, CloudInterop.GetOnDiskBytes(dbBig));
            // The offloaded OneDrive file keeps its logical length even though it holds no bytes
            // on disk.
            Assert.Equal(20 * MB, new FileInfo(odBig).Length);
            Assert.Equal(20 * MB, CloudInterop.GetOnDiskBytes(odPinned));
            Assert.Equal(30 * MB, CloudInterop.GetOnDiskBytes(dbPinned));
            Assert.Equal(1000, CloudInterop.GetOnDiskBytes(odSmall));
            AppConfig saved = AppConfig.Load();
            // The saved running total grows by exactly the 50 MB offloaded in this run.
            Assert.Equal(50 * MB, saved.TotalFreedBytes);
            Assert.Equal("Offloaded 2 files (50.0 MB)", saved.LastRunSummary);
            Assert.NotNull(saved.LastRunLocalTime);
            Assert.Contains("RUN: roots=2 local=100.0 MB offloaded=2 (50.0 MB) failed=0", File.ReadAllText(AppConfig.LogPath));
        }

        [Fact]
        public void AFailedEvictCommandCountsEveryFileAsFailedAndTheRunExitsWith2()
        {
            string folder = TestHost.Reset();
            string dropbox = Path.Combine(folder, "Dropbox");
            string big = TestHost.MakeFile(dropbox, "big.zip", 30 * MB, 240);
            TestHost.Register("Dropbox", dropbox);
            // A class that no provider answers for.
            using (RegistryKey manager = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager"))
            using (RegistryKey registration = manager.OpenSubKey(manager.GetSubKeyNames()[0], true))
            {
                // Only the Dropbox root is registered, so the first subkey under SyncRootManager
                // is its registration, opened writable so its evict-command class can be replaced.
                registration.SetValue("EvictCommandClsid", "00000000-0000-0000-0000-00000000beef");
            }
            string output = Path.Combine(folder, "out.txt");

            // One failed file makes the run exit with 2 instead of 0.
            Assert.Equal(2, TestHost.RunProgram("--run-once --out " + TestHost.Quote(output)));

            Assert.Contains("Offloaded=0 (0 B) | Failed=1", File.ReadAllText(output));
            Assert.Contains("ERROR evicting Dropbox", File.ReadAllText(AppConfig.LogPath));
            // The file that could not be evicted keeps all 30 MB locally.
            Assert.Equal(30 * MB, CloudInterop.GetOnDiskBytes(big));
        }

        [Fact]
        public void DisabledRootsAndRootsWhoseProviderIsStoppedAreCountedAndNotOffloaded()
        {
            string folder = TestHost.Reset();
            string disabled = Path.Combine(folder, "Work");
            string stopped = Path.Combine(folder, "Dropbox");
            string disabledBig = TestHost.MakeFile(disabled, "big.bin", 20 * MB, 240);
            string stoppedBig = TestHost.MakeFile(stopped, "big.bin", 20 * MB, 240);
            TestHost.Register("OneDrive", disabled);
            TestHost.Register("Dropbox", stopped);
            TestHost.StopProvider("Dropbox");
            AppConfig cfg = new AppConfig();
            // The disabled root is matched by the same path string that was registered.
            cfg.DisabledRoots.Add(disabled);

            // Execute is called with false here, yet neither file loses its bytes: one root is
            // disabled and the other's provider is stopped.
            RunReport report = OffloadEngine.Execute(cfg, false, null);

            Assert.Equal(2, report.Roots.Count);
            // Both roots are still scanned, so their 20 MB each make 40 MB local.
            Assert.Equal(40 * MB, report.TotalLocalBytes);
            // Only the enabled root counts towards what is eligible.
            Assert.Equal(1, report.TotalEligibleCount);
            Assert.Equal(0, report.TotalEvictedCount);
            RootScanResult off = report.Roots.Find(delegate(RootScanResult r) { return r.Root.LocalPath == stopped; });
            Assert.False(off.ProviderRunning);
            // The stopped root still lists its idle file as eligible, even though nothing is
            // offloaded.
            Assert.Single(off.EligiblePaths);
            Assert.Equal(20 * MB, CloudInterop.GetOnDiskBytes(disabledBig));
            Assert.Equal(20 * MB, CloudInterop.GetOnDiskBytes(stoppedBig));
        }

        [Fact]
        public void ScanRulesSortEachFileIntoKeptSkippedOrEligible()
        {
            string root = Path.Combine(TestHost.Reset(), "OneDrive");
            // At 0.5 MB this file is under the 1 MB small limit, so it is kept whatever its age.
            TestHost.MakeFile(root, "small.bin", MB / 2, 500);
            string pinned = TestHost.MakeFile(root, "pinned.bin", 3 * MB / 2, 500);
            string unsynced = TestHost.MakeFile(root, "unsynced.bin", 3 * MB / 2, 500);
            // At 1.5 MB this file lies between the limits and has been idle 50 hours, which is
            // more than MediumKeepHours 48, so it is eligible.
            string mediumOld = TestHost.MakeFile(root, "medium-old.bin", 3 * MB / 2, 50);
            // Idle only 30 hours, under 48, so this file is kept as recent.
            TestHost.MakeFile(root, "medium-recent.bin", 3 * MB / 2, 30);
            // At exactly 2 MB the file is not below the medium limit, so the large rule applies:
            // 30 hours is over LargeKeepHours 24, so it is eligible.
            string atMediumLimit = TestHost.MakeFile(root, "at-medium-limit.bin", 2 * MB, 30);
            string readLately = TestHost.MakeFile(root, "read-lately.bin", 3 * MB, 100);
            // The file's age argument is 100 hours, but a read two hours ago puts it among the
            // recent kept files, so last access time counts as use.
            File.SetLastAccessTimeUtc(readLately, System.DateTime.UtcNow.AddHours(-2));
            // Holds no bytes on disk: already online-only.
            using (FileStream hollow = File.Create(Path.Combine(root, "hollow.bin"))) { hollow.SetLength(3 * MB); }
            TestHost.Register("OneDrive", root, "--pinned", pinned, "--unsynced", unsynced);
            // This file is made after Register and ends up in the unsynced count beside
            // unsynced.bin, which brings that count to 2.
            TestHost.MakeFile(root, "not-a-placeholder.bin", 3 * MB, 500);
            AppConfig cfg = new AppConfig();
            cfg.SmallFileLimitMB = 1;
            cfg.MediumFileLimitMB = 2;
            cfg.MediumKeepHours = 48;
            cfg.LargeKeepHours = 24;

            RootScanResult rr = OffloadEngine.Execute(cfg, true, null).Roots[0];

            // Nine files are made. hollow.bin holds no local bytes and is not counted, leaving 8 =
            // 1 small + 1 pinned + 2 unsynced + 2 recent + 2 eligible.
            Assert.Equal(8, rr.LocalFileCount);
            Assert.Equal(1, rr.SmallKeptCount);
            Assert.Equal(1, rr.PinnedKeptCount);
            Assert.Equal(2, rr.UnsyncedSkippedCount);
            Assert.Equal(2, rr.RecentKeptCount);
            rr.EligiblePaths.Sort();
            // Sorting makes the comparison independent of the order the scan visits files.
            Assert.Equal(new[] { atMediumLimit, mediumOld }, rr.EligiblePaths);
            // The eligible bytes are 1.5 MB + 2 MB = 3.5 MB.
            Assert.Equal(7 * MB / 2, rr.EligibleBytes);
        }

        [Fact]
        public void ScanDoesNotEnterCacheGitOrLinkedFolders()
        {
            string folder = TestHost.Reset();
            string root = Path.Combine(folder, "Dropbox");
            string elsewhere = Path.Combine(folder, "elsewhere");
            // Every file is 2 MB and 500 hours old, so only where a file sits decides whether it
            // is counted.
            TestHost.MakeFile(root, "sub/counted.bin", 2 * MB, 500);
            TestHost.MakeFile(root, ".dropbox.cache/cached.bin", 2 * MB, 500);
            TestHost.MakeFile(root, ".git/objects.bin", 2 * MB, 500);
            TestHost.MakeFile(elsewhere, "linked.bin", 2 * MB, 500);
            Assert.Equal(0, symlink(elsewhere, Path.Combine(root, "link")));
            TestHost.Register("Dropbox", root);

            RunReport report = OffloadEngine.Execute(new AppConfig(), true, null);

            // Only sub/counted.bin is counted: an ordinary subfolder is entered, while
            // .dropbox.cache, .git and the symlinked folder are not.
            Assert.Equal(1, report.Roots[0].LocalFileCount);
            Assert.Equal(2 * MB, report.TotalLocalBytes);
        }
    }
}
