/*
 * Round-trips AppConfig through Save and Load after TestHost.Reset, first checking the defaults
 * Load returns when no settings file exists.
 */
namespace SmartOnlineOnly.Tests
{
    using Xunit;

    /// <summary>
    /// This class shares the settings folder with the other "Host" classes, so it runs one at a
    /// time with them.
    /// </summary>
    [Collection("Host")]
    public class SetupTests
    {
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
            // This value is above int.MaxValue (2,147,483,647), so the round trip shows the freed
            // total survives as a 64-bit number.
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
    }
}
