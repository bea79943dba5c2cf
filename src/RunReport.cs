/*
 * Holds the totals of one run and each root's result, filled in by OffloadEngine.Execute. The
 * constructor gives Roots an empty list, so results can be added at once.
 */
namespace SmartOnlineOnly
{
    using System;
    using System.Collections.Generic;

    public sealed class RunReport
    {
        public bool DryRun { get; set; }
        public DateTime CompletedLocal { get; set; }
        public List<RootScanResult> Roots { get; set; }
        public long TotalLocalBytes { get; set; }
        public long TotalEligibleBytes { get; set; }
        public int TotalEligibleCount { get; set; }
        public long TotalEvictedBytes { get; set; }
        public int TotalEvictedCount { get; set; }
        public int TotalFailedCount { get; set; }

        public RunReport()
        {
            this.Roots = new List<RootScanResult>();
        }
    }
}
