/*
 * Stand-in for the BASS add-ons the code calls (AAC, tags, encoding) and the Bass.Net encoder
 * classes: streams come from the core stand-in, tags and encoding from ffprobe/ffmpeg.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.AddOn.Aac
{
    public static class BassAac
    {
        public static int BASS_AAC_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            return Bass.BASS_StreamCreateFile(file, offset, length, flags);
        }
    }
}

namespace Un4seen.Bass.AddOn.Enc
{
    public delegate void ENCODEPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);
}

namespace Un4seen.Bass.AddOn.Tags
{
    public class TAG_INFO
    {
        public double duration;
    }

    public static class BassTags
    {
        /// <summary>
        /// Reads the file's duration in seconds; null when the file can't be read.
        /// </summary>
        public static TAG_INFO BASS_TAG_GetFromFile(string file)
        {
            // Only the duration is filled in, from ffprobe; the Bass.Net call also reads the
            // file's tags, such as title and artist, which stay unread in this stub.
            using (var process = Ffmpeg.Start("ffprobe", "-show_entries format=duration -of csv=p=0 " + Ffmpeg.Quote(file), null, false))
            {
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                double duration;
                if (process.ExitCode != 0 || !double.TryParse(output, NumberStyles.Float, CultureInfo.InvariantCulture, out duration))
                    return null;
                return new TAG_INFO { duration = duration };
            }
        }
    }
}

namespace Un4seen.Bass.Misc
{
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// An encoder either converts InputFile (EncodeFile) or, once started, writes what
    /// BASS_ChannelGetData reads from its channel; both go through ffmpeg into OutputFile.
    /// </summary>
    public abstract class BaseEncoder : IDisposable
    {
        private Process _process;
        private Action<byte[], int> _sink;

        protected BaseEncoder(int channel)
        {
            ChannelHandle = channel;
        }

        public delegate void ENCODEFILEPROC(long bytesTotal, long bytesDone);

        public int ChannelHandle { get; set; }
        public string InputFile { get; set; }
        public string OutputFile { get; set; }

        protected abstract string OutputOptions { get; }

        /// <summary>
        /// proc, user and paused are ignored: ffmpeg writes OutputFile itself, so the ENCODEPROC is
        /// never called and the encoder never starts paused, whereas BASSenc hands encoded data to
        /// the callback.
        /// </summary>
        public bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            var channel = Bass.Find(ChannelHandle);
            if (channel == null)
                return false;
            _process = Ffmpeg.Start("ffmpeg", string.Format("-y -f {0} -ar {1} -ac {2} -i pipe:0 {3} {4}",
                channel.FrameSize == 8 ? "f32le" : "s16le", Bass.SampleRate, Bass.Channels, OutputOptions, Ffmpeg.Quote(OutputFile)), null, true);
            var input = _process.StandardInput.BaseStream;
            _sink = (bytes, count) => input.Write(bytes, 0, count);
            lock (channel)
                channel.Sinks.Add(_sink);
            return true;
        }

        public bool Stop()
        {
            if (_process == null)
                return false;
            var channel = Bass.Find(ChannelHandle);
            if (channel != null)
                lock (channel)
                    channel.Sinks.Remove(_sink);
            _process.StandardInput.Close();
            _process.WaitForExit();
            var result = _process.ExitCode == 0;
            _process.Dispose();
            _process = null;
            return result;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// proc and updateTags are ignored, so no progress callback is made and no tags are copied,
        /// unlike the Bass.Net method.
        /// </summary>
        public static bool EncodeFile(BaseEncoder encoder, ENCODEFILEPROC proc, bool overwriteOutput, bool deleteInput, bool updateTags)
        {
            var arguments = string.Format("{0} -i {1} {2} {3}", overwriteOutput ? "-y" : "-n", Ffmpeg.Quote(encoder.InputFile), encoder.OutputOptions, Ffmpeg.Quote(encoder.OutputFile));
            if (Ffmpeg.Run(arguments, encoder.InputFile) != 0)
                return false;
            if (deleteInput)
                File.Delete(encoder.InputFile);
            return true;
        }
    }

    public class EncoderWAV : BaseEncoder
    {
        public EncoderWAV(int channel)
            : base(channel)
        {
        }

        protected override string OutputOptions
        {
            get { return "-f wav"; }
        }
    }

    /// <summary>
    /// Of the LAME options only the bitrate (-b, in kbps) is passed on.
    /// </summary>
    public class EncoderLAME : BaseEncoder
    {
        public EncoderLAME(int channel)
            : base(channel)
        {
        }

        public bool LAME_UseCustomOptionsOnly { get; set; }
        public string LAME_CustomOptions { get; set; }

        protected override string OutputOptions
        {
            get
            {
                var bitrate = Regex.Match(LAME_CustomOptions ?? "", @"-b\s+(\d+)");
                return "-f mp3" + (bitrate.Success ? " -b:a " + bitrate.Groups[1].Value + "k" : "");
            }
        }
    }
}
