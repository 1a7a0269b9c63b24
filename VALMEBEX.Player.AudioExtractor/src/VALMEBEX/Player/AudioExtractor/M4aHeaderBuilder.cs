/*
 * Builds an audio-only MP4 header from a full MP4. Build writes the fixed ftyp bytes, copies moov
 * with only sound tracks kept, rewrites their chunk offsets to point into a new mdat that follows
 * the header, and appends the mdat header. The returned chunks tell a caller where each sample
 * chunk lies in the source and where it belongs inside the mdat payload, so the media data can be
 * copied in afterwards. The steps must run in this order, because offset patching re-reads the
 * moov already written to destinationStream, which must therefore be readable and seekable.
 */
using System;
using System.IO;
using System.Text;

namespace VALMEBEX.Player.AudioExtractor
{
    // ReSharper disable once InconsistentNaming
    public class M4aHeaderBuilder
    {
        static readonly byte[] M4aFtypHeader = { 0x00, 0x00, 0x00, 0x18, 0x66, 0x74, 0x79, 0x70, 0x4D, 0x34, 0x41, 0x20, 0x00, 0x00, 0x02, 0x00, 0x69, 0x73, 0x6F, 0x6D, 0x69, 0x73, 0x6F, 0x32 };

        public Chunk[] Build(Stream mp4Stream, Stream destinationStream)
        {
            WriteFtypHeader(destinationStream);
            BuildMovieAtom(mp4Stream, destinationStream);
            uint totalSamplesSize = PatchChunkOffsetTable(destinationStream, out var sampleTableChunks);
            BuildMovieDataAtom(destinationStream, totalSamplesSize);

            // Leaves the stream at its end, right after the mdat header, where the sample data is
            // expected.
            destinationStream.Seek(0, SeekOrigin.End);
            destinationStream.Flush();

            return sampleTableChunks;
        }

        void WriteFtypHeader(Stream destinationStream)
        {
            destinationStream.Write(M4aFtypHeader, 0, M4aFtypHeader.Length);
        }

        void BuildMovieAtom(Stream mp4Stream, Stream destinationStream)
        {
            var mp4Atom = new Atom(mp4Stream);
            // Only the first top-level moov is used; other top-level atoms, such as the source
            // mdat, are not copied.
            var moovAtom = mp4Atom.FindByName("moov");
            if (moovAtom == null)
                throw new FormatException("moov atom was not found or invalid");

            long moovAtomOffset = destinationStream.Position;
            // Size 0 is a placeholder, overwritten once the filtered content size is known.
            Mp4Helper.WriteAtomHeader(destinationStream, "moov", 0);

            uint moovAtomTotalSize = BuildMovieAtomContent(moovAtom, destinationStream);

            destinationStream.Seek(moovAtomOffset, SeekOrigin.Begin);
            // Example: content of 1,200 bytes gives a moov size of 1,208.
            Mp4Helper.WriteUInt(destinationStream, moovAtomTotalSize + 8); // +8 bytes for the header of the moov atom

            destinationStream.Seek(0, SeekOrigin.End);
        }

        uint BuildMovieAtomContent(Atom moovAtom, Stream destinationStream)
        {
            uint totalSize = 0;
            Atom subAtom;

            while ((subAtom = moovAtom.ReadNext()) != null)
            {
                switch(subAtom.Name)
                {
                    case "mvhd":
                        // In a version 0 mvhd the last four bytes hold the next track ID; writing
                        // 2 matches the sound track IDs set to 1 in BuildTrackAtom.
                        WritePatchedAtom(subAtom, destinationStream, -4, SeekOrigin.End, 2);
                        totalSize += (uint)subAtom.Size;
                        break;

                    case "trak":
                        // Non-sound tracks are skipped and add nothing to totalSize, which keeps
                        // the moov size consistent with what was written.
                        if (!IsTrackAtomSoundTrack(subAtom))
                            continue;

                        BuildTrackAtom(subAtom, destinationStream);
                        totalSize += (uint)subAtom.Size;
                        break;

                    default:
                        WriteAtomToStream(subAtom, destinationStream);
                        totalSize += (uint)subAtom.Size;
                        break;
                }
            }

            return totalSize;
        }

        bool IsTrackAtomSoundTrack(Atom trakAtom)
        {
            try
            {
                // Track is sound track, when all these existed subatoms are present.
                if (trakAtom.FindByName("mdia")?.FindByName("minf")?.FindByName("smhd") == null)
                    return false;
            }
            catch (Exception)
            {
                // Malformed sub-atoms make FindByName or ReadNext throw FormatException, and such
                // tracks are treated as not sound.
                return false;
            }
            return true;
        }

        void BuildTrackAtom(Atom trakAtom, Stream destinationStream)
        {
            Atom subAtom = null;
            // Patching keeps every child's length, so the original trak size stays correct.
            Mp4Helper.WriteAtomHeader(destinationStream, trakAtom.Name, (uint)trakAtom.Size);

            while ((subAtom = trakAtom.ReadNext()) != null)
            {
                switch (subAtom.Name)
                {
                    case "tkhd":
                        // Byte 20 of a version 0 tkhd, after the header, version/flags and two
                        // timestamps, is the track ID, set to 1.
                        WritePatchedAtom(subAtom, destinationStream, 20, SeekOrigin.Begin, 1);
                        break;

                    default:
                        WriteAtomToStream(subAtom, destinationStream);
                        break;
                }
            }
        }

