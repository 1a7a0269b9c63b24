/*
 * Byte range of Size bytes, copied from source Position to DestinationRelativePosition.
 */
namespace VALMEBEX.Player.AudioExtractor
{
    public struct Chunk
    {
        public long Position { get; set; }
        public long DestinationRelativePosition { get; set; }
        public long Size { get; set; }
    }
}
