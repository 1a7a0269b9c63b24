/*
 * Normalizes a video title for text search: stock words, years and punctuation become spaces, then
 * the text is trimmed and runs of spaces are collapsed. For example, Artist - Song (Official
 * Video) 2012 becomes Artist Song Video.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VALMEBEX.Player.YoutubeContentSearcher.Tools
{
	public static class YoutubeTitleProcessor
	{
		/// <summary>
		/// The words also match inside longer words, and any four digits beginning with 19 or 20
		/// count as a year.
		/// </summary>
		private static readonly Regex TitleReplaceToSpaces = new Regex(
			"(original)|(lyrics)|(official)|(translation)|(album\\s*version)|((19|20)[\\d]{2})|([\\W_]+)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private static readonly Regex TitleCollapsSpaces = new Regex(
			"\\s{2,}",
			RegexOptions.Compiled);

		public static string ProcessTitle(string title, HashSet<string> leaveThisStrings = null)
		{
			string result;
			if (leaveThisStrings == null)
			{
				result = TitleReplaceToSpaces.Replace(title, match => " ");
			}
			else
			{
				// Matches whose exact text is in the set are kept as they are.
				result = TitleReplaceToSpaces.Replace(title, match => leaveThisStrings.Contains(match.Value) ? match.Value : " ");
			}

			result = result.Trim();
			result = TitleCollapsSpaces.Replace(result, match => " ");

			return result;
		}
	}
}
