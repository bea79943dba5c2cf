// Stand-in for what installing a Dropbox or OneDrive client does to a folder, for trying the
// program here: registers the folder as a sync root of that provider where the program looks for
// them, marks the files in it as in-sync placeholders (with chosen files left pinned or not in
// sync), and starts a process named after the provider, which runs until it is stopped
// (pkill -x Dropbox). Any other provider name registers a plain Cloud Files root.
//
// mono provider.exe <Dropbox|OneDrive|other> <folder> [--pinned <file>]... [--unsynced <file>]...
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

internal static class Provider
{
    // The class that the ole32 stand-in answers for; a Dropbox root names it as its evict command.
    private const string EvictCommandClsid = "162fc8c4-fb14-48a9-ace3-597ceed6aa84";
    private const string UserSid = "S-1-5-21-1000";

    [DllImport("libc", SetLastError = true)]
    private static extern int setxattr(string path, string name, byte[] value, UIntPtr size, int flags);

    private static int Main(string[] args)
    {
        if (args.Length < 2 || !Directory.Exists(args[1]))
        {
            Console.Error.WriteLine("usage: provider.exe <Dropbox|OneDrive|other> <folder> [--pinned <file>]... [--unsynced <file>]...");
            return 1;
        }
        string kind = args[0];
        string folder = Path.GetFullPath(args[1]);
        List<string> pinned = new List<string>();
        List<string> unsynced = new List<string>();
        for (int i = 2; i < args.Length - 1; i += 2)
        {
            (args[i] == "--pinned" ? pinned : unsynced).Add(Path.GetFullPath(args[i + 1]));
        }

        string id = kind + "!" + UserSid + "!" + folder.Replace('/', '_');
        using (RegistryKey registration = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + id))
        using (RegistryKey users = registration.CreateSubKey("UserSyncRoots"))
        {
            users.SetValue(UserSid, folder);
            if (kind == "Dropbox") { registration.SetValue("EvictCommandClsid", EvictCommandClsid); }
        }

        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            string state = (pinned.Contains(file) ? "1" : "0") + "," + (unsynced.Contains(file) ? "0" : "1");
            byte[] value = Encoding.ASCII.GetBytes(state);
            if (setxattr(file, "user.cf.placeholder", value, (UIntPtr)value.Length, 0) != 0)
            {
                Console.Error.WriteLine("cannot mark " + file + ": errno " + Marshal.GetLastWin32Error());
                return 1;
            }
        }

        string process = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, kind);
        if (File.Exists(process) && Process.GetProcessesByName(kind).Length == 0)
        {
            Process.Start(new ProcessStartInfo(process, "infinity") { UseShellExecute = false });
        }
        Console.WriteLine("Registered " + folder + " as a " + kind + " sync root.");
        return 0;
    }
}
