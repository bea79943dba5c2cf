namespace SmartOnlineOnly
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Settings and log, kept side by side in one folder under the user's local application data.
    /// Every public property is written to the settings file.
    /// </summary>
    public sealed class AppConfig
    {
        public bool Enabled { get; set; }
        public int SmallFileLimitMB { get; set; }
        public int MediumFileLimitMB { get; set; }
        public int MediumKeepHours { get; set; }
        public int LargeKeepHours { get; set; }
        public int CheckIntervalHours { get; set; }
        public List<string> DisabledRoots { get; set; }
        public long TotalFreedBytes { get; set; }
        public string LastRunLocalTime { get; set; }
        public string LastRunSummary { get; set; }

        /// <summary>
        /// A first run's defaults; a settings file that lacks a value keeps the default too.
        /// </summary>
        public AppConfig()
        {
            Enabled = true;
            SmallFileLimitMB = 10;
            MediumFileLimitMB = 100;
            MediumKeepHours = 72;
            LargeKeepHours = 24;
            CheckIntervalHours = 6;
            DisabledRoots = new List<string>();
            LastRunSummary = "Not run yet";
        }

        // Read on every use rather than cached, so the folder follows the environment it runs in.
        public static string FolderPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartOnlineOnly"); }
        }

        public static string LogPath
        {
            get { return Path.Combine(FolderPath, "log.txt"); }
        }

        private static string SettingsPath
        {
            get { return Path.Combine(FolderPath, "settings.xml"); }
        }

        public static AppConfig Load()
        {
            if (!File.Exists(SettingsPath))
            {
                return new AppConfig();
            }
            using (FileStream fs = File.OpenRead(SettingsPath))
            {
                return (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(fs);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(FolderPath);
            using (FileStream fs = File.Create(SettingsPath))
            {
                new XmlSerializer(typeof(AppConfig)).Serialize(fs, this);
            }
        }

        public static void AppendLog(string line)
        {
            Directory.CreateDirectory(FolderPath);
            File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
        }
    }
}
