/*
 * Chooses where downloads go. With saving to the folder set automatically, a track goes to the
 * save folder and an album to the save folder, in an "Artist - Album" folder when album folders
 * are on; otherwise the user is asked. An empty answer means the user cancelled.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.Tools
{
    public static class DownloadPathProvider
    {
        public static string GetAlbumDownloadPath(IApplicationContext applicationContext, Album album)
        {
            var settings = applicationContext.GlobalContext.UserSettings;
            var folder = settings.IsSaveToFolderAutomatically ? settings.SaveToFolder : AskFolder(settings.SaveToFolder);
            if (string.IsNullOrEmpty(folder) || !settings.IsCreateDirectoryStructureForAlbum)
            {
                return folder;
            }

            // The album's folder is made at once: its cover is saved before any track lands there.
            return Directory.CreateDirectory(Path.Combine(folder, ToFileName(album.ArtistName + " - " + album.Name))).FullName;
        }

        /// <summary>
        /// The full path of the track's file: in the folder given, else as the settings say.
        /// </summary>
        public static string GetTrackDownloadPath(IApplicationContext applicationContext, Track track, string folder)
        {
            var settings = applicationContext.GlobalContext.UserSettings;
            if (string.IsNullOrEmpty(folder))
            {
                folder = settings.IsSaveToFolderAutomatically ? settings.SaveToFolder : AskFolder(settings.SaveToFolder);
            }

            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, GetTrackDefaultName(track));
        }

        public static string GetTrackDefaultName(Track track)
        {
            return ToFileName(track.NativeTrack.ArtistName + " - " + track.Name) + ".mp3";
        }

        private static string ToFileName(string name)
        {
            return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        }

        private static string AskFolder(string selectedPath)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = selectedPath, ShowNewFolderButton = true })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
