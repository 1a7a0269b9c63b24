/*
 * Rewrites cover image URLs to request a 600x600 image by replacing the size folder that sits just
 * before a final .png file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALMEBEX.Player.Logic.Models
{
    public static class CoverUrlPatcher
    {
        /// <summary>
        /// Each pattern captures, as group 1, a size folder such as 100x100/ or 64s/ that directly
        /// precedes the file name.
        /// </summary>
        static Dictionary<Regex, string> _patterns = new Dictionary<Regex, string> {
                                       {new Regex(@"\/(\d+x\d+\/)[^\/]+\.png$"), "600x600/"},
                                       {new Regex(@"\/(\d+s\/)[^\/]+\.png$"), "600x600/"}
                                       };

        public static string Patch(string url)
        {
            foreach (var e in _patterns)
            {
                // For example, .../100x100/art.png captures 100x100/ and becomes
                // .../600x600/art.png, and .../64s/art.png also becomes .../600x600/art.png. A URL
                // that matches neither pattern comes back unchanged.
                var group = e.Key.Match(url).Groups[1];

                if(group.Success)
                {
                    url = Replace(url, group.Index, group.Length, e.Value);
                }
            }
            return url;
        }

        private static string Replace(string value, int startIndex, int length, string replacement)
        {
            var substringBefore = value.Substring(0, startIndex);
            var substringAfter = value.Substring(startIndex + length);
            return substringBefore + replacement + substringAfter;
        }
    }
}
