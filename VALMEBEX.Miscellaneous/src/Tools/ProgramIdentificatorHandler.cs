/*
 * Stamps every outgoing HttpClient request with a User-Agent built from a program name and
 * version. Both are held in static fields, so one SetUserAgentValue call applies to all handler
 * instances and should come before any requests are sent.
 */
using System.Net.Http;
using System.Threading;
using System.Net.Http.Headers;
using System.Threading.Tasks;



namespace VALMEBEX.Miscellaneous.Tools
{
    public class ProgramIdentificatorHandler : HttpClientHandler
    {
        #region Variables
        static string _program = string.Empty;
        static string _version = string.Empty;
        #endregion

        #region Main
        public static void SetUserAgentValue(string program, string version)
        {
            _program = program;
            _version = version;
        }

        string GetUserAgentValue()
        {
            // With program "X" and version "Y" this gives the fixed prefix, then "X (Y)".
            return "Dravoto " + _program + " (" + _version + ")";
        }
        #endregion

        #region Overidden methods
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Add("User-Agent", GetUserAgentValue());
            return base.SendAsync(request, cancellationToken);
        }
        #endregion
    }

}
