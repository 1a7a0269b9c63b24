/*
 * Downloads the audio of one track and saves it, reporting progress and state through
 * property-change notifications. Start builds and runs a long-running task that picks a video
 * entry with the context's selector. The task then either encodes that entry's local file to MP3
 * or moves it beside the target path under a free name. It raises Finished or ErrorOccured and
 * always clears the track provider's cache afterwards. Pause, Resume and Stop act on the shared
 * processing context, which the MP3 loop polls between blocks, and track-provider progress changes
 * feed into Progress.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using MyDownloader.Core;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Aac;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.Misc;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    public class YoutubeContentDownloader : IContentDownloader, INotifyPropertyChanged
    {
        /// <summary>
        /// LAME command-line options, used in place of the encoder's defaults because
        /// LAME_UseCustomOptionsOnly is set.
        /// </summary>
        private const string EncoderLameCustomOptions = "-h --noreplaygain -b 256 --priority 0";

        private double _rate;
        private double _progress;
        private long _transfered;
        private TimeSpan _left;
        private long _fileSize;
        private bool _isQueued;
        private ContentDownloaderState _state;
        private Download _downloadInfo;
        private YoutubeContentDownloadContext _downloadContext;
        private YoutubeContentInfo _contentInfo;
        private YoutubeVideoEntry _result;
        private Task _selectorTask;
        private double _convertProgress;
        private const double ExponentDegree = -0.7;

        /// <summary>
        /// Starts in Waiting and subscribes to the track provider, so its Progress changes update
        /// this downloader's Progress even before Start.
        /// </summary>
        public YoutubeContentDownloader(Download downloadInfo, YoutubeContentDownloadContext downloadContext)
        {
            State = ContentDownloaderState.Waiting;
            _downloadInfo = downloadInfo;
            _downloadContext = downloadContext;
            _downloadContext.TrackProvider.PropertyChanged += OnTrackProviderPropertyChanged;
        }

        public double Rate
        {
            get
            {
                return _rate;
            }

            // Like the other setters here, this raises PropertyChanged only when the value
            // actually changes.
            private set
            {
                if (_rate == value)
                {
                    return;
                }

                _rate = value;
                OnPropertyChanged("Rate");
            }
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

        public long Transfered
        {
            get
            {
                return _transfered;
            }

            private set
            {
                if (_transfered == value)
                {
                    return;
                }

                _transfered = value;
                OnPropertyChanged("Transfered");
            }
        }

        public TimeSpan Left
        {
            get
            {
                return _left;
            }

            private set
            {
                if (_left == value)
                {
                    return;
                }

                _left = value;
                OnPropertyChanged("Left");
            }
        }

        public long FileSize
        {
            get
            {
                return _fileSize;
            }

            set
            {
                if (_fileSize == value)
                {
                    return;
                }

                _fileSize = value;
                OnPropertyChanged("FileSize");
            }
        }

        public bool IsQueued
        {
            get
            {
                return _isQueued;
            }

            set
            {
                if (_isQueued == value)
                {
                    return;
                }

                _isQueued = value;
                OnPropertyChanged("IsQueued");
            }
        }

        public ContentDownloaderState State
        {
            get
            {
                return _state;
            }

            private set
            {
                if (_state == value)
                {
                    return;
                }

                _state = value;
                OnPropertyChanged("State");
            }
        }

        public YoutubeVideoEntry YoutubeVideoEntry
        {
            get
            {
                return _result;
            }
        }

        /// <summary>
        /// A paused download goes on, as Resume. Otherwise the task is created unstarted, so each
        /// call builds a fresh selector task from the current download info before starting it.
        /// </summary>
        public void Start()
        {
            if (State == ContentDownloaderState.Paused)
            {
                Resume();
                return;
            }

            Initialize();
            _selectorTask.Start();
        }

        /// <summary>
        /// Only signals the shared processing context; State changes to Cancelled later, inside the
        /// selector task's cancellation handler.
        /// </summary>
        public void Stop()
        {
            _downloadContext.DownloadProcessingContext.Cancel();
        }

        /// <summary>
        /// State is set here directly, not by the task, so it reads Paused as soon as the context
        /// has been told to pause.
        /// </summary>
        public void Pause()
        {
            _downloadContext.DownloadProcessingContext.Pause();
            State = ContentDownloaderState.Paused;
        }

        public void Resume()
        {
            _downloadContext.DownloadProcessingContext.Resume();
            State = ContentDownloaderState.Loading;
        }

        public event GenericEventHandler<IContentDownloader> Finished;

        public event GenericEventHandler<Exception> ErrorOccured;

        public event PropertyChangedEventHandler PropertyChanged;

        private void Initialize()
        {
            _contentInfo = _downloadInfo.Info as YoutubeContentInfo;
            _selectorTask = InitializeSelectorTask();
        }

        /// <summary>
        /// Runs selection, file placement, event raising and cache cleanup in one long-running
        /// task; the cache is cleared after success, cancellation or a handled error.
        /// </summary>
        private Task InitializeSelectorTask()
        {
            return new Task(
                () =>
                {
                    State = ContentDownloaderState.Loading;
                    try
                    {
                        _result = _downloadContext.Selector.Select(_contentInfo.StandardEntry, _contentInfo.YoutubeEntries);

                        // A playback URL containing this substring turns MP3 conversion off for
                        // the whole context, so the file is moved as-is.
                        if (_result.PlaybackUrl.Contains("range=0-"))
                        {
                            _downloadContext.ConvertToMp3 = false;
                        }

                        var directoryPath = Path.GetDirectoryName(_downloadInfo.TargetPath);
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        if (_downloadContext.ConvertToMp3)
                        {
                            if (_result != null)
                            {
                                ConvertOutputToMp3(_result.LocalEntry.TrackPath, _downloadInfo.TargetPath);
                            }
                        }
                        else
                        {
                            // Keeps the source's extension but takes the target's base name:
                            // target "Music/track.mp3" and source "tmp/abc.m4a" give
                            // "Music/track.m4a", then "track_1.m4a", "track_2.m4a" while those
                            // exist.
                            var extension = Path.GetExtension(_result.LocalEntry.TrackPath);

                            var filename = Path.GetFileNameWithoutExtension(_downloadInfo.TargetPath);
                            var destinationPath = Path.Combine(directoryPath, filename + extension);
                            var designation = 1;
                            while (File.Exists(destinationPath))
                            {
                                destinationPath = Path.Combine(directoryPath,  filename + "_" + designation + extension);
                                designation++;
                            }

                            // Once the file is moved, TargetPath is updated so consumers see the
                            // real name and extension.
                            File.Move(_result.LocalEntry.TrackPath, destinationPath);
                            _downloadInfo.TargetPath = destinationPath;
                        }
                        State = ContentDownloaderState.Complete;
                        if (Finished != null)
                        {
                            Finished(this);
                            State = ContentDownloaderState.Complete;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Finished is raised for a cancelled download too, but State becomes
                        // Cancelled only afterwards, so handlers still see the earlier state.
                        if (Finished != null)
                        {
                            Finished(this);
                        }

                        State = ContentDownloaderState.Cancelled;
                    }
                    catch (Exception ex)
                    {
                        State = ContentDownloaderState.Error;
                        if (ErrorOccured != null)
                        {
                            ErrorOccured(ex);
                        }
                    }

                    _downloadContext.CacheController.ClearCache();
                },
                TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Decodes the source as float samples and feeds them to a LAME encoder attached to the
        /// stream. TargetPath is first updated to a free .mp3 name.
        /// </summary>
        private void ConvertOutputToMp3(string sourceFile, string destinationPath)
        {
            DestinationPath(ref destinationPath);
            _downloadInfo.TargetPath = destinationPath;

            var stream = BassAac.BASS_AAC_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0)
            {
                var error = Bass.BASS_ErrorGetCode();
                throw new Exception("BASS stream creating has been finished with error: " + error);
            }

            // Scratch buffer for each decoded block; it is freed in the finally block even when
            // encoding throws.
            var ptr = Marshal.AllocCoTaskMem(65535);
            try
            {
                using (var encoder = new EncoderLAME(stream))
                {
                    encoder.LAME_UseCustomOptionsOnly = true;
                    encoder.LAME_CustomOptions = EncoderLameCustomOptions;
                    encoder.InputFile = null;
                    encoder.OutputFile = destinationPath;
                    // No callback is given, so the encoder writes straight to OutputFile. It
                    // receives the data pulled from the channel by each BASS_ChannelGetData call
                    // below.
                    if (!encoder.Start((ENCODEPROC)null, IntPtr.Zero, false))
                    {
                        throw new Exception("BASS encoder starting has been finished with error: " + Bass.BASS_ErrorGetCode());
                    }

                    var length = Bass.BASS_ChannelGetLength(stream);
                    long total = 0;

                    // A decode stream stays in the playing state until all of its data has been
                    // read, so this loop pulls the whole file.
                    while (Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_PLAYING)
                    {
                        // Polled once per block so the processing context driven by Pause, Resume
                        // and Stop is consulted while decoding.
                        _downloadContext.DownloadProcessingContext.CheckProcessState();

                        var data = Bass.BASS_ChannelGetData(stream, ptr, 65535);
                        total += data;
                        // Byte fraction of the decoded length: 32768 of 131072 bytes gives 0.25.
                        _convertProgress = (double)total / length;
                        UpdateProgress();
                    }
                    encoder.Stop();
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
                Bass.BASS_StreamFree(stream);
            }
        }

        private void OnTrackProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            if (e.PropertyName == "Progress")
            {
                UpdateProgress();
            }
        }

        /// <summary>
        /// With MP3 conversion each phase weighs half. Provider progress 1 and conversion 0.4 give
        /// 50 + 20 = 70; without conversion, provider progress 0.6 gives 60.
        /// </summary>
        private void UpdateProgress()
        {
            Progress = _downloadContext.ConvertToMp3 ? _downloadContext.TrackProvider.Progress * 50 + _convertProgress * 50 : _downloadContext.TrackProvider.Progress * 100;
        }

        private void OnPropertyChanged(string fieldName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
            }
        }

        /// <summary>
        /// Builds each candidate from the original file name, so suffixes never pile up. If
        /// "song.mp3" exists it tries "song_1.mp3", then "song_2.mp3", and so on.
        /// </summary>
        private void DestinationPath(ref string destinationPath)
        {
            var info = new FileInfo(destinationPath);
            var c = 1;
            while (File.Exists(destinationPath))
            {
                var newName = info.Name.Replace(".mp3", string.Empty) + "_" + c + ".mp3";
                destinationPath = Path.Combine(info.DirectoryName, newName);
                c++;
            }
        }
    }
}
