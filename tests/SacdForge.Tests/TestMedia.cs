/*
 * Builds SACD disc images sector by sector in memory, with master TOC and text sectors, then an
 * area TOC, two track-list sectors and a track-text sector for each area, and audio laid out from
 * sector 600. The audio data is generated by seeded random, so TrackDsd can rebuild it later for
 * comparison. BuildDisc calls Area once per area, and each call returns the next free sector, so
 * the multichannel audio follows the stereo audio directly. WriteDff wraps DSD in DSDIFF chunks,
 * and ReadDsf and ReadFlac parse program output back into plain values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SacdForge.Tests
{
    /// <summary>
    /// Writes small SACD disc images and DSDIFF files by the published layouts, and reads DSF files
    /// back, so the tests can check what the program writes against what went in.
    /// </summary>
    public static class TestMedia
    {
        public const int Sector = 2048;
        /// <summary>
        /// One frame holds 4704 bytes per channel; at 75 frames per second that is 4704 × 75 × 8 =
        /// 2822400 bits per channel per second.
        /// </summary>
        public const int FrameBytesPerChannel = 4704;
        public const string AlbumTitle = "Test Album";
        public const string AlbumArtist = "Test Artist";

        /// <summary>Track titles by track number; the third track has no text.</summary>
        public static readonly string?[] Titles = { "Café Intro", "Second Song", null };

        public static string TempDir()
        {
            // A fresh GUID folder under the system temp path keeps runs and tests apart.
            string dir = Path.Combine(Path.GetTempPath(), "SacdForgeTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The plain DSD of a track: channels interleaved a byte at a time, MSB first.</summary>
        public static byte[] TrackDsd(bool stereo, int track, int frames)
        {
            // Stereo, one track, 75 frames: 75 × 4704 × 2 = 705600 bytes.
            var data = new byte[frames * FrameBytesPerChannel * (stereo ? 2 : 6)];
            // Seeds 100 + track for stereo and 200 + track for multichannel, so each area and
            // track gets its own bytes and every call with the same arguments returns the same
            // bytes.
            new Random((stereo ? 100 : 200) + track).NextBytes(data);
            return data;
        }

        /// <summary>
        /// A disc image with a stereo area (2 channels) and a multichannel area (6 channels) of plain
        /// DSD, each track `frames` frames long (75 frames = one second), album and track text.
        /// </summary>
        public static string BuildDisc(string path, int stereoTracks = 3, int multiTracks = 2, int frames = 75, bool dst = false)
        {
            var sectors = new List<byte[]>();
            // Grows the list with zero-filled sectors up to lsn and returns that sector's array,
            // so writes into it land in the image; sectors that are never touched, such as 0 to
            // 509, stay zero.
            byte[] S(int lsn)
            {
                while (sectors.Count <= lsn) sectors.Add(new byte[Sector]);
                return sectors[lsn];
            }

            var master = S(510);
            Ascii(master, 0, "SACDMTOC");
            master[8] = 1; master[9] = 20;
            // An area's TOC sector is recorded only if the area has tracks, and zero otherwise,
            // which is how a disc with only a multichannel area is made.
            BigEndian(master, 64, 4, stereoTracks > 0 ? 540 : 0);
            BigEndian(master, 72, 4, multiTracks > 0 ? 550 : 0);
            BigEndian(master, 84, 2, 4);
            BigEndian(master, 86, 2, 4);
            master[128] = 1;
            Ascii(master, 136, "en"); master[138] = 2;

            var text = S(511);
            Ascii(text, 0, "SACDText");
            // These two offsets point at where the album title and artist are written below, 64
            // and 128 bytes into the text sector.
            BigEndian(text, 16, 2, 64);
            BigEndian(text, 18, 2, 128);
            Ascii(text, 64, AlbumTitle);
            Ascii(text, 128, AlbumArtist);

            // Audio starts at sector 600, after both area TOC blocks (540–543 and 550–553).
            int audio = 600;
            if (stereoTracks > 0) audio = Area(S, 540, true, stereoTracks, frames, audio, dst);
            if (multiTracks > 0) Area(S, 550, false, multiTracks, frames, audio, dst);

            using var file = File.Create(path);
            // Sectors are written in list order, so the file is (highest sector used + 1) × 2048
            // bytes long.
            foreach (var sector in sectors) file.Write(sector);
            return path;
        }

        /// <summary>
        /// Writes one area: its TOC at lsn, track starts and lengths in lsn + 1, track times in lsn
        /// + 2, and track text in lsn + 3, then its audio from the sector given in audio. Returns
        /// the first sector after that audio.
        /// </summary>
        private static int Area(Func<int, byte[]> S, int lsn, bool stereo, int tracks, int frames, int audio, bool dst)
        {
            int channels = stereo ? 2 : 6;
            var toc = S(lsn);
            Ascii(toc, 0, stereo ? "TWOCHTOC" : "MULCHTOC");
            toc[8] = 1; toc[9] = 20;
            BigEndian(toc, 10, 2, 4);
            toc[20] = 4;
            toc[21] = (byte)(dst ? 0 : 2);
            toc[32] = (byte)channels;
            toc[33] = (byte)(stereo ? 0 : 4);
            toc[68] = 1;
            toc[69] = (byte)tracks;
            Ascii(toc, 88, "en"); toc[90] = 2;

            var trl1 = S(lsn + 1);
            var trl2 = S(lsn + 2);
            var ttxt = S(lsn + 3);
            Ascii(trl1, 0, "SACDTRL1");
            Ascii(trl2, 0, "SACDTRL2");
            Ascii(ttxt, 0, "SACDTTxt");
            // Area start sector; the end sector is filled in after the loop, once the audio has
            // been laid out.
            BigEndian(toc, 72, 4, audio);
            // Byte offset inside the track-text sector where the first track's entry goes; each
            // later entry starts after the previous one.
            int textPos = 600;
            for (int t = 1; t <= tracks; t++)
            {
                int length = WriteAudio(S, audio, TrackDsd(stereo, t, frames), FrameBytesPerChannel * channels, dst);
                // Track t's start sector goes in a 4-byte slot from offset 8 and its sector length
                // in a slot from offset 1028, so track 2 uses 12 and 1032.
                BigEndian(trl1, 8 + 4 * (t - 1), 4, audio);
                BigEndian(trl1, 1028 + 4 * (t - 1), 4, length);
                // Track length as minutes, seconds and frames: 75 frames gives 0, 1, 0.
                trl2[1028 + 4 * (t - 1)] = (byte)(frames / 75 / 60);
                trl2[1028 + 4 * (t - 1) + 1] = (byte)(frames / 75 % 60);
                trl2[1028 + 4 * (t - 1) + 2] = (byte)(frames % 75);
                audio += length;

                // Tracks beyond the Titles array, and the third track, get no text; their offset
                // slot stays zero.
                string? title = t <= Titles.Length ? Titles[t - 1] : null;
                if (title == null) continue;
                // Two items: a performer, then the title, each followed by its NUL and padding.
                BigEndian(ttxt, 8 + 2 * (t - 1), 2, textPos);
                ttxt[textPos] = 2;
                int p = textPos + 4;
                ttxt[p] = 2; p += 2;
                // "Someone" is 7 bytes, and the extra 3 step over its NUL and two padding bytes.
                p += Ascii(ttxt, p, "Someone") + 3;
                ttxt[p] = 1; p += 2;
                // Latin-1 stores "é" as a single byte, so the title keeps the same length in bytes
                // as in characters.
                byte[] latin = Encoding.Latin1.GetBytes(title);
                latin.CopyTo(ttxt, p);
                // The 4 bytes skipped after the title are left zero in the zero-filled sector,
                // which ends the string.
                textPos = p + latin.Length + 4;
            }
            // Area end is the last sector written, one before the next free sector.
            BigEndian(toc, 76, 4, audio - 1);
            return audio;
        }

        /// <summary>Lays the DSD into audio sectors from `lsn`, a frame-start packet per frame; returns the sector count.</summary>
        private static int WriteAudio(Func<int, byte[]> S, int lsn, byte[] dsd, int frameBytes, bool dst)
        {
            // Each sector has a header byte, then up to 7 two-byte packet headers, then a 3-byte
            // time code for each frame starting in it, then the packet data. space starts at 2047
            // for everything after the header byte.
            int first = lsn, pos = 0;
            while (pos < dsd.Length)
            {
                var sector = S(lsn++);
                var packets = new List<(bool Start, int Type, int Length)>();
                var frameStarts = new List<int>();
                int space = Sector - 1, p = pos;
                while (packets.Count < 7 && p < dsd.Length)
                {
                    // A new frame always opens a new packet, which costs 5 bytes (header plus time
                    // code) instead of 2.
                    bool start = p % frameBytes == 0;
                    int overhead = start ? 5 : 2;
                    if (space - overhead <= 0 || (start && frameStarts.Count == 7)) break;
                    // A packet stops at the end of its frame, at the space left, or at 2047, the
                    // most its 11-bit length can hold. For stereo (9408-byte frames) the first
                    // four sectors carry 2042, 2045, 2045 and 2045 bytes; the fifth finishes the
                    // frame with 1231 bytes and starts the next frame with 809.
                    int length = Math.Min(Math.Min(frameBytes - p % frameBytes, space - overhead), 2047);
                    packets.Add((start, 2, length));
                    if (start) frameStarts.Add(p / frameBytes);
                    space -= overhead + length;
                    p += length;
                }
                // After the last DSD byte, leftover room becomes a type-7 packet whose length
                // excludes its own 2-byte header; its bytes stay zero.
                if (p >= dsd.Length && packets.Count < 7 && space > 2) packets.Add((false, 7, space - 2));

                // Header byte: bit 0 the DST flag, bits 2–4 the frame-start count, bits 5–7 the
                // packet count, which is why both counts stop at 7.
                sector[0] = (byte)((dst ? 1 : 0) | frameStarts.Count << 2 | packets.Count << 5);
                int o = 1;
                foreach (var packet in packets)
                {
                    // Bit 7 marks a frame start, bits 3–6 hold the type, and the low 3 bits hold
                    // the top of the length; the next byte holds its low 8 bits.
                    sector[o++] = (byte)((packet.Start ? 0x80 : 0) | packet.Type << 3 | packet.Length >> 8);
                    sector[o++] = (byte)packet.Length;
                }
                foreach (int frame in frameStarts)
                {
                    sector[o++] = (byte)(frame / 75 / 60);
                    sector[o++] = (byte)(frame / 75 % 60);
                    sector[o++] = (byte)(frame % 75);
                }
                foreach (var packet in packets)
                {
                    // Only type-2 packets take DSD; for the filler packet o moves past its length
                    // without copying anything.
                    if (packet.Type == 2)
                    {
                        Array.Copy(dsd, pos, sector, o, packet.Length);
                        pos += packet.Length;
                    }
                    o += packet.Length;
                }
            }
            return lsn - first;
        }

        /// <summary>A DSDIFF file of the given DSD at 2.8224 MHz; with dst its CMPR says DST.</summary>
        public static string WriteDff(string path, byte[] dsd, int channels, bool dst = false)
        {
            // Be writes value big-endian in count bytes, and Chunk builds a 4-byte id, an 8-byte
            // big-endian size, the body, and a zero pad byte when the size is odd (the pad is not
            // counted in the size).
            byte[] Be(long value, int count) => Enumerable.Range(0, count).Select(i => (byte)(value >> (8 * (count - 1 - i)))).ToArray();
            byte[] Chunk(string id, params byte[][] parts)
            {
                byte[] body = parts.SelectMany(b => b).ToArray();
                return Encoding.ASCII.GetBytes(id).Concat(Be(body.Length, 8)).Concat(body)
                    .Concat(body.Length % 2 == 1 ? new byte[1] : Array.Empty<byte>()).ToArray();
            }
            string[] ids = { "SLFT", "SRGT", "C   ", "LFE ", "LS  ", "RS  " };
            var prop = Chunk("PROP", Encoding.ASCII.GetBytes("SND "),
                Chunk("FS  ", Be(2822400, 4)),
                Chunk("CHNL", Be(channels, 2), Encoding.ASCII.GetBytes(string.Concat(ids.Take(channels)))),
                Chunk("CMPR", Encoding.ASCII.GetBytes(dst ? "DST " : "DSD "), new byte[] { 14 }, Encoding.ASCII.GetBytes("not compressed"), new byte[1]));
            File.WriteAllBytes(path, Chunk("FRM8", Encoding.ASCII.GetBytes("DSD "),
                Chunk("FVER", Be(0x01050000, 4)), prop, Chunk("DSD ", dsd)));
            return path;
        }

        public record Dsf(int ChannelType, int Channels, int SampleRate, long SampleCount, int BlockSize, long FileSize, long DataChunkSize, byte[] Dsd);

        /// <summary>Reads a DSF file's header, and its sound back into interleaved, MSB-first bytes.</summary>
        public static Dsf ReadDsf(string path)
        {
            byte[] f = File.ReadAllBytes(path);
            // The DSD chunk is 28 bytes and the fmt chunk 52, so the data chunk header is at 80
            // and the sound starts at 92.
            Assert(Encoding.ASCII.GetString(f, 0, 4) == "DSD " && BitConverter.ToInt64(f, 4) == 28, "DSD chunk");
            Assert(Encoding.ASCII.GetString(f, 28, 4) == "fmt " && BitConverter.ToInt64(f, 32) == 52, "fmt chunk");
            Assert(Encoding.ASCII.GetString(f, 80, 4) == "data", "data chunk");
            int channels = BitConverter.ToInt32(f, 52);
            long samples = BitConverter.ToInt64(f, 64);
            int block = BitConverter.ToInt32(f, 72);
            long bytesPerChannel = samples / 8;
            var dsd = new byte[bytesPerChannel * channels];
            for (long i = 0; i < bytesPerChannel; i++)
            {
                // DSF stores each channel in turn in blocks of block bytes. For 4096-byte stereo
                // blocks, byte i = 5000 of channel 1 is at 92 + 8192 + 4096 + 904.
                long blockStart = 92 + i / block * block * channels;
                for (int c = 0; c < channels; c++)
                {
                    byte b = f[blockStart + c * block + i % block];
                    byte r = 0;
                    // DSF bytes are LSB first, so the bits are reversed back: 0x01 becomes 0x80.
                    for (int bit = 0; bit < 8; bit++) if ((b & (1 << bit)) != 0) r |= (byte)(0x80 >> bit);
                    dsd[i * channels + c] = r;
                }
            }
            return new Dsf(BitConverter.ToInt32(f, 48), channels, BitConverter.ToInt32(f, 56), samples, block,
                BitConverter.ToInt64(f, 12), BitConverter.ToInt64(f, 84), dsd);
        }

        /// <summary>Sample rate, bits per sample and duration from a FLAC file's STREAMINFO.</summary>
        public static (int SampleRate, int Bits, double Seconds) ReadFlac(string path)
        {
            byte[] f = File.ReadAllBytes(path);
            Assert(Encoding.ASCII.GetString(f, 0, 4) == "fLaC", "fLaC marker");
            ulong packed = 0;
            // Bytes 18 to 25 are the packed STREAMINFO fields after the 4-byte marker, the 4-byte
            // block header and 10 bytes of block sizes: 20 bits of rate, 3 of channels, 5 of bits
            // minus one, then 36 of total samples.
            for (int i = 18; i < 26; i++) packed = (packed << 8) | f[i];
            int rate = (int)(packed >> 44);
            // 88200 samples at 88200 Hz gives 1.0 seconds.
            return (rate, (int)((packed >> 36) & 31) + 1, (packed & 0xFFFFFFFFFUL) / (double)rate);
        }

        private static void Assert(bool condition, string what)
        {
            if (!condition) throw new InvalidDataException($"DSF/FLAC layout: bad {what}");
        }

        /// <summary>
        /// Returns the byte count so callers can move their position past the text.
        /// </summary>
        private static int Ascii(byte[] target, int offset, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            bytes.CopyTo(target, offset);
            return bytes.Length;
        }

        private static void BigEndian(byte[] target, int offset, int count, long value)
        {
            // Most significant byte first: 540 in 4 bytes becomes 00 00 02 1C.
            for (int i = 0; i < count; i++) target[offset + i] = (byte)(value >> (8 * (count - 1 - i)));
        }
    }
}
