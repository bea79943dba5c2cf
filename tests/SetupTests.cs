namespace SmartOnlineOnly.Tests
{
    using System.IO;
    using Microsoft.Win32;
    using Xunit;

    public class SetupTests
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void SettingsSurviveSaveAndLoad_AndAMissingFileGivesTheDefaults()
        {
            TestHost.Reset();
            AppConfig fresh = AppConfig.Load();
            Assert.True(fresh.Enabled);
            Assert.Equal(10, fresh.SmallFileLimitMB);
            Assert.Equal(100, fresh.MediumFileLimitMB);
            Assert.Empty(fresh.DisabledRoots);

            fresh.Enabled = false;
            fresh.LargeKeepHours = 5;
            fresh.DisabledRoots.Add("/data/one");
            fresh.TotalFreedBytes = 12345678901L;
            fresh.LastRunSummary = "Offloaded 1 files (1 MB)";
            fresh.Save();

            AppConfig loaded = AppConfig.Load();
            Assert.False(loaded.Enabled);
            Assert.Equal(5, loaded.LargeKeepHours);
            Assert.Equal(new[] { "/data/one" }, loaded.DisabledRoots);
            Assert.Equal(12345678901L, loaded.TotalFreedBytes);
            Assert.Equal("Offloaded 1 files (1 MB)", loaded.LastRunSummary);
        }

        // The Run entry is the user's own registry; whatever was there is put back.
        [Fact]
        public void StartupEntryIsWrittenSeenAndRemoved_AndUninstallRemovesItWithTheSettingsFolder()
        {
            TestHost.Reset();
            bool before = Installer.IsAutoStartEnabled();
            try
            {
                Installer.SetAutoStart(true);
                Assert.True(Installer.IsAutoStartEnabled());
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                {
                    Assert.Equal("\"" + Installer.CurrentExePath + "\" --background", run.GetValue("SmartOnlineOnly"));
                }
                Installer.SetAutoStart(false);
                Assert.False(Installer.IsAutoStartEnabled());

                Installer.SetAutoStart(true);
                new AppConfig().Save();
                AppConfig.AppendLog("before uninstall");
                Installer.UninstallSelf();
                Assert.False(Installer.IsAutoStartEnabled());
                Assert.False(Directory.Exists(AppConfig.FolderPath));
            }
            finally
            {
                Installer.SetAutoStart(before);
            }
        }
    }
}
