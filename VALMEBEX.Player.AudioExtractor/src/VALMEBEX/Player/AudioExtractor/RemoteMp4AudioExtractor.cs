using System.IO;
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;

namespace VALMEBEX.Player.AudioExtractor
{
    /// <summary>
    /// Writes the sound of a remote mp4 as an m4a: the header is built from the remote file, then
    /// only the sound chunks are downloaded.
    /// </summary>
    public class RemoteMp4AudioExtractor : IMp4AudioExtractor
    {
        private readonly ISourceStreamProvider _sourceStreamProvider;
        private readonly IChunksDownloader _chunksDownloader;
        private readonly ITimestampDependedSignatureDecipher _timestampDependedSignatureDecipher;

        public RemoteMp4AudioExtractor(ISourceStreamProvider sourceStreamProvider,
            IChunksDownloader chunksDownloader,
            ITimestampDependedSignatureDecipher timestampDependedSignatureDecipher)
        {
            _sourceStreamProvider = sourceStreamProvider;
            _chunksDownloader = chunksDownloader;
            _timestampDependedSignatureDecipher = timestampDependedSignatureDecipher;
        }

        public void Extract(string sourceUri, Stream stream)
        {
            Chunk[] chunksMapping;
            using (var sourceStream = _sourceStreamProvider.Create(sourceUri, _timestampDependedSignatureDecipher))
            {
                chunksMapping = new M4aHeaderBuilder().Build(sourceStream, stream);
            }
            _chunksDownloader.Download(sourceUri, chunksMapping, stream);
        }
    }
}
