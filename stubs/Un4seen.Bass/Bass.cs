/*
 * Stand-in for the native BASS audio library (Bass.Net wrapper, AAC add-on): only the members the
 * code calls. A stream is decoded by ffmpeg into a temporary file of raw 44.1 kHz stereo samples
 * (32-bit float with BASS_SAMPLE_FLOAT, else 16-bit); decode channels hand out those samples
 * through BASS_ChannelGetData. There is no sound device: a playing channel advances its position
 * by the clock over the decoded length, then stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSFlag
    {
        BASS_DEFAULT = 0,
        BASS_SAMPLE_FLOAT = 0x100,
        BASS_STREAM_DECODE = 0x200000
    }

    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED = 0,
        BASS_ACTIVE_PLAYING = 1,
        BASS_ACTIVE_PAUSED = 3
    }

    public enum BASSError
    {
        BASS_OK = 0,
        BASS_ERROR_FILEOPEN = 2,
        BASS_ERROR_HANDLE = 5,
        BASS_ERROR_FILEFORM = 41
    }

    public enum BASSAttribute
    {
        BASS_ATTRIB_VOL = 2
    }

    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 0
    }

    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);

    public static class Bass
    {
        internal const int SampleRate = 44100;
        internal const int Channels = 2;

        private static readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        private static int _lastHandle;
        [ThreadStatic]
        private static BASSError _error;

        /// <summary>
        /// Always succeeds and ignores every argument, since no device is opened; real BASS can
        /// fail here, for example when it is already initialised.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            return Ok(true);
        }

        public static BASSError BASS_ErrorGetCode()
        {
            return _error;
        }

        /// <summary>
        /// offset and length are ignored, so the whole file is decoded, where BASS opens only the
        /// given part of it.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            return CreateStream(file, flags, File.Exists(file) ? BASSError.BASS_ERROR_FILEFORM : BASSError.BASS_ERROR_FILEOPEN);
        }

        /// <summary>
        /// offset and proc are ignored: the whole source is decoded before the call returns and the
        /// DOWNLOADPROC is never called, where BASS hands it the downloaded data as it arrives.
        /// </summary>
        public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
        {
            return CreateStream(url, flags, BASSError.BASS_ERROR_FILEOPEN);
        }

        public static bool BASS_StreamFree(int handle)
        {
            Channel channel;
            lock (_channels)
            {
                if (!_channels.TryGetValue(handle, out channel))
                    return Fail(false, BASSError.BASS_ERROR_HANDLE);
                _channels.Remove(handle);
            }
            channel.Data.Dispose();
            return Ok(true);
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            var channel = Find(handle);
            return channel == null ? -1 : Ok(channel.Length);
        }

        public static long BASS_ChannelGetPosition(int handle)
        {
            var channel = Find(handle);
            if (channel == null)
                return -1;
            lock (channel)
                return Ok(channel.CurrentPosition());
        }

        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            var channel = Find(handle);
            if (channel == null)
                return false;
            // A position out of range is clamped to the stream in this stub; BASS instead fails
            // with BASS_ERROR_POSITION.
            lock (channel)
                channel.MoveTo(Math.Max(0, Math.Min(pos, channel.Length)), channel.State);
            return Ok(true);
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            var channel = Find(handle);
            return channel == null ? -1 : Ok((double)pos / channel.BytesPerSecond);
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            var channel = Find(handle);
            return channel == null ? -1 : Ok((long)(pos * SampleRate) * channel.FrameSize);
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            var channel = Find(handle);
            if (channel == null)
                return BASSActive.BASS_ACTIVE_STOPPED;
            lock (channel)
            {
                if (channel.IsDecode)
                    return Ok(channel.Position < channel.Length ? BASSActive.BASS_ACTIVE_PLAYING : BASSActive.BASS_ACTIVE_STOPPED);
                if (channel.State == BASSActive.BASS_ACTIVE_PLAYING && channel.CurrentPosition() >= channel.Length)
                    channel.MoveTo(channel.Length, BASSActive.BASS_ACTIVE_STOPPED);
                return Ok(channel.State);
            }
        }

        /// <summary>
        /// A decode channel can be played in this stub, and its state changes; BASS refuses,
        /// failing with BASS_ERROR_DECODE.
        /// </summary>
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            return ChangeState(handle, BASSActive.BASS_ACTIVE_PLAYING, restart);
        }

        public static bool BASS_ChannelPause(int handle)
        {
            return ChangeState(handle, BASSActive.BASS_ACTIVE_PAUSED, false);
        }

        public static bool BASS_ChannelStop(int handle)
        {
            return ChangeState(handle, BASSActive.BASS_ACTIVE_STOPPED, false);
        }

        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            var channel = Find(handle);
            if (channel == null)
                return false;
            // attrib is ignored and the value is only stored, with no effect on any output; BASS
            // sets the attribute it is given.
            channel.Volume = value;
            return Ok(true);
        }

        /// <summary>
        /// Reads up to length bytes of decoded samples (whole frames) and hands them to the
        /// encoders attached to the channel; returns the count, or -1 at the end.
        /// </summary>
        public static int BASS_ChannelGetData(int handle, IntPtr buffer, int length)
        {
            var channel = Find(handle);
            if (channel == null)
                return -1;
            lock (channel)
            {
                var bytes = new byte[length - length % channel.FrameSize];
                channel.Data.Position = channel.Position;
                var count = channel.Data.Read(bytes, 0, bytes.Length);
                if (count == 0)
                    return -1;
                channel.Position += count;
                Marshal.Copy(bytes, 0, buffer, count);
                foreach (var sink in channel.Sinks)
                    sink(bytes, count);
                return Ok(count);
            }
        }

        internal static Channel Find(int handle)
        {
            lock (_channels)
            {
                Channel channel;
                return _channels.TryGetValue(handle, out channel) ? Ok(channel) : Fail<Channel>(null, BASSError.BASS_ERROR_HANDLE);
            }
        }

        internal static T Ok<T>(T result)
        {
            _error = BASSError.BASS_OK;
            return result;
        }

        private static T Fail<T>(T result, BASSError error)
        {
            _error = error;
            return result;
        }

        private static bool ChangeState(int handle, BASSActive state, bool restart)
        {
            var channel = Find(handle);
            if (channel == null)
                return false;
            lock (channel)
                channel.MoveTo(restart ? 0 : channel.CurrentPosition(), state);
            return Ok(true);
        }

        private static int CreateStream(string source, BASSFlag flags, BASSError error)
        {
            var isFloat = (flags & BASSFlag.BASS_SAMPLE_FLOAT) != 0;
            var rawPath = Path.GetTempFileName();
            var exitCode = Ffmpeg.Run(string.Format("-y -i {0} -f {1} -ar {2} -ac {3} {4}", Ffmpeg.Quote(source), isFloat ? "f32le" : "s16le", SampleRate, Channels, Ffmpeg.Quote(rawPath)), source);
            if (exitCode != 0)
            {
                File.Delete(rawPath);
                return Fail(0, error);
            }
            var channel = new Channel
            {
                Data = new FileStream(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.DeleteOnClose),
                FrameSize = (isFloat ? 4 : 2) * Channels,
                IsDecode = (flags & BASSFlag.BASS_STREAM_DECODE) != 0
            };
            channel.Length = channel.Data.Length;
            lock (_channels)
            {
                _channels.Add(++_lastHandle, channel);
                return Ok(_lastHandle);
            }
        }

        internal class Channel
        {
            public FileStream Data;
            public long Length;
            public int FrameSize;
            public bool IsDecode;
            public float Volume = 1;
            public long Position;
            public BASSActive State;
            public readonly List<Action<byte[], int>> Sinks = new List<Action<byte[], int>>();
            private readonly Stopwatch _clock = new Stopwatch();

            public int BytesPerSecond
            {
                get { return SampleRate * FrameSize; }
            }

            public long CurrentPosition()
            {
                if (State != BASSActive.BASS_ACTIVE_PLAYING || IsDecode)
                    return Position;
                var played = (long)(_clock.Elapsed.TotalSeconds * SampleRate) * FrameSize;
                return Math.Min(Position + played, Length);
            }

            public void MoveTo(long position, BASSActive state)
            {
                Position = position;
                State = state;
                _clock.Restart();
            }
        }
    }

    /// <summary>
    /// Runs ffmpeg/ffprobe; a URL source is fetched through the proxy WebRequest would use.
    /// </summary>
    internal static class Ffmpeg
    {
        public static Process Start(string program, string arguments, string source, bool input)
        {
            var info = new ProcessStartInfo(program, "-v error " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = input,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Uri uri;
            var proxy = WebRequest.DefaultWebProxy;
            if (source != null && Uri.TryCreate(source, UriKind.Absolute, out uri) && !uri.IsFile && proxy != null && !proxy.IsBypassed(uri))
                info.EnvironmentVariables["http_proxy"] = proxy.GetProxy(uri).ToString();
            var process = Process.Start(info);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            return process;
        }

        public static int Run(string arguments, string source)
        {
            using (var process = Start("ffmpeg", "-nostdin " + arguments, source, false))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
