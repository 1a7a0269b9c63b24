using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using Xunit;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// Points every web request of the tests at the local replacement of the web services
    /// (stubs/services), starting it when it does not answer yet.
    /// </summary>
    public class ServicesFixture
    {
        public const string ProxyUrl = "http://127.0.0.1:3128";

        public ServicesFixture()
        {
            WebRequest.DefaultWebProxy = new WebProxy(ProxyUrl, true, new[] { @"127\.0\.0\.1" });
            Environment.SetEnvironmentVariable("http_proxy", ProxyUrl);
            Environment.SetEnvironmentVariable("https_proxy", ProxyUrl);
            // start.sh also fails when the time server does not answer.
            var start = Process.Start(new ProcessStartInfo("bash", "stubs/services/start.sh")
            {
                WorkingDirectory = RootDirectory,
                UseShellExecute = false
            });
            start.WaitForExit();
            Assert.True(start.ExitCode == 0 && IsRunning(), "stubs/services does not answer");

            // The code finds fpcalc.exe and the statistics helper beside the program: the tests' folder
            // holds both, and the domain is entered through the helper, which returns at once when it
            // gets no arguments.
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VALMEBEX.Player.EService.exe"));
        }

        public static string RootDirectory
        {
            get
            {
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "VALMEBEX.sln")))
                    directory = directory.Parent;
                return directory.FullName;
            }
        }

        /// <summary>
        /// Reads the replacement's own records (e.g. "events?source=statistics").
        /// </summary>
        public static string Admin(string pathAndQuery, string method = "GET")
        {
            using (var client = new WebClient { Proxy = new WebProxy(ProxyUrl) })
            {
                return method == "GET"
                    ? client.DownloadString("http://stubs.local/" + pathAndQuery)
                    : client.UploadString("http://stubs.local/" + pathAndQuery, method, "");
            }
        }

        private static bool IsRunning()
        {
            try
            {
                return Admin("ping") == "pong";
            }
            catch (WebException)
            {
                return false;
            }
        }
    }

    [CollectionDefinition("services")]
    public class ServicesCollection : ICollectionFixture<ServicesFixture>
    {
    }
}
