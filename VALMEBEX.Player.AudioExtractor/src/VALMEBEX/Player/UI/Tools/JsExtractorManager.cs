/*
 * Refreshes a locally stored JavaScript extractor. UpdateJsExtractor downloads the script from a
 * fixed address and overwrites current.js in an extractors folder under the user's local
 * application data. A failed or empty download leaves any existing file as it was.
 * GetCurrentExtractorPath gives readers of the script its location.
 */
using System;
using System.Net.Http;

namespace VALMEBEX.Player.UI.Tools
{
    public static class JsExtractorManager
    {
        public static void UpdateJsExtractor()
        {
            var newExtractor = DownloadExtractor();
            if (string.IsNullOrEmpty(newExtractor))
                return;
            ReplaceLocalExtractor(newExtractor);
        }

        public static string GetCurrentExtractorPath()
            => $@"{GetCurrentExtractorFolder()}{System.IO.Path.DirectorySeparatorChar}current.js";

        static string GetCurrentExtractorFolder()
        {
            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return $@"{localApplicationData}{System.IO.Path.DirectorySeparatorChar}Mp3Jam{System.IO.Path.DirectorySeparatorChar}extractors";
        }


        static void EnsureDirectory(string dir)
        {
            if (!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
        }

        static void ReplaceLocalExtractor(string newExtractor)
        {
            EnsureDirectory(GetCurrentExtractorFolder());

            // WriteAllText replaces the whole file, creating it if absent.
            System.IO.File.WriteAllText(GetCurrentExtractorPath(), newExtractor);
        }

        static string DownloadExtractor()
        {
            var extractorUri = "https://static.example/extractors/mp3jam.js";

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10);
                try
                {
                    var responseMessageTask = client.GetAsync(extractorUri);
                    // Blocking on Result wraps failures in AggregateException, which is why the
                    // filter below inspects InnerException.
                    var responseMessage = responseMessageTask.Result;
                    // A non-success status returns null, so the update is skipped.
                    if (!responseMessage.IsSuccessStatusCode)
                        return null;
                    var contentTask = responseMessage.Content.ReadAsStringAsync();
                    return contentTask.Result;
                }
                catch (AggregateException e) when (e.InnerException is HttpRequestException || e.InnerException is System.Threading.Tasks.TaskCanceledException)
                {
                    // Network errors and the 10-second timeout, which surfaces as
                    // TaskCanceledException, yield null; other exceptions propagate.
                    return null;
                }
            }
        }
    }
}
