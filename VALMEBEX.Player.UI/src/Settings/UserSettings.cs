/*
 * The user's preferences: save folder and mode, album folders, speed limit, volume, language and
 * colour theme. Each one is kept in the registry under the path given.
 */
using System;

namespace VALMEBEX.Player.UI.Settings
{
    public class UserSettings : RegistrySettings
    {
        public UserSettings(string registryPath)
            : base(registryPath)
        {
        }

        public string SaveToFolder
        {
            get { return GetString("SaveToFolder", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)); }
            set { SetString("SaveToFolder", value); }
        }

        public bool IsSaveToFolderAutomatically
        {
            get { return Get<bool>("IsSaveToFolderAutomatically") ?? true; }
            set { Set<bool>("IsSaveToFolderAutomatically", value); }
        }

        public bool IsCreateDirectoryStructureForAlbum
        {
            get { return Get<bool>("IsCreateDirectoryStructureForAlbum") ?? true; }
            set { Set<bool>("IsCreateDirectoryStructureForAlbum", value); }
        }

        public int LimitOfSpeedDownload
        {
            get { return Get<int>("LimitOfSpeedDownload") ?? 0; }
            set { Set<int>("LimitOfSpeedDownload", value); }
        }

        public bool HasAnyDownloadsCompleted
        {
            get { return Get<bool>("HasAnyDownloadsCompleted") ?? false; }
            set { Set<bool>("HasAnyDownloadsCompleted", value); }
        }

        public double VolumeLevel
        {
            get { return Get<double>("VolumeLevel") ?? 50; }
            set { Set<double>("VolumeLevel", value); }
        }

        /// <summary>
        /// The interface language as an IETF tag, such as "en-US".
        /// </summary>
        public string Culture
        {
            get { return GetString("Culture", "en-US"); }
            set { SetString("Culture", value); }
        }

        public string ColorTheme
        {
            get { return GetString("ColorTheme", "Raspberry"); }
            set { SetString("ColorTheme", value); }
        }
    }
}
