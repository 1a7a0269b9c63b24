/*
 * Fetches the audio of a video entry into a temporary .m4a file named by a new GUID, optionally
 * converts it to WAV with BASS, and returns its path as a LocalEntry. When WAV conversion is on,
 * the intermediate .m4a path is remembered. ClearCache deletes those files once the downloader
 * finishes. The Progress property notifies on change; the downloader subscribes to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Fingerprints;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.Misc;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    public class YoutubeTrackProvider : ITrackProvider, INotifyPropertyChanged, ICacheble
    {
        private string _tempDirectory;
        private readonly IMp4AudioExtractor _remoteMp4AudioExtractor;
        private readonly bool _convertToWav;
        private double _progress;
        private List<string> _cachedFilesPaths;

        public YoutubeTrackProvider(string tempDirectory, IMp4AudioExtractor remoteMp4AudioExtractor, bool convertToWav)
        {
            _tempDirectory = tempDirectory;
            _remoteMp4AudioExtractor = remoteMp4AudioExtractor;
            _convertToWav = convertToWav;
            _cachedFilesPaths = new List<string>();
        }

        public double Progress
        {
            get
            {
                return _progress;
            }

            private set
            {
                if (_progress == value)
                {
                    return;
                }

                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Returns null when WAV conversion fails. Without conversion the .m4a is returned and is
        /// not added to the cache list, so ClearCache never deletes it.
        /// </summary>
        public LocalEntry ObtainTrack(IEntry entry)
        {
            var youtubeVideoEntry = entry as YoutubeVideoEntry;
            var outputFilePath = GetOutputFilePath();

            using (var fileStream = new FileStream(outputFilePath, FileMode.Create))
            {
                _remoteMp4AudioExtractor.Extract(youtubeVideoEntry.Url, fileStream);
            }

            if (!_convertToWav)
            {
                // -1 goes where the WAV branch passes the whole-second duration.
                return new LocalEntry(-1, outputFilePath);
            }

            _cachedFilesPaths.Add(outputFilePath);
            var wavFilePath = outputFilePath.Replace(".m4a", ".wav");
            if (!ConvertOutputToWav(outputFilePath, wavFilePath))
            {
                return null;
            }

            // The duration tag is floored to whole seconds: 213.7 becomes 213.
            return new LocalEntry((int)Math.Floor(BassTags.BASS_TAG_GetFromFile(wavFilePath).duration), wavFilePath);
        }

        /// <summary>
        /// Falls back to a subfolder of the current directory when no temp directory was given. It
        /// creates the folder if needed and uses a GUID name so parallel downloads never collide.
        /// </summary>
        private string GetOutputFilePath()
        {
            if (string.IsNullOrEmpty(_tempDirectory))
            {
                _tempDirectory = Path.Combine(Directory.GetCurrentDirectory(), "YoutubeTrackProviderTemp");
            }

            if (!Directory.Exists(_tempDirectory))
            {
                Directory.CreateDirectory(_tempDirectory);
            }

            return Path.Combine(_tempDirectory, Guid.NewGuid() + ".m4a");
        }

        private bool ConvertOutputToWav(string sourceFile, string destinationPath)
        {
            var encoder = new EncoderWAV(0)
            {
                InputFile = sourceFile,
                OutputFile = destinationPath
            };

            return BaseEncoder.EncodeFile(encoder, null, true, true, true);
        }

        /// <summary>
        /// Sends the request without following redirects. Only a 302 Found yields the Location
        /// header; any other success status returns the original URL unchanged.
        /// </summary>
        private bool CheckForRedirection(string url, out string redirectionUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            using (var httpWebResponse = (HttpWebResponse)request.GetResponse())
            {
                if (httpWebResponse.StatusCode == HttpStatusCode.Found)
                {
                    redirectionUrl = httpWebResponse.Headers[HttpResponseHeader.Location];
                    return true;
                }
            }

            redirectionUrl = url;
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string fieldName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
            }
        }

        /// <summary>
        /// Each deletion failure is ignored, so one locked file does not stop the rest. The list is
        /// emptied anyway, so failed files are not retried.
        /// </summary>
        public void ClearCache()
        {
            foreach (var cachedFilePath in _cachedFilesPaths)
            {
                try
                {
                    File.Delete(cachedFilePath);
                }
                catch (Exception)
                {
                }
            }

            _cachedFilesPaths.Clear();
        }
    }
}
