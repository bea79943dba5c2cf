namespace SmartOnlineOnly.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// Keeps the tests off the user's own settings and sync roots: the settings folder and the
    /// machine registry (where sync roots are registered) point into a temporary folder, for this
    /// process and the programs it starts. Sync roots are made with the provider stand-in in
    /// stubs/bin, which the README's test command builds and loads.
    /// </summary>
    /// <summary>
    /// The tests share the process environment, the registry and the provider processes, so they
    /// run one at a time in one collection, which stops the providers and removes the temporary
    /// folder when it is done.
    /// </summary>
    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostCollection>, IDisposable
    {
        public void Dispose()
        {
            TestHost.StopProvider("Dropbox");
            TestHost.StopProvider("OneDrive");
            if (Directory.Exists(TestHost.Root)) { Directory.Delete(TestHost.Root, true); }
        }
    }

    internal static class TestHost
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "smartonlineonly-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string StubsBin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "bin"));
        public const long MB = 1024 * 1024;

        static TestHost()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        /// <summary>
        /// No sync roots, no settings and no provider running; returns a new empty folder.
        /// </summary>
        public static string Reset()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager", false);
            if (Directory.Exists(AppConfig.FolderPath)) { Directory.Delete(AppConfig.FolderPath, true); }
            StopProvider("Dropbox");
            StopProvider("OneDrive");
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void StopProvider(string kind)
        {
            // Not a child of this process: it is gone once no process of that name is left.
            for (int i = 0; i < 200; i++)
            {
                Process[] running = Process.GetProcessesByName(kind);
                if (running.Length == 0) { return; }
                foreach (Process p in running) { try { p.Kill(); } catch (InvalidOperationException) { } }
                System.Threading.Thread.Sleep(50);
            }
            Assert.True(false, kind + " did not stop");
        }

        /// <summary>
        /// A file of real (allocated) bytes, last written and read hoursOld ago.
        /// </summary>
        public static string MakeFile(string folder, string name, long bytes, double hoursOld)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
            DateTime when = DateTime.UtcNow.AddHours(-hoursOld);
            File.SetLastWriteTimeUtc(path, when);
            File.SetLastAccessTimeUtc(path, when);
            return path;
        }

        /// <summary>
        /// Registers the folder as a sync root of the provider, marks its files as placeholders
        /// and starts the provider's process. Extra arguments: --pinned FILE, --unsynced FILE.
        /// </summary>
        public static void Register(string kind, string folder, params string[] extra)
        {
            Assert.Equal(0, Run("mono", Quote(Path.Combine(StubsBin, "provider.exe")) + " " + kind + " " + Quote(folder) + " " + string.Join(" ", Array.ConvertAll(extra, Quote))));
        }

        /// <summary>
        /// Starts the built program as a user does and returns its exit code.
        /// </summary>
        public static int RunProgram(string args)
        {
            return Run("mono", Quote(typeof(MainForm).Assembly.Location) + " " + args);
        }

        public static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        private static int Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(120000), file + " " + args + " did not finish");
                return p.ExitCode;
            }
        }
    }
}
