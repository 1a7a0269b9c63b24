using System;

namespace VALMEBEX.Player.AudioExtractor
{
    /// <summary>
    /// Reads the sample tables (stsc, stsz, stco) of the sound track of an mp4
    /// </summary>
    public static class Mp4SampleTable
    {
        public static Atom FindSoundTableAtom(Atom root)
        {
            var moovAtom = root.FindByName("moov");
            if (moovAtom == null)
                throw new FormatException("moov atom was not found or invalid");

            for (var trakAtom = moovAtom.FindByName("trak"); trakAtom != null; trakAtom = moovAtom.FindByName("trak", trakAtom))
            {
                var minfAtom = trakAtom.FindByName("mdia")?.FindByName("minf");
                if (minfAtom?.FindByName("smhd") != null)
                    return minfAtom.FindByName("stbl");
            }

            throw new FormatException("Sound track was not found");
        }

        public static void GetSampleTables(Atom stblAtom, out Atom stscAtom, out Atom stszAtom, out Atom stcoAtom)
        {
            stscAtom = stblAtom.FindByName("stsc");
            stszAtom = stblAtom.FindByName("stsz");
            stcoAtom = stblAtom.FindByName("stco");
            if (stscAtom == null || stszAtom == null || stcoAtom == null)
                throw new FormatException("Sample tables were not found");
        }

        public static SampleToChunk[] ReadStscAtomSampleToChunkTable(Atom stscAtom)
        {
            stscAtom.SkipBytes(4); // version and flags
            var table = new SampleToChunk[stscAtom.ReadUInt()];
            for (int i = 0; i < table.Length; i++)
            {
                table[i].FirstChunk = stscAtom.ReadUInt();
                table[i].SamplesCount = stscAtom.ReadUInt();
                table[i].DescriptionId = stscAtom.ReadUInt();
            }

            return table;
        }

        public static uint[] ReadStszAtomSampleSizeTable(Atom stszAtom, out uint sampleSizeField)
        {
            stszAtom.SkipBytes(4); // version and flags
            sampleSizeField = stszAtom.ReadUInt();
            uint samplesCount = stszAtom.ReadUInt();
            if (sampleSizeField != 0)
                return new uint[0];

            return ReadUIntTable(stszAtom, samplesCount);
        }

        public static uint[] ReadStcoAtomChunkOffsetTable(Atom stcoAtom)
        {
            stcoAtom.SkipBytes(4); // version and flags
            return ReadUIntTable(stcoAtom, stcoAtom.ReadUInt());
        }

        static uint[] ReadUIntTable(Atom atom, uint length)
        {
            var table = new uint[length];
            for (int i = 0; i < table.Length; i++)
                table[i] = atom.ReadUInt();

            return table;
        }
    }
}
