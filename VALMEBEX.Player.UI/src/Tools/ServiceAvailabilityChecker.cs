/*
 * Tells whether a web service's host answers. The check starts when the checker is made; the first
 * read of IsAvailable waits for it. Any HTTP answer, an error status included, counts as available.
 */
using System.Net;
using System.Threading.Tasks;

namespace VALMEBEX.Player.UI.Tools
{
    public class ServiceAvailabilityChecker
    {
        private const int TimeoutMilliseconds = 10000;

        private readonly Task<bool> _check;

        public ServiceAvailabilityChecker(string host)
        {
            _check = Task.Factory.StartNew(() => Check("http://" + host + "/"));
        }

        public bool IsAvailable
        {
            get { return _check.Result; }
        }

        private static bool Check(string url)
        {
            var request = WebRequest.Create(url);
            request.Method = "HEAD";
            request.Timeout = TimeoutMilliseconds;
            try
            {
                request.GetResponse().Close();
                return true;
            }
            catch (WebException exception)
            {
                return exception.Response != null;
            }
        }
    }
}