        uint PatchChunkOffsetTable(Stream destinationStream, out Chunk[] sampleTableChunks)
        {
            // Re-parses the output written so far to find the copied sample tables.
            destinationStream.Seek(0, SeekOrigin.Begin);

            var soundTableAtom = Mp4SampleTable.FindSoundTableAtom(new Atom(destinationStream));

            Atom stscAtom;
            Atom stszAtom;
            Atom stcoAtom;
            Mp4SampleTable.GetSampleTables(soundTableAtom, out stscAtom, out stszAtom, out stcoAtom);

            SampleToChunk[] sampleToChunkEntries = Mp4SampleTable.ReadStscAtomSampleToChunkTable(stscAtom);

            uint sampleSizeField;
            uint[] sampleSizeTable = Mp4SampleTable.ReadStszAtomSampleSizeTable(stszAtom, out sampleSizeField);

            uint[] chunkOffsetTable = Mp4SampleTable.ReadStcoAtomChunkOffsetTable(stcoAtom);
            // Lands on the first 32-bit offset entry, which this loop overwrites in place one
            // entry per chunk.
            long chunkOffsetTablePosition = stcoAtom.Position + 4 + 4 + 4 + 4; // Atom header + Atom version/flags + table lentgh

            sampleTableChunks = new Chunk[chunkOffsetTable.Length];

            destinationStream.Seek(chunkOffsetTablePosition, SeekOrigin.Begin);
            int sampleToChunkIndex = -1;
            uint sampleIndex = 0;
            uint chunkSize = 0;
            uint endSearchingSampleIndex = 0;
            // MDAT first free byte (MDAT header = 8 bytes)
            uint absoluteChunkOffset = (uint)destinationStream.Length + 8;
            // Offsets within the mdat payload; e.g. with 1,000 bytes written so far and chunk
            // sizes 300 and 200, absolute offsets become 1,008 and 1,308 and relative ones 0 and
            // 300.
            uint relativeChunkOffset = 0;
            uint totalSamplesSize = 0;

            for (uint chunkIndex = 0; chunkIndex < chunkOffsetTable.Length; chunkIndex++)
            {
                // stsc FirstChunk is 1-based, and reaching the next entry's first chunk switches
                // the samples-per-chunk count; entries (1,10) and (5,7) give 10 samples to chunks
                // 0-3 and 7 from chunk 4.
                if (sampleToChunkIndex + 1 < sampleToChunkEntries.Length && chunkIndex + 1 == sampleToChunkEntries[sampleToChunkIndex + 1].FirstChunk)
                {
                    sampleToChunkIndex++;
                }

                if (sampleSizeField != 0)
                {
                    // All samples have equal size
                    chunkSize = sampleToChunkEntries[sampleToChunkIndex].SamplesCount * sampleSizeField;
                }
                else
                {
                    // Samples have different sizes
                    chunkSize = 0;
                    // sampleIndex carries over between chunks, walking the per-sample size table
                    // in order.
                    endSearchingSampleIndex = sampleIndex + sampleToChunkEntries[sampleToChunkIndex].SamplesCount;

                    for (; sampleIndex < endSearchingSampleIndex; sampleIndex++)
                    {
                        chunkSize += sampleSizeTable[sampleIndex];
                    }
                }

                totalSamplesSize += chunkSize;

                // It is not recommended ro use binary wrtiter here, because its methods writes in
                // little endian format, while the data in the MDAT atom should be in big endian format
                Mp4Helper.WriteUInt(destinationStream, absoluteChunkOffset);

                // Position is the chunk's offset in the source file, read from the original stco
                // entry.
                sampleTableChunks[chunkIndex].Position = chunkOffsetTable[chunkIndex];
                sampleTableChunks[chunkIndex].DestinationRelativePosition = relativeChunkOffset;
                sampleTableChunks[chunkIndex].Size = chunkSize;

                absoluteChunkOffset += chunkSize;
                relativeChunkOffset += chunkSize;
            }

            // Equals the mdat payload size and is used for its header.
            return totalSamplesSize;
        }

        void BuildMovieDataAtom(Stream destinationStream, uint totalSamplesSize)
        {
            destinationStream.Seek(0, SeekOrigin.End);
            // Only the header is written; e.g. 500 bytes of samples give an mdat size of 508.
            Mp4Helper.WriteAtomHeader(destinationStream, "mdat", totalSamplesSize + 8);
        }

