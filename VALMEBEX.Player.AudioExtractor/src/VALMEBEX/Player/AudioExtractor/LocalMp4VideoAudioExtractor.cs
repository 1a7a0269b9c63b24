/*
 * Downloads a remote media file in parallel parts. Extract first builds a map that splits the
 * file's length into one chunk per downloader task, then hands the map, the source URI and the
 * target stream to IChunksDownloader. The length comes from a request to the direct link resolved
 * by YoutubeDirectLinkParser.
 */
using System.IO;
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.AudioExtractor.Youtube;

namespace VALMEBEX.Player.AudioExtractor
{
    public class LocalMp4VideoAudioExtractor : IMp4AudioExtractor
    {
        private const long DefautChunkSize = 200000;

        private readonly IChunksDownloader _chunksDownloader;
        private readonly ITimestampDependedSignatureDecipher _timestampDependedSignatureDecipher;
        private readonly long _chunkSize;

        public LocalMp4VideoAudioExtractor(IChunksDownloader chunksDownloader,
            ITimestampDependedSignatureDecipher timestampDependedSignatureDecipher,
            long chunkSize = DefautChunkSize)
        {
            _chunksDownloader = chunksDownloader;
            _timestampDependedSignatureDecipher = timestampDependedSignatureDecipher;
            _chunkSize = chunkSize;
        }

        public void Extract(string sourceUri, Stream stream)
        {
            var chunksMapping = BuildChunksMap(sourceUri);
            _chunksDownloader.Download(sourceUri, chunksMapping, stream);
        }

        Chunk[] BuildChunksMap(string sourceUri)
        {
            var directLinkParser = new YoutubeDirectLinkParser(_timestampDependedSignatureDecipher, null);
            // The response is used only for ContentLength and is closed once the map is built.
            var webResponse = VALMEBEX.Miscellaneous.Tools.WebHelper.GetWebResponse(directLinkParser.GetContentDirectLink(sourceUri), null);
            var chunksAmount = _chunksDownloader.MaxTasks;
            // Integer division; e.g. 1,000,003 bytes over 4 tasks gives 250,000 per chunk, and the
            // last chunk takes the 3 leftover bytes.
            var chunkSize = webResponse.ContentLength / chunksAmount;
            var chunks = new Chunk[chunksAmount];

            chunks[0].Position = 0;
            chunks[0].DestinationRelativePosition = 0;
            chunks[0].Size = chunkSize;

            for (int i = 1; i < chunksAmount; i++)
            {
                chunks[i].Position = chunks[i - 1].Position + chunks[i - 1].Size;
                // Destination offsets equal source offsets, so the output keeps the source layout
                // byte for byte.
                chunks[i].DestinationRelativePosition = chunks[i].Position;
                chunks[i].Size = chunkSize;
            }

            chunks[chunksAmount - 1].Size = webResponse.ContentLength - chunks[chunksAmount - 1].Position;
            webResponse.Close();

            return chunks;
        }
    }
}
