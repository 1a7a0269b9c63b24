using System;
using System.IO;

namespace VALMEBEX.Player.AudioExtractor
{
    /// <summary>
    /// Write-only stream over a slice (start, length) of a buffer.
    /// </summary>
    public class RangeStream : Stream
    {
        private readonly long _start;
        private readonly long _length;
        private readonly byte[] _buffer;
        private long _position;

        public RangeStream(long start, long length, byte[] buffer)
        {
            _start = start;
            _length = length;
            _buffer = buffer;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;

        public override long Position
        {
            get { return _position; }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_position + count > _length)
                throw new IOException("Range size is exceeded");

            Array.Copy(buffer, offset, _buffer, _start + _position, count);
            _position += count;
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