        void WritePatchedAtom(Atom atom, Stream destinationStream, long patchOffset, SeekOrigin patchSeekOrigin,  uint patchValue)
        {
            var buffer = atom.ToBytesArray();

            var memoryStream = new MemoryStream(buffer);
            // The MemoryStream wraps buffer, so writing the big-endian value at patchOffset
            // changes buffer itself; a negative offset with SeekOrigin.End counts back from the
            // atom's end.
            memoryStream.Seek(patchOffset, patchSeekOrigin);
            Mp4Helper.WriteUInt(memoryStream, patchValue);
            memoryStream.Flush();
            memoryStream.Seek(0, SeekOrigin.Begin);
            memoryStream.Read(buffer, 0, buffer.Length);

            destinationStream.Write(buffer, 0, buffer.Length);
        }

        void WriteAtomToStream(Atom atom, Stream stream)
        {
            var buffer = atom.ToBytesArray();
            stream.Write(buffer, 0, buffer.Length);
        }
    }

    /// <summary>
    /// Mp4Helper provides some additional methods to work with mp4 streams
    /// </summary>
    public static class Mp4Helper
    {
        /// <summary>
        /// Swaps byte order: 0x11223344 becomes 0x44332211.
        /// </summary>
        public static uint Reverse(uint value)
        {
            return ((value & 0x000000FF) << 24) |
                   ((value & 0x0000FF00) << 8) |
                   ((value & 0x00FF0000) >> 8) |
                   ((value & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Big-endian: 0x1234 gives {0x12, 0x34}.
        /// </summary>
        public static byte[] UShortToBuffer(ushort value)
        {
            var result = new byte[2];
            result[1] = (byte)(value & 0xFF);
            result[0] = (byte)((value & 0xFF00) >> 8);

            return result;
        }

        /// <summary>
        /// Big-endian, most significant byte first, as MP4 atoms store integers; 24 gives {0, 0, 0,
        /// 24}.
        /// </summary>
        public static byte[] UIntToBuffer(uint value)
        {
            var result = new byte[4];

            result[3] = (byte)(value & 0xFF);
            result[2] = (byte)((value & 0xFF00) >> 8);
            result[1] = (byte)((value & 0xFF0000) >> 16);
            result[0] = (byte)((value & 0xFF000000) >> 24);

            return result;
        }

        /// <summary>
        /// 16.16 fixed point, whole part then fraction, each big-endian; (1, 0) gives {0, 1, 0, 0}.
        /// </summary>
        public static byte[] FixedPoint32ToBuffer(short wholePart, ushort decimalPart)
        {
            var result = new byte[4];

            result[1] = (byte)(wholePart & 0xFF);
            result[0] = (byte)((wholePart & 0xFF00) >> 8);

            result[3] = (byte)(decimalPart & 0xFF);
            result[2] = (byte)((decimalPart & 0xFF00) >> 8);

            return result;
        }

        /// <summary>
        /// 8.8 fixed point: one byte whole part, one byte fraction.
        /// </summary>
        public static byte[] FixedPoint16ToBuffer(sbyte wholePart, byte decimalPart)
        {
            return new[] { (byte)wholePart, decimalPart };
        }

        public static void WriteBuffer(Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes the size, then the ASCII name; with a four-character name the header is the 8
        /// bytes that Atom.ReadNext reads back.
        /// </summary>
        public static void WriteAtomHeader(Stream stream, string name, uint size)
        {
            byte[] b = UIntToBuffer(size);
            stream.Write(b, 0, b.Length);

            b = Encoding.ASCII.GetBytes(name);
            stream.Write(b, 0, b.Length);
        }

        public static void WriteString(Stream stream, string value)
        {
            // Assume, that string to be written is ASCII
            byte[] buffer = Encoding.ASCII.GetBytes(value);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteUShort(Stream stream, ushort value)
        {
            byte[] buffer = UShortToBuffer(value);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteUInt(Stream stream, uint value)
        {
            byte[] buffer = UIntToBuffer(value);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteFixedPoint32(Stream stream, short wholePart, ushort decimalPart)
        {
            byte[] buffer = FixedPoint32ToBuffer(wholePart, decimalPart);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteFixedPoint16(Stream stream, sbyte wholePart, byte decimalPart)
        {
            byte[] buffer = FixedPoint16ToBuffer(wholePart, decimalPart);
            stream.Write(buffer, 0, buffer.Length);
        }

        public static void WriteReservedZeroes(Stream stream, uint count)
        {
            byte[] buffer = new byte[count];
            stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes nine 16.16 values row by row, with 1 on the diagonal and 0 elsewhere.
        /// </summary>
        public static void WriteGeometryMatrix(Stream stream)
        {
            WriteFixedPoint32(stream, 0x0001, 0x0000);
            WriteFixedPoint32(stream, 0x0000, 0x0000);
            WriteFixedPoint32(stream, 0x0000, 0x0000);

            WriteFixedPoint32(stream, 0x0000, 0x0000);
            WriteFixedPoint32(stream, 0x0001, 0x0000);
            WriteFixedPoint32(stream, 0x0000, 0x0000);

            WriteFixedPoint32(stream, 0x0000, 0x0000);
            WriteFixedPoint32(stream, 0x0000, 0x0000);
            WriteFixedPoint32(stream, 0x0001, 0x0000);
        }
    }
}
