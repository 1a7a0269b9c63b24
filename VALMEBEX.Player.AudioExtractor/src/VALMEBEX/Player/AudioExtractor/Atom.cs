/*
 * Walks the box tree of an MP4 stream: a root Atom spans the whole stream, ReadNext returns each
 * child in turn, and FindByName searches siblings without disturbing an ongoing ReadNext walk.
 * Every Atom created from the same root shares one Stream. Each Atom therefore keeps its own
 * cursor in _streamPosition and seeks before reading when the shared position has moved. Header
 * sizes are big-endian 32-bit values, and the stream must be seekable and report a Length.
 */
using System;
using System.IO;
using System.Text;

namespace VALMEBEX.Player.AudioExtractor
{
    // ReSharper disable once InconsistentNaming
    public class Atom
    {
        Stream _sourceStream;
        /// <summary>
        /// Absolute stream offset where this atom's next ReadNext or ReadBytes starts.
        /// </summary>
        long _streamPosition;
        /// <summary>
        /// Absolute offset of the data after the 8-byte header; FindByName restarts child scans
        /// here.
        /// </summary>
        long _internalDataOffset;
        /// <summary>
        /// Absolute offset of this atom's header; Position exposes it and ToBytesArray copies from
        /// it.
        /// </summary>
        long _offset;

        Atom(Stream sourceStream, long offset, string name, long size)
        {
            Name = name;
            Size = size;

            _sourceStream = sourceStream;
            _offset = offset;
            _internalDataOffset = offset + 8;
            _streamPosition = offset + 8;
        }

        /// <summary>
        /// Root constructor: Size stays 0, which ReadNext treats as an unbounded container read
        /// until the end of the stream.
        /// </summary>
        public Atom(Stream sourceStream)
        {
            if (sourceStream == null)
                throw new ArgumentNullException("sourceStream");

            _sourceStream = sourceStream;
            _streamPosition = 0;
            _internalDataOffset = 0;
            _offset = 0;
        }

        public string Name { get; private set; }
        public long Size { get; private set; }
        public long Position => _offset;

        public Atom ReadNext()
        {
            byte[] sizeBuffer = new byte[4];

            if (Size != 0)
            {
                // A child needs its own 8-byte header after the parent's 8-byte header, so an atom
                // under 16 bytes has no children.
                if (Size < 16)
                    return null;

                // Stops when another 8-byte child header would not fit in the data area; e.g. Size
                // 40 at offset 100 has data at 108..139, so a cursor at 136 gives 36 > 32 and
                // returns null.
                if (_streamPosition - _internalDataOffset + 8 > Size - 8)
                    return null;
            }

            // Sibling and child atoms move the shared stream, so a seek is needed before reading.
            if (_sourceStream.Position != _streamPosition)
                _sourceStream.Seek(_streamPosition, SeekOrigin.Begin);

            long offset = _streamPosition;
            if (_sourceStream.Read(sizeBuffer, 0, 4) < 4)
                return null; // End of the stream

            byte[] nameBuffer = new byte[4];
            if (_sourceStream.Read(nameBuffer, 0, 4) < 4)
                return null; // End of the stream

            long size = DecodeSize(sizeBuffer);
            // Size 0 means the atom extends to the end of the stream; size 1 would announce a
            // 64-bit size field.
            if (size == 0)
            {
                size = _sourceStream.Length - offset;
            }
            else if (size == 1)
            {
                throw new FormatException("Long size atoms are currently not supported");
            }
            else if (size < 8)
            {
                throw new FormatException("Atom size is invalid");
            }

            // The header is already consumed, so this equals offset + size, the start of the next
            // sibling.
            long streamPosition = _sourceStream.Position + size - 8;
            if (streamPosition > _sourceStream.Length)
                throw new FormatException("Atom bounds are out of the end of stream");

            // Advancing the parent cursor past the whole child makes the next call return the
            // following sibling; the child starts its own cursor at its data.
            _streamPosition = streamPosition;

            return new Atom(_sourceStream, offset, Encoding.ASCII.GetString(nameBuffer), size);
        }

        public Atom FindByName(string name, Atom startingFrom = null)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Both positions are saved and restored in finally, so a caller iterating with
            // ReadNext continues where it was.
            long sourcePosition = _sourceStream.Position;
            long streamPosition = _streamPosition;

            try
            {
                // Note: we should reset the stream position, because we might have been moved it
                if (startingFrom == null)
                {
                    _streamPosition = _internalDataOffset;
                }
                else
                {
                    // Continues at the sibling right after startingFrom, which lets callers find
                    // later atoms of the same name.
                    _streamPosition = startingFrom._offset + startingFrom.Size;
                }

                Atom currentAtom = ReadNext();
                while (currentAtom != null)
                {
                    if (currentAtom.Name == name)
                        return currentAtom;

                    currentAtom = ReadNext();
                }

                return null;
            }
            finally
            {
                _sourceStream.Seek(sourcePosition, SeekOrigin.Begin);
                _streamPosition = streamPosition;
            }
        }

        public string ReadFixedSizeStringData(int size)
        {
            byte[] buf = ReadBytes(size);
            return Encoding.ASCII.GetString(buf);
        }

        public uint ReadUInt()
        {
            byte[] buf = ReadBytes(4);
            // Big-endian: bytes 00 00 01 00 give 256.
            return (uint)buf[3] | ((uint)buf[2] << 8) | ((uint)buf[1] << 16) | ((uint)buf[0] << 24);
        }

        public void SkipBytes(int bytesCount)
        {
            // Counted from the atom's header start, so the header bytes count toward Size.
            if (_streamPosition - _offset + bytesCount > Size)
                throw new InvalidOperationException("Atom size is exceeded");

            _sourceStream.Seek(_streamPosition + bytesCount, SeekOrigin.Begin);
            _streamPosition += bytesCount;
        }

        public byte[] ToBytesArray()
        {
            // Copies the whole atom including its header and puts the shared stream back; this
            // atom's cursor is untouched.
            long streamPosition = _sourceStream.Position;

            _sourceStream.Seek(_offset, SeekOrigin.Begin);
            byte[] buf = new byte[Size];
            _sourceStream.Read(buf, 0, (int)Size);

            _sourceStream.Seek(streamPosition, SeekOrigin.Begin);
            return buf;
        }

        byte[] ReadBytes(int size)
        {
            // Reads may not run past the atom's end, and a short read throws instead of returning
            // partial data.
            if (_streamPosition - _offset + size > Size)
                throw new InvalidOperationException("Atom size is exceeded");

            if (_sourceStream.Position != _streamPosition)
                _sourceStream.Seek(_streamPosition, SeekOrigin.Begin);

            byte[] buf = new byte[size];
            int read = _sourceStream.Read(buf, 0, size);

            if (read != size)
                throw new InvalidOperationException("Not enough data in stream");

            _streamPosition += read;
            return buf;
        }

        long DecodeSize(byte[] bytes)
        {
            long val = 0;
            // The last byte gets shift 0, so the first byte is most significant: 00 00 01 10
            // decodes to 272.
            for (int i = bytes.Length - 1; i >= 0; i--)
            {
                int shift = 8 * (bytes.Length - 1 - i);
                val |= ((long)bytes[i] << shift);
            }

            return val;
        }
    }
}
