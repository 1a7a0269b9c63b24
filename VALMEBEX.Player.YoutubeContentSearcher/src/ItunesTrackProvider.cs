/*
 * Downloads an entry's audio from its Url into a temp folder as an .m4a file, converts it to WAV
 * with Bass.Net, and returns a LocalEntry built from the WAV's whole-second duration and path.
 * ObtainTrack runs the steps in order: make sure the temp folder exists, download, convert, then
 * read tags. A failed conversion yields null instead of an entry.
 */
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Fingerprints;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.Misc;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public class ItunesTrackProvider : ITrackProvider, INotifyPropertyChanged
	{
		#region Private fields

		/// <summary>
		/// When null or empty on first use, this falls back to an ItunesTrackProviderTemp folder
		/// under the current directory. The fallback is stored here, so later calls reuse it.
		/// </summary>
		private string _tempDirectory;
		private double _progress;
	
		#endregion

		#region Public constructor

		public ItunesTrackProvider(string tempDirectory)
		{
			_tempDirectory = tempDirectory;
		}

		#endregion

		#region Public properties

		public double Progress
		{
			get
			{
				return _progress;
			}
			private set
			{
				if (_progress == value)
					return;
				_progress = value;
				OnPropertyChanged("Progress");
			}
		}

		#endregion

		#region Public methods

		public LocalEntry ObtainTrack(IEntry entry)
		{
			ItunesStandardEntry itunesEntry = entry as ItunesStandardEntry;

			if (string.IsNullOrEmpty(_tempDirectory))
				_tempDirectory = Path.Combine(Directory.GetCurrentDirectory(), "ItunesTrackProviderTemp");

			if (!Directory.Exists(_tempDirectory))
				Directory.CreateDirectory(_tempDirectory);

			// A new GUID on each call gives every download and its WAV a file name of its own.
			string outputFilePath = Path.Combine(_tempDirectory, Guid.NewGuid().ToString() + ".m4a");

			// Download output from Itunes
			DownloadFile(itunesEntry.Url, outputFilePath);

			// Only the extension text changes, so ...\abc.m4a becomes ...\abc.wav in the same
			// folder.
			string wavOutputPath = outputFilePath.Replace(".m4a", ".wav");

			if (!ConvertOutputToWav(outputFilePath, wavOutputPath))
				return null;

			// Duration is read from the converted WAV and truncated, so 213.7 seconds becomes 213.
			return new LocalEntry((int)Math.Floor(BassTags.BASS_TAG_GetFromFile(wavOutputPath).duration), wavOutputPath);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Copies the response body into a new file at destinationPath in 32 KB chunks until Read
		/// returns 0. Timeout is in milliseconds, so the response must arrive within 10 seconds.
		/// </summary>
		void DownloadFile(string url, string destinationPath)
		{
			// Make a http request
			HttpWebRequest httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

			// Add the information 
			httpWebRequest.Timeout = WaitingTimeout;
			httpWebRequest.UserAgent = ITunesUserAgent;

			// Send request and wait for response
			using (HttpWebResponse response = httpWebRequest.GetResponse() as HttpWebResponse)
			{
				// Open remote stream and copy all data
				Stream stream = response.GetResponseStream();

				using (FileStream fileStream = File.Create(destinationPath))
				{
					// Create buffer
					byte[] buffer = new byte[32768];

					// Read from the stream
					int count = stream.Read(buffer, 0, buffer.Length);
					while (count > 0)
					{
						fileStream.Write(buffer, 0, count);
						count = stream.Read(buffer, 0, buffer.Length);
					}
				}
			}
		}

		bool ConvertOutputToWav(string sourceFile, string destinationPath)
		{
			// The encoder reads InputFile and writes OutputFile. EncodeFile's result decides
			// whether ObtainTrack returns null.
			EncoderWAV encoderWav = new EncoderWAV(0);

			encoderWav.InputFile = sourceFile;
			encoderWav.OutputFile = destinationPath;

			return BaseEncoder.EncodeFile(encoderWav, null, true, true, true);
		}
		
		#endregion

		#region Const fields

		const int WaitingTimeout = 10000;
		const string ITunesUserAgent = "iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";
		
		#endregion

		#region INotifyPropertyChanged members

		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
		}

		#endregion
	}
}
