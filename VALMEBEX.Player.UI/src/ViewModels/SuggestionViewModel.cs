/*
 * Builds a suggestion's one-line display text once, in the constructor, by joining whichever of
 * artist, track, album and tag are non-empty. HasArtistOnly leaves the decision to the suggestion
 * itself.
 */
using System.Text;
using VALMEBEX.Player.Logic.Suggestions.Base;

namespace VALMEBEX.Player.UI.ViewModels
{
	public class SuggestionViewModel
	{
		private readonly Suggestion _suggestion;

		public SuggestionViewModel(Suggestion suggestion)
		{
			_suggestion = suggestion;
			var text = new StringBuilder();
			if (!string.IsNullOrEmpty(suggestion.Artist))
			{
				text.Append(suggestion.Artist);
			}
			if (!string.IsNullOrEmpty(suggestion.Track))
			{
				if (text.Length > 0)
				{
					text.Append(" - ");
				}
				text.Append(suggestion.Track);
			}
			if (!string.IsNullOrEmpty(suggestion.Album))
			{
				if (text.Length > 0)
				{
					text.Append(' ');
				}
				text.Append('(');
				text.Append(suggestion.Album);
				text.Append(')');
			}
			if (!string.IsNullOrEmpty(suggestion.Tag))
			{
				// The tag is added with no separator: artist A, track T, album B and tag x give "A
				// - T (B)#x", and an album alone gives "(B)".
				text.Append("#"); 
				text.Append(suggestion.Tag);
			}
			Text = text.ToString();
		}

		public string Text { get; private set; }

		public bool HasArtistOnly
		{
			get { return _suggestion.CheckIsArtist(); }
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
