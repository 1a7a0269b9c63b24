using System.Collections.Specialized;

namespace VALMEBEX.Miscellaneous.Tools
{
    public static class HttpUtility
    {
        /// <summary>
        /// Splits a query string into its URL-decoded names and values.
        /// </summary>
        public static NameValueCollection ParseQueryString(string query)
        {
            return System.Web.HttpUtility.ParseQueryString(query);
        }
    }
}
