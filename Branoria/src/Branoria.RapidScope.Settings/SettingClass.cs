using System;
using System.IO;

namespace Branoria.RapidScope.Settings
{
    /// <summary>
    /// Settings kept in the user's INI file, one section per settings class.
    /// </summary>
    public abstract class SettingClass
    {
        public const string SettingFileName = "Settings.ini";

        public static string VendorName { get; set; } = "";
        public static string ApplicationName { get; set; } = "";
        public static string TargetProductName { get; set; } = "";

        /// <summary>
        /// The user's settings file: Vendor/Application[/TargetProduct]/Settings.ini under the
        /// user's application data folder.
        /// </summary>
        public static string SettingFilePathUser
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    VendorName, ApplicationName, TargetProductName, SettingFileName);
            }
        }

        /// <summary>
        /// Makes an empty settings file if there is none, so every setting takes its default.
        /// </summary>
        public static void PrepareUserSettingFile(string settingFilePath)
        {
            if (!File.Exists(settingFilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingFilePath)));
                File.WriteAllText(settingFilePath, "");
            }
        }

        public abstract void SaveSettings(string settingFilePath);

        public abstract void RestoreSettings(string settingFilePath, bool fullRestore = true);
    }
}
