namespace SmartOnlineOnly
{
    using System;

    /// <summary>
    /// One registered sync root of the current machine. EvictCommandClsid is set only for Dropbox
    /// roots whose registration names an evict command.
    /// </summary>
    public sealed class SyncRootInfo
    {
        public string DisplayName { get; set; }
        public string LocalPath { get; set; }
        public CloudProviderKind Kind { get; set; }
        public Guid? EvictCommandClsid { get; set; }
    }
}
