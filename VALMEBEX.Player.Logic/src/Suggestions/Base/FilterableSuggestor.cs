using System.Text.RegularExpressions;

namespace VALMEBEX.Player.Logic.Suggestions.Base
{
    /// <summary>
    /// A suggestor whose track names are cleaned of bracketed notes and edition tags, e.g.
    /// "Song [Live] (Remastered 2011)" becomes "Song".
    /// </summary>
    public abstract class FilterableSuggestor : BaseSuggestor
    {
        private static readonly Regex BracketsRegex = new Regex(@"\[.*\]", RegexOptions.IgnoreCase);
        private static readonly Regex EditionRegex = new Regex(@"\(.*bonus.*\)|\(.*mix.*\)|\(.*explicit.*\)|\(.*album.*\)|\(.*clean.*\)|\(.*niverse.*\)|\(.*remaster.*\)", RegexOptions.IgnoreCase);

        public static string FilterTrackName(string trackName)
        {
            trackName = BracketsRegex.Replace(trackName, string.Empty);
            return EditionRegex.Replace(trackName, string.Empty).Trim();
        }
    }
}
