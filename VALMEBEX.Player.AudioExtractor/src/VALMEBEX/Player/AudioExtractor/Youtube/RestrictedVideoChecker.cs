using System.Text.RegularExpressions;

namespace VALMEBEX.Player.AudioExtractor.Youtube
{
    public class RestrictedVideoChecker : IRestrictedVideoChecker
    {
        private static readonly Regex AgeRestriction =
            new Regex(@"player-age-gate-content|""status""\s*:\s*""AGE_(?:CHECK|VERIFICATION)_REQUIRED""|confirm your age");

        public bool IsAgeRestricted(string content)
        {
            return AgeRestriction.IsMatch(content);
        }
    }
}
