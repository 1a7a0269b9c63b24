/*
 * Holds one media stream's address, byte length, quality and protection and streaming flags, all
 * fixed at construction except the address and audio details. Equality compares the streaming
 * flag, the quality's Itag, the address and the length.
 */
using VALMEBEX.Miscellaneous.Tags;


namespace SupportedSite.YoutubeParsers
{
    public class YoutubeTrackEntity
    {
        public YoutubeTrackEntity(string url, ulong length, Quality qualityInfo, bool isProtected = false, bool isDash = false)

        {
            Url = url;
            Length = length;
            QualityInfo = qualityInfo;
            IsProtected = isProtected;
            IsDash = isDash;
        }

        public bool IsDash { get; }
        public string Url { get; set; }
        public ulong Length { get; }
        public Quality QualityInfo { get; }
        public bool IsProtected { get; }
        public AudioTrackInfoYoutubeTrackEntity AudioTrackInfo { get; set; }

        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            // Exact runtime types must match, so an instance never equals an instance of a
            // subclass even when every compared value agrees.
            if (obj.GetType() != GetType()) {
                return false;
            }
            return Equals((YoutubeTrackEntity)obj);
        }

        protected bool Equals(YoutubeTrackEntity other) {
            // The flag check runs first; AudioTrackInfo and IsProtected take no part in equality.
            if (IsDash != other.IsDash) {
                return false;
            }
            return Equals(QualityInfo.Itag, other.QualityInfo.Itag) && string.Equals(Url, other.Url) && Equals(Length, other.Length);
        }

        public override int GetHashCode() {
            // Each value's hash is folded in by multiplying the running total by 397 and XOR-ing,
            // and unchecked lets the multiplication wrap instead of throwing.
            return unchecked((((((0*397) ^ QualityInfo.Itag.GetHashCode())*397 ^ Url.GetHashCode())*397 ^ Length.GetHashCode())*397 ^ IsDash.GetHashCode()));
        }
    }
}
