/*
 * Scans each registered sync root for files that still take local space, sorts them by pin state,
 * sync state, size and age, and, unless it is a dry run, frees the eligible ones through the
 * provider. Execute gets the roots from CloudInterop and calls ScanRoot for each one to fill a
 * RootScanResult. It then evicts through the Dropbox COM command or by unpinning, and adds each
 * root's numbers into one RunReport. A real run also stores the totals and a summary in the given
 * AppConfig and saves it, while a dry run leaves the config untouched.
 */
namespace SmartOnlineOnly
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    public static class OffloadEngine
    {
        /// <summary>
        /// Sequential Unicode layout, so the fields line up with the native find data that
        /// FindFirstFileW fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            /// <summary>
            /// For an entry with the reparse point attribute, this holds its reparse tag, the only
            /// field IsSymlinkOrJunction reads.
            /// </summary>
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;

        /// <summary>
        /// Reads the folder's own directory entry and checks its reparse tag. Only mount points and
        /// symbolic links match, so folders with any other reparse tag are still scanned, and a
        /// folder that can't be looked up counts as no link.
        /// </summary>
        private static bool IsSymlinkOrJunction(string dirPath)
        {
            WIN32_FIND_DATA fd;
            // A trailing backslash would make the search fail rather than return the folder's own
            // entry.
            IntPtr handle = FindFirstFileW(dirPath.TrimEnd('\\'), out fd);
            if (handle == new IntPtr(-1))
            {
                return false;
            }
            FindClose(handle);
            return fd.dwReserved0 == IO_REPARSE_TAG_MOUNT_POINT || fd.dwReserved0 == IO_REPARSE_TAG_SYMLINK;
        }

        /// <summary>
        /// Scans every discovered root and returns the filled report. Eviction happens only on a
        /// real run, for a root not in DisabledRoots whose provider process is running. onProgress
        /// may be null.
        /// </summary>
        public static RunReport Execute(AppConfig cfg, bool dryRun, Action<string> onProgress)
        {
            RunReport report = new RunReport();
            report.DryRun = dryRun;
            report.CompletedLocal = DateTime.Now;

            List<SyncRootInfo> roots = CloudInterop.DiscoverSyncRoots();
            // Megabyte limits turn into bytes. The medium limit is raised to at least the small
            // one, so with Small=10 and Medium=4 every file of 10 MB or more takes the large keep
            // time.
            long smallBytes = ((long)cfg.SmallFileLimitMB) * 1024L * 1024L;
            long mediumBytes = ((long)Math.Max(cfg.SmallFileLimitMB, cfg.MediumFileLimitMB)) * 1024L * 1024L;
            // Taken once, so every file in the run is aged against the same instant.
            DateTime nowUtc = DateTime.UtcNow;

            foreach (SyncRootInfo root in roots)
            {
                bool enabled = !cfg.DisabledRoots.Contains(root.LocalPath);
                bool running = CloudInterop.IsProviderRunning(root.Kind);
                RootScanResult rootResult = new RootScanResult();
                rootResult.Root = root;
                rootResult.Enabled = enabled;
                rootResult.ProviderRunning = running;
                if (onProgress != null) { onProgress("Scanning " + root.DisplayName + "..."); }
                ScanRoot(root.LocalPath, smallBytes, mediumBytes, cfg.MediumKeepHours, cfg.LargeKeepHours, nowUtc, rootResult);
                // Local bytes count every root, disabled or not, while the eligible totals below
                // count only enabled roots.
                report.TotalLocalBytes += rootResult.LocalBytes;
                if (enabled)
                {
                    report.TotalEligibleBytes += rootResult.EligibleBytes;
                    report.TotalEligibleCount += rootResult.EligiblePaths.Count;
                }
                // Disabled roots and dry runs are still scanned for the report. Eviction also
                // waits for the provider to be running, since it is the provider that frees the
                // data.
                if (!dryRun && enabled && running && rootResult.EligiblePaths.Count > 0)
                {
                    if (onProgress != null) { onProgress("Offloading " + rootResult.EligiblePaths.Count + " files (" + FormatBytes(rootResult.EligibleBytes) + ") from " + root.DisplayName + "..."); }
                    int evicted = 0, failed = 0;
                    // The Dropbox evict command is a COM shell command; it is invoked on a
                    // dedicated STA thread.
                    if (root.Kind == CloudProviderKind.Dropbox && root.EvictCommandClsid != null)
                    {
                        Guid clsid = root.EvictCommandClsid.Value;
                        List<string> pathsCopy = new List<string>(rootResult.EligiblePaths);
                        Exception staEx = null;
                        // evicted and failed are written by this thread and read only after Join.
                        Thread t = new Thread(delegate()
                        {
                            // 15 seconds is how long the eviction waits for the files to leave the
                            // disk before counting the rest as failed.
                            try { evicted = CloudInterop.EvictDropboxFiles(clsid, pathsCopy, 15, out failed); }
                            catch (Exception ex) { staEx = ex; }
                        });
                        // Must be set before Start, because the COM command is created on this
                        // thread.
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start();
                        t.Join();
                        // When the call throws, evicted stays 0, so every path counts as failed.
                        if (staEx != null) { AppConfig.AppendLog("ERROR evicting " + root.DisplayName + ": " + staEx.Message); failed = pathsCopy.Count - evicted; }
                    }
                    else
                    {
                        // Other providers are unpinned one file at a time, and each file that
                        // can't be opened or unpinned counts as failed.
                        foreach (string p in rootResult.EligiblePaths)
                        {
                            if (CloudInterop.SetUnpinnedNative(p)) { evicted++; } else { failed++; }
                        }
                    }
                    rootResult.EvictedCount = evicted;
                    rootResult.FailedCount = failed;
                    // scale byte estimate by success ratio
                    if (rootResult.EligiblePaths.Count > 0)
                    {
                        // With 3 of 4 files evicted from 800 MB eligible, the ratio is 0.75 and
                        // 600 MB is reported, whatever the sizes of the files that actually went.
                        double ratio = (double)evicted / rootResult.EligiblePaths.Count;
                        rootResult.EvictedBytes = (long)(rootResult.EligibleBytes * ratio);
                    }
                    report.TotalEvictedCount += rootResult.EvictedCount;
                    report.TotalEvictedBytes += rootResult.EvictedBytes;
                    report.TotalFailedCount += rootResult.FailedCount;
                }
                report.Roots.Add(rootResult);
            }

            // Overwrites the start time, so the report carries the end of the run.
            report.CompletedLocal = DateTime.Now;
            if (!dryRun)
            {
                // Adds to a running total across runs that is kept in the config.
                cfg.TotalFreedBytes += report.TotalEvictedBytes;
                cfg.LastRunLocalTime = report.CompletedLocal.ToString("yyyy-MM-dd h:mm tt");
                cfg.LastRunSummary =
                    report.TotalEvictedCount > 0
                    ? "Offloaded " + report.TotalEvictedCount + " files (" + FormatBytes(report.TotalEvictedBytes) + ")"
                    : "All clear (nothing ready to offload)";
                cfg.Save();
                AppConfig.AppendLog("RUN: roots=" + report.Roots.Count + " local=" + FormatBytes(report.TotalLocalBytes) + " offloaded=" + report.TotalEvictedCount + " (" + FormatBytes(report.TotalEvictedBytes) + ") failed=" + report.TotalFailedCount);
            }
            return report;
        }

        // Iterative DirectoryInfo/FileInfo enumeration; does not descend into symlinks/junctions
        // and skips the .dropbox.cache and .git folders.
        private static void ScanRoot(string rootPath, long smallBytes, long mediumBytes, double mediumKeepHours, double largeKeepHours, DateTime nowUtc, RootScanResult rootResult)
        {
            // An explicit stack instead of recursion, so deep trees can't overflow the call stack.
            // Folders come off last-in first-out, which gives a depth-first order.
            Stack<string> stack = new Stack<string>();
            stack.Push(rootPath);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                try
                {
                    DirectoryInfo di = new DirectoryInfo(dir);
                    foreach (FileInfo fi in di.EnumerateFiles())
                    {
                        // Files holding no bytes on disk, whether online-only placeholders or
                        // unreadable files, are skipped before any counting.
                        long size = CloudInterop.GetOnDiskBytes(fi.FullName);
                        if (size <= 0) { continue; }
                        rootResult.LocalFileCount++;
                        rootResult.LocalBytes += size;

                        int pinState, syncState;
                        // A file with local bytes that is no placeholder isn't managed by the
                        // provider, so it is counted with the unsynced files and left alone.
                        bool isCf = CloudInterop.TryGetPlaceholderState(fi.FullName, out pinState, out syncState);
                        if (!isCf)
                        {
                            rootResult.UnsyncedSkippedCount++;
                            continue;
                        }

                        // Pin state 1 is pinned and sync state 1 is in sync. Because this check
                        // comes first, a pinned file is kept whatever its sync state.
                        if (pinState == 1)
                        {
                            rootResult.PinnedKeptCount++;
                            continue;
                        }
                        if (syncState != 1)
                        {
                            rootResult.UnsyncedSkippedCount++;
                            continue;
                        }

                        if (size < smallBytes)
                        {
                            rootResult.SmallKeptCount++;
                            rootResult.SmallKeptBytes += size;
                            continue;
                        }

                        // Takes the later of write and access time, so a file that was only read
                        // recently also counts as in use.
                        DateTime last = fi.LastWriteTimeUtc > fi.LastAccessTimeUtc ? fi.LastWriteTimeUtc : fi.LastAccessTimeUtc;
                        double hoursOld = (nowUtc - last).TotalHours;
                        // With 10 MB and 100 MB limits, a 50 MB file must be idle for
                        // mediumKeepHours and a 200 MB one for largeKeepHours. A timestamp in the
                        // future gives a negative age and keeps the file.
                        double keepHours = size >= mediumBytes ? largeKeepHours : mediumKeepHours;
                        if (hoursOld >= keepHours)
                        {
                            rootResult.EligiblePaths.Add(fi.FullName);
                            rootResult.EligibleBytes += size;
                        }
                        else
                        {
                            rootResult.RecentKeptCount++;
                            rootResult.RecentKeptBytes += size;
                        }
                    }

                    foreach (DirectoryInfo sub in di.EnumerateDirectories())
                    {
                        string name = sub.Name;
                        if (string.Equals(name, ".dropbox.cache", StringComparison.OrdinalIgnoreCase)) { continue; }
                        if (string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase)) { continue; }
                        // The attribute test comes first, so the extra lookup runs only on reparse
                        // points.
                        if ((sub.Attributes & FileAttributes.ReparsePoint) != 0 && IsSymlinkOrJunction(sub.FullName)) { continue; }
                        stack.Push(sub.FullName);
                    }
                }
                catch
                {
                    // unreadable/locked dir - skip, don't fail run
                }
            }
        }

        /// <summary>
        /// Uses binary units, and negatives show as 0 B. For example, 5,242,880 gives "5.0 MB" and
        /// 1,610,612,736 gives "1.50 GB", with the current culture's decimal separator.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 0) { bytes = 0; }
            if (bytes >= 1099511627776L) { return (bytes / 1099511627776.0).ToString("0.00") + " TB"; }
            if (bytes >= 1073741824L) { return (bytes / 1073741824.0).ToString("0.00") + " GB"; }
            if (bytes >= 1048576L) { return (bytes / 1048576.0).ToString("0.0") + " MB"; }
            if (bytes >= 1024L) { return (bytes / 1024.0).ToString("0") + " KB"; }
            return bytes + " B";
        }
    }
}
