namespace SmartOnlineOnly
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;
    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Dropbox roots with an evict command go through the COM path; all other roots are unpinned
    /// file by file.
    /// </summary>
    public enum CloudProviderKind { Dropbox, OneDrive, OtherCfApi }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("a08ce4d0-fa25-44ab-b57c-c7b1c323e0b9")]
    internal interface IExplorerCommand
    {
        /// <summary>
        /// PreserveSig returns HRESULTs instead of throwing; the member order must match the native
        /// vtable.
        /// </summary>
        [PreserveSig] int GetTitle(IShellItemArray psiItemArray, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
        [PreserveSig] int GetIcon(IShellItemArray psiItemArray, [MarshalAs(UnmanagedType.LPWStr)] out string ppszIcon);
        [PreserveSig] int GetToolTip(IShellItemArray psiItemArray, [MarshalAs(UnmanagedType.LPWStr)] out string ppszInfotip);
        [PreserveSig] int GetCanonicalName(out Guid pguidCommandName);
        [PreserveSig] int GetState(IShellItemArray psiItemArray, bool fOkToBeSlow, out uint pCmdState);
        [PreserveSig] int Invoke(IShellItemArray psiItemArray, IntPtr pbc);
        [PreserveSig] int GetFlags(out uint pFlags);
        [PreserveSig] int EnumSubCommands(out IntPtr ppEnum);
    }

    /// <summary>
    /// The shell's array of items that IExplorerCommand is invoked on. It is only handed through,
    /// so none of its members are declared.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("b63ea76d-1f85-456f-a19c-48159efa858b")]
    internal interface IShellItemArray
    {
    }

    /// <summary>
    /// The Windows calls behind the scan and the offload: sync root discovery in the registry,
    /// on-disk size, placeholder and pin state, and the Dropbox evict command.
    /// </summary>
    internal static class CloudInterop
    {
        private const string SyncRootManagerKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";
        // The value of a Dropbox registration that holds the CLSID of its evict command.
        private const string EvictCommandValueName = "EvictCommandClsid";

        private const int CF_PLACEHOLDER_INFO_BASIC = 0;
        private const int CF_PIN_STATE_UNPINNED = 2;
        private const int CF_SET_PIN_FLAG_NONE = 0;
        // Basic info is the pin and in-sync states, two file ids and the file identity, which
        // can take up to 4 KB.
        private const int PlaceholderInfoBufferSize = 4096 + 32;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);

        [DllImport("cldapi.dll")]
        private static extern int CfGetPlaceholderInfo(SafeFileHandle FileHandle, int InfoClass, IntPtr InfoBuffer, uint InfoBufferLength, out uint ReturnedLength);

        [DllImport("cldapi.dll")]
        private static extern int CfSetPinState(SafeFileHandle FileHandle, int PinState, int PinFlags, IntPtr Overlapped);

        // In-process shell extension or out-of-process server, whichever the provider registered.
        private const uint CLSCTX_INPROC_SERVER_OR_LOCAL_SERVER = 0x1 | 0x4;

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance([In] ref Guid rclsid, IntPtr pUnkOuter, uint dwClsContext, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IExplorerCommand ppv);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ILCreateFromPathW(string pszPath);

        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);

        [DllImport("shell32.dll")]
        private static extern int SHCreateShellItemArrayFromIDLists(uint cidl, IntPtr[] rgpidl, out IShellItemArray ppsiItemArray);

        /// <summary>
        /// One root per folder under a registration's UserSyncRoots, whoever the user; folders
        /// that no longer exist are left out.
        /// </summary>
        public static List<SyncRootInfo> DiscoverSyncRoots()
        {
            List<SyncRootInfo> roots = new List<SyncRootInfo>();
            // The 64-bit view, where the registrations are, also from a 32-bit process.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey manager = machine.OpenSubKey(SyncRootManagerKey))
            {
                if (manager == null) { return roots; }
                foreach (string id in manager.GetSubKeyNames())
                {
                    using (RegistryKey registration = manager.OpenSubKey(id))
                    using (RegistryKey users = registration.OpenSubKey("UserSyncRoots"))
                    {
                        if (users == null) { continue; }
                        // Registrations are named "<provider>!<user SID>!<account>".
                        CloudProviderKind kind = CloudProviderKind.OtherCfApi;
                        if (id.StartsWith("Dropbox!", StringComparison.OrdinalIgnoreCase)) { kind = CloudProviderKind.Dropbox; }
                        if (id.StartsWith("OneDrive!", StringComparison.OrdinalIgnoreCase)) { kind = CloudProviderKind.OneDrive; }
                        Guid? evictClsid = null;
                        Guid parsed;
                        if (kind == CloudProviderKind.Dropbox && Guid.TryParse(registration.GetValue(EvictCommandValueName) as string, out parsed))
                        {
                            evictClsid = parsed;
                        }
                        foreach (string sid in users.GetValueNames())
                        {
                            string path = users.GetValue(sid) as string;
                            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) { continue; }
                            SyncRootInfo root = new SyncRootInfo();
                            root.DisplayName = new DirectoryInfo(path).Name;
                            root.LocalPath = path;
                            root.Kind = kind;
                            root.EvictCommandClsid = evictClsid;
                            roots.Add(root);
                        }
                    }
                }
            }
            return roots;
        }

        public static bool IsProviderRunning(CloudProviderKind kind)
        {
            // Other Cloud Files providers have no one process to look for.
            if (kind == CloudProviderKind.OtherCfApi) { return true; }
            Process[] found = Process.GetProcessesByName(kind.ToString());
            foreach (Process p in found) { p.Dispose(); }
            return found.Length > 0;
        }

        /// <summary>
        /// The bytes the file really holds on disk: 0 for an online-only placeholder and for a
        /// file that can't be read.
        /// </summary>
        public static long GetOnDiskBytes(string path)
        {
            uint high;
            uint low = GetCompressedFileSizeW(path, out high);
            // INVALID_FILE_SIZE is a valid low word too; only the last error tells a failure.
            if (low == 0xFFFFFFFF && Marshal.GetLastWin32Error() != 0) { return 0; }
            return ((long)high << 32) | low;
        }

        /// <summary>
        /// False when the file is no placeholder or can't be opened.
        /// </summary>
        public static bool TryGetPlaceholderState(string path, out int pinState, out int syncState)
        {
            pinState = 0;
            syncState = 0;
            IntPtr info = Marshal.AllocHGlobal(PlaceholderInfoBufferSize);
            try
            {
                using (FileStream fs = OpenForState(path))
                {
                    uint returned;
                    if (CfGetPlaceholderInfo(fs.SafeFileHandle, CF_PLACEHOLDER_INFO_BASIC, info, PlaceholderInfoBufferSize, out returned) != 0) { return false; }
                }
                pinState = Marshal.ReadInt32(info, 0);
                syncState = Marshal.ReadInt32(info, 4);
                return true;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(info); }
        }

        /// <summary>
        /// Unpinning hands the file back to its provider, which then frees its local copy.
        /// </summary>
        public static bool SetUnpinnedNative(string path)
        {
            try
            {
                using (FileStream fs = OpenForState(path))
                {
                    return CfSetPinState(fs.SafeFileHandle, CF_PIN_STATE_UNPINNED, CF_SET_PIN_FLAG_NONE, IntPtr.Zero) == 0;
                }
            }
            catch { return false; }
        }

        // Others may go on reading, writing or deleting the file while it is open here.
        private static FileStream OpenForState(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Invokes the evict command on all paths at once, then waits up to timeoutSeconds for
        /// them to hold no bytes on disk. Those count as evicted, the rest as failed. Runs on an
        /// STA thread.
        /// </summary>
        public static int EvictDropboxFiles(Guid clsid, List<string> paths, int timeoutSeconds, out int failed)
        {
            IExplorerCommand command = null;
            IShellItemArray items = null;
            List<IntPtr> pidls = new List<IntPtr>();
            try
            {
                Guid iid = typeof(IExplorerCommand).GUID;
                Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER_OR_LOCAL_SERVER, ref iid, out command));
                foreach (string p in paths)
                {
                    IntPtr pidl = ILCreateFromPathW(p);
                    if (pidl != IntPtr.Zero) { pidls.Add(pidl); }
                }
                Marshal.ThrowExceptionForHR(SHCreateShellItemArrayFromIDLists((uint)pidls.Count, pidls.ToArray(), out items));
                Marshal.ThrowExceptionForHR(command.Invoke(items, IntPtr.Zero));
            }
            finally
            {
                foreach (IntPtr pidl in pidls) { ILFree(pidl); }
                if (items != null) { Marshal.ReleaseComObject(items); }
                if (command != null) { Marshal.ReleaseComObject(command); }
            }

            // The command only starts the eviction; the provider frees the files afterwards.
            List<string> pending = new List<string>(paths);
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                pending.RemoveAll(delegate(string p) { return GetOnDiskBytes(p) <= 0; });
                if (pending.Count == 0 || DateTime.UtcNow >= deadline) { break; }
                Thread.Sleep(250);
            }
            failed = pending.Count;
            return paths.Count - pending.Count;
        }
    }
}
