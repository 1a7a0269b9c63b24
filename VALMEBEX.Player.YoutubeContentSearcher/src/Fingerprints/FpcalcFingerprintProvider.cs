/*
 * Produces an audio fingerprint for an entry. It gets a local copy of the entry's track through
 * ITrackProvider, runs the fpcalc executable on it, and returns the parsed values as a UInt32
 * array in an object. A null track gives a null fingerprint. Each obtained file path is
 * remembered, and the files stay on disk until ClearCache deletes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VALMEBEX.Player.Infrastructure.Abstract;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher.Fingerprints
{
	public class FpcalcFingerprintProvider : IFingerprintsProvider
	{
		private const string FpcalcArgumentsTemplate = "-raw -length {0} \"{1}\"";
		private const string FingerprintsStart = "FINGERPRINT=";
		private readonly ITrackProvider _trackProvider;
		private readonly IInfrastructure _infrastructure;
		private readonly string _fpcalcPath;
		private readonly List<string> _cachedFilesPaths;

		public FpcalcFingerprintProvider(
			string fpcalcPath, ITrackProvider trackProvider, IInfrastructure infrastructure)
		{
			_trackProvider = trackProvider;
			_infrastructure = infrastructure;
			_fpcalcPath = fpcalcPath;
			_cachedFilesPaths = new List<string>();
		}

		public object ComputeFingerprint(IEntry entry)
		{
			var localEntry = _trackProvider.ObtainTrack(entry);
			if (localEntry == null)
				return null;

			// The entry keeps the local file for later use, and its path is queued for ClearCache.
			entry.LocalEntry = localEntry;
			_cachedFilesPaths.Add(entry.LocalEntry.TrackPath);

			// Asks for raw integer output and passes the track length as fpcalc's -length limit;
			// the path is quoted so spaces in it survive.
			var fpcalcArguments = string.Format(FpcalcArgumentsTemplate, localEntry.TrackLength, localEntry.TrackPath);
			var fpcalcInfo = new ProcessStartInfo(_fpcalcPath, fpcalcArguments)
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden
				};

			var fingerPrintList = new List<UInt32>();

			string output = string.Empty;

			using (var fpcalcProcess = _infrastructure.ProcessInfrastructure.Start(fpcalcInfo))
			{
				using (var outputStream = fpcalcProcess.StandardOutput)
				{
					// Reading all output before WaitForExit keeps the child process from blocking
					// on a full output pipe.
					output = outputStream.ReadToEnd();
					output = output.Trim(' ');

					var rawFingerprintsPartStart = output.IndexOf(FingerprintsStart);

					if (rawFingerprintsPartStart != -1)
					{
						var rawFingerprints = output.Substring(rawFingerprintsPartStart).
							Remove(0, FingerprintsStart.Length).Split(',').ToList();

						foreach (var elementFromFpcalc in rawFingerprints)
						{
							// Each comma-separated piece is parsed as a signed int, and int.Parse
							// accepts surrounding whitespace such as a trailing newline. A value
							// outside the int range throws.
							fingerPrintList.Add((UInt32)int.Parse(elementFromFpcalc));
						}
					}
					else
					{
						// Only the first 50 characters of the output go into the message.
						throw new FormatException(
							"Fpcalc output stream has invalid format: " + output.Substring(0, output.Length > 50 ? 50 : output.Length));
					}
				}

				fpcalcProcess.WaitForExit();

				if (fpcalcProcess.ExitCode != 0)
					throw new ApplicationException("Fpcalc exit code is not zero");
			}

			return fingerPrintList.ToArray();
		}

		public void ClearCache()
		{
			// Delete failures are swallowed so that one missing or locked file does not stop the
			// rest, and the list is emptied in every case.
			foreach (var filePath in _cachedFilesPaths)
			{
				try
				{
					File.Delete(filePath);
				}
				catch (Exception)
				{
				}
			}

			_cachedFilesPaths.Clear();
		}
	}
}
