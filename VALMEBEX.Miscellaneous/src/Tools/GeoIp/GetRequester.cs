/*
 * Performs a blocking HTTP GET and returns the body as a string, or an empty string on any
 * failure.
 */
using System;
using System.Net.Http;

namespace VALMEBEX.Miscellaneous.Tools.GeoIp
{
    public class GetRequester
    {
        private readonly Uri _uri;

        public GetRequester(Uri uri)
        {
            _uri = uri;
        }

        public GetRequester(string uri)
        {
            _uri = new Uri(uri);
        }

        public string GetResult(int timeoutInSeconds = 60)
        {
            try
            {
                using (var httpClient = new HttpClient(new ProgramIdentificatorHandler())
                {
                    Timeout = TimeSpan.FromSeconds(timeoutInSeconds)
                })
                {
                    // .Result blocks until the body arrives; timeouts and non-success status codes
                    // throw, and the catch below swallows them.
                    return httpClient.GetStringAsync(_uri).Result;
                }
            }
            catch (Exception)
            {
            }

            return String.Empty;
        }
    }
}
