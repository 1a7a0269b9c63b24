/*
 * Turns a query such as "a=1&b=x%20y" into {a: "1", b: "x y"}. Each pair needs exactly one '=',
 * keys stay escaped, and a repeated key keeps its last value.
 */
using System;
using System.Collections.Generic;


namespace VALMEBEX.Miscellaneous.Tools
{
    public static class WebQueryParametersParser
    {
        public static Dictionary<string, string> GetParameters(string query)
        {

            if (query == null) throw new ArgumentNullException("query");
            if (query.Length == 0) throw new ArgumentException("query is empty");

            var paramsTarget = query.Split(new[] { '&' });
            var result = new Dictionary<string, string>();

            foreach (var param in paramsTarget)
            {
                var keyvalue = param.Split(new[] { '=' });
                // A trailing '&' or a bare flag such as "a" also fails here.
                if (keyvalue.Length != 2) throw new ApplicationException("Invalid query");
                result[keyvalue[0]] = Uri.UnescapeDataString(keyvalue[1]);
            }

            return result;
        }
    }
}
