// Stand-in for the BASS audio library (ManagedBass, ManagedBass.Dsd, ManagedBass.Flac), which no
// package registry here serves. BASS drives a sound device; this stand-in makes no sound. It keeps
// the bookkeeping the program relies on: a device that is initialised or not, streams whose length
// and byte rate come from the file's header (WAV, DSF, DSDIFF, FLAC), and a position that advances
// with the clock while a stream plays and stops at its end. Only the members SacdForge calls exist.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ManagedBass
{
    [Flags]
    public enum BassFlags
    {
        Default = 0,
        Float = 0x100,
        Decode = 0x200000
    }

    public enum ChannelAttribute
    {
        DSDGain
    }

    public enum Errors
    {
        OK,
        Init,
        Already,
        FileOpen,
        FileFormat,
        Handle
    }

    public static class Bass
    {
        private sealed class Stream
        {
            public long Length;
            public double BytesPerSecond;
            public long Position;
            public long PlayingSince = -1;

            public long CurrentPosition()
            {
                if (PlayingSince < 0) return Position;
                double seconds = Stopwatch.GetElapsedTime(PlayingSince).TotalSeconds;
                return Math.Min(Length, Position + (long)(seconds * BytesPerSecond));
            }
        }

        private static readonly object Sync = new();
        private static readonly Dictionary<int, Stream> Streams = new();
        private static int _nextHandle = 1;

        public static Errors LastError { get; private set; }

        /// <summary>The initialised device, or -1 when there is none.</summary>
        public static int CurrentDevice { get; private set; } = -1;

        /// <summary>
        /// frequency is ignored in this stub; BASS uses it as the device's output rate.
        /// </summary>
        public static bool Init(int device, int frequency)
        {
            lock (Sync)
            {
                if (CurrentDevice != -1) return Fail(Errors.Already);
                // -1 asks for the default output, which is device 1.
                CurrentDevice = device == -1 ? 1 : device;
                LastError = Errors.OK;
                return true;
            }
        }

        public static bool Stop()
        {
            lock (Sync)
            {
                foreach (var handle in Streams.Keys) ChannelStop(handle);
                return true;
            }
        }

        public static bool Free()
        {
            lock (Sync)
            {
                Streams.Clear();
                if (CurrentDevice == -1) return Fail(Errors.Init);
                CurrentDevice = -1;
                return true;
            }
        }

        /// <summary>
        /// offset, length and flags are ignored here: the stream always spans the whole sound data
        /// the header names, whereas BASS starts at offset, reads length bytes (0 meaning to the
        /// end), and with Float or Decode changes the sample format or makes a decode-only channel.
        /// </summary>
        public static int CreateStream(string file, long offset, long length, BassFlags flags)
        {
            lock (Sync)
            {
                if (CurrentDevice == -1) { Fail(Errors.Init); return 0; }
                (long Length, double Rate)? format;
                try
                {
                    using var reader = new BinaryReader(File.OpenRead(file));
                    format = ReadFormat(reader);
                }
                catch (IOException) { Fail(Errors.FileOpen); return 0; }
                catch (UnauthorizedAccessException) { Fail(Errors.FileOpen); return 0; }
                if (format is not { Rate: > 0 } f) { Fail(Errors.FileFormat); return 0; }

                int handle = _nextHandle++;
                Streams[handle] = new Stream { Length = f.Length, BytesPerSecond = f.Rate };
                LastError = Errors.OK;
                return handle;
            }
        }

        /// <summary>
        /// A stream opened with Decode still plays here, since flags are not kept; BASS refuses to
        /// play a decoding channel and reports an error.
        /// </summary>
        public static bool ChannelPlay(int handle, bool restart)
        {
            lock (Sync)
            {
                if (!Streams.TryGetValue(handle, out var s)) return Fail(Errors.Handle);
                s.Position = restart ? 0 : s.CurrentPosition();
                s.PlayingSince = Stopwatch.GetTimestamp();
                return true;
            }
        }

        public static bool ChannelStop(int handle)
        {
            lock (Sync)
            {
                if (!Streams.TryGetValue(handle, out var s)) return Fail(Errors.Handle);
                s.Position = s.CurrentPosition();
                s.PlayingSince = -1;
                return true;
            }
        }

        public static bool StreamFree(int handle)
        {
            lock (Sync)
            {
                return Streams.Remove(handle) || Fail(Errors.Handle);
            }
        }

        public static long ChannelGetPosition(int handle)
        {
            lock (Sync)
            {
                if (Streams.TryGetValue(handle, out var s)) return s.CurrentPosition();
                Fail(Errors.Handle);
                return -1;
            }
        }

        public static long ChannelGetLength(int handle)
        {
            lock (Sync)
            {
                if (Streams.TryGetValue(handle, out var s)) return s.Length;
                Fail(Errors.Handle);
                return -1;
            }
        }

        public static double ChannelBytes2Seconds(int handle, long position)
        {
            lock (Sync)
            {
                if (Streams.TryGetValue(handle, out var s)) return position / s.BytesPerSecond;
                Fail(Errors.Handle);
                return -1;
            }
        }

        /// <summary>
        /// Only the handle is checked; the attribute and value are dropped, while BASS applies the
        /// setting to the channel.
        /// </summary>
        public static bool ChannelSetAttribute(int handle, ChannelAttribute attribute, float value)
        {
            lock (Sync)
            {
                return Streams.ContainsKey(handle) || Fail(Errors.Handle);
            }
        }

        private static bool Fail(Errors error)
        {
            LastError = error;
            return false;
        }

        /// <summary>Length in bytes and bytes per second from the header, or null for a file it does not know.</summary>
        private static (long Length, double Rate)? ReadFormat(BinaryReader r)
        {
            string id = Id(r);
            if (id == "RIFF")
            {
                r.ReadUInt32();
                if (Id(r) != "WAVE") return null;
                double rate = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string chunk = Id(r);
                    long size = r.ReadUInt32();
                    if (chunk == "data") return (size, rate);
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (chunk == "fmt ") { r.ReadBytes(8); rate = r.ReadUInt32(); }
                    r.BaseStream.Position = next;
                }
                return null;
            }
            if (id == "DSD ")
            {
                r.BaseStream.Position = 52;
                long channels = r.ReadUInt32();
                long frequency = r.ReadUInt32();
                r.ReadUInt32();
                long samples = r.ReadInt64();
                return (samples / 8 * channels, frequency / 8.0 * channels);
            }
            if (id == "FRM8")
            {
                r.BaseStream.Position = 16;
                long channels = 0, frequency = 0;
                while (r.BaseStream.Position + 12 <= r.BaseStream.Length)
                {
                    string chunk = Id(r);
                    long size = BigEndian(r, 8);
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (chunk == "PROP") { Id(r); continue; }
                    if (chunk == "FS  ") frequency = BigEndian(r, 4);
                    if (chunk == "CHNL") channels = BigEndian(r, 2);
                    if (chunk == "DSD ") return (size, frequency / 8.0 * channels);
                    r.BaseStream.Position = next;
                }
                return null;
            }
            if (id == "fLaC")
            {
                r.ReadBytes(4 + 10);
                long packed = BigEndian(r, 8);
                long sampleRate = packed >> 44;
                long channels = ((packed >> 41) & 7) + 1;
                long bytesPerSample = (((packed >> 36) & 31) + 1) / 8;
                long total = packed & 0xFFFFFFFFFL;
                return (total * channels * bytesPerSample, sampleRate * channels * bytesPerSample);
            }
            return null;
        }

        private static string Id(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));

        private static long BigEndian(BinaryReader r, int count)
        {
            long value = 0;
            foreach (byte b in r.ReadBytes(count)) value = (value << 8) | b;
            return value;
        }
    }
}

namespace ManagedBass.Dsd
{
    public static class BassDsd
    {
        public static int CreateStream(string file, long offset, long length, BassFlags flags) =>
            Bass.CreateStream(file, offset, length, flags);
    }
}

namespace ManagedBass.Flac
{
    public static class BassFlac
    {
        public static int CreateStream(string file, long offset, long length, BassFlags flags) =>
            Bass.CreateStream(file, offset, length, flags);
    }
}
