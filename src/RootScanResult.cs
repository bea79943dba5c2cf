/*
 * Holds one sync root's scan and offload figures: counts and byte totals of files kept, skipped,
 * eligible and evicted, plus the eligible paths. MainForm reads it to fill one row of the folder
 * list.
 */
using System.Collections.Generic;

namespace SmartOnlineOnly
{
    public sealed class RootScanResult
    {
        public SyncRootInfo Root { get; set; }
        public bool Enabled { get; set; }
        public bool ProviderRunning { get; set; }

        public int LocalFileCount { get; set; }
        public long LocalBytes { get; set; }

        public int SmallKeptCount { get; set; }
        public long SmallKeptBytes { get; set; }

        public int RecentKeptCount { get; set; }
        public long RecentKeptBytes { get; set; }

        public int PinnedKeptCount { get; set; }
        public int UnsyncedSkippedCount { get; set; }

        public List<string> EligiblePaths { get; set; }
        public long EligibleBytes { get; set; }

        public int EvictedCount { get; set; }
        public long EvictedBytes { get; set; }
        public int FailedCount { get; set; }

        /// <summary>
        /// The list starts empty rather than null, so a root with nothing eligible reports a Count
        /// of 0.
        /// </summary>
        public RootScanResult() { EligiblePaths = new List<string>(); }
    }
}
