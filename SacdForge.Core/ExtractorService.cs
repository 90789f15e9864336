/*
 * Parses an SACD image into a Disc that holds the album title and artist and up to two Areas, each
 * with its channel count, rate, DST flag and list of Tracks. ReadDisc checks the master TOC in
 * sector 510 and reads text from sector 511. It then reads each area TOC whose sector the master
 * gives, walking the sectors after it for track positions, durations and titles. GetAlbumInfoAsync
 * turns a Disc into the SacdAlbumInfo the window shows, and ReadTrackDsd later follows one Track's
 * sectors, passing out its audio packets. Every read seeks the stream it is given, so one stream
 * cannot serve two reads at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace SacdForge.Core
{
    /// <summary>
    /// Reads a Scarlet Book disc image: the master TOC and text, and the stereo and multichannel
    /// area TOCs with their track lists. Every integer in the TOC sectors is big-endian.
    /// </summary>
    public class ExtractorService
    {
        /// <summary>
        /// Every sector number in the TOCs counts units of this size, so sector n starts at byte n
        /// × 2048.
        /// </summary>
        public const int SectorSize = 2048;

        /// <summary>
        /// Start and Length are in sectors; Minutes and Seconds are the shown duration, read
        /// separately and not derived from Length.
        /// </summary>
        internal sealed class Track
        {
            public uint Start;
            public uint Length;
            public int Minutes;
            public int Seconds;
            public string? Title;
        }

        /// <summary>
        /// SampleRate stays 0 for any rate code other than 4; AudioEnd is the last sector
        /// ReadTrackDsd may read for any track of the area.
        /// </summary>
        internal sealed class Area
        {
            public int Channels;
            public int SampleRate;
            public bool IsDst;
            public uint AudioEnd;
            public List<Track> Tracks = new();
        }

        internal sealed class Disc
        {
            public string? Title;
            public string? Artist;
            public Area? Stereo;
            public Area? Multi;
        }

        /// <summary>
        /// Registers the legacy code pages so that CharacterSet can ask for 932, 949, 936 and 950;
        /// without it GetEncoding throws on .NET Core.
        /// </summary>
        static ExtractorService()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public Task<SacdAlbumInfo> GetAlbumInfoAsync(string isoPath)
        {
            return Task.Run(() =>
            {
                var disc = ReadDisc(isoPath);
                // Stereo is preferred: track names and SampleRate come from the multichannel area
                // only on a disc with no stereo area, and with neither the album has no track
                // names and rate 0.
                var main = disc.Stereo ?? disc.Multi;
                var album = new SacdAlbumInfo
                {
                    StereoTrackCount = disc.Stereo?.Tracks.Count ?? 0,
                    MultiChannelTrackCount = disc.Multi?.Tracks.Count ?? 0,
                    HasMultiChannel = disc.Multi != null,
                    SampleRate = main?.SampleRate ?? 0
                };
                if (!string.IsNullOrEmpty(disc.Title)) album.Title = disc.Title;
                if (!string.IsNullOrEmpty(disc.Artist)) album.Artist = disc.Artist;

                for (int i = 0; main != null && i < main.Tracks.Count; i++)
                {
                    var track = main.Tracks[i];
                    // An untitled third track of 4 min 7 s becomes "Track 03 [4:07]"; TrackNames
                    // is keyed from 1.
                    string name = string.IsNullOrEmpty(track.Title) ? $"Track {i + 1:D2}" : track.Title;
                    album.TrackNames[i + 1] = $"{name} [{track.Minutes}:{track.Seconds:D2}]";
                }
                return album;
            });
        }

        internal static Disc ReadDisc(string isoPath)
        {
            using var iso = File.OpenRead(isoPath);
            return ReadDisc(iso);
        }

        internal static Disc ReadDisc(Stream iso)
        {
            // An image too short to hold sector 510 gets an all-zero sector, so it fails the
            // signature check below with the same message instead of an end-of-stream error.
            byte[] master = iso.Length >= 511L * SectorSize ? ReadSector(iso, 510) : new byte[SectorSize];
            if (Ascii(master, 0, 8) != "SACDMTOC")
                throw new InvalidDataException("Not an SACD disc image: no master TOC at sector 510.");

            var disc = new Disc();
            // Text is read only when byte 128 is non-zero and sector 511 starts with its own
            // signature; otherwise Title and Artist stay null.
            if (master[128] > 0)
            {
                byte[] text = ReadSector(iso, 511);
                if (Ascii(text, 0, 8) == "SACDText")
                {
                    // The character set code is byte 138; CharacterSet keeps only its low three
                    // bits.
                    var encoding = CharacterSet(master[136 + 2]);
                    // Bytes 16 and 18 give where each string starts inside sector 511; an offset
                    // of 0 yields null.
                    disc.Title = TextAt(text, BigEndian(text, 16, 2), encoding);
                    disc.Artist = TextAt(text, BigEndian(text, 18, 2), encoding);
                }
            }

            // Bytes 64 and 72 hold the sector of each area TOC; 0 means the disc has no such area,
            // which then stays null.
            uint stereoLsn = BigEndian(master, 64, 4);
            uint multiLsn = BigEndian(master, 72, 4);
            if (stereoLsn != 0) disc.Stereo = ReadArea(iso, stereoLsn);
            if (multiLsn != 0) disc.Multi = ReadArea(iso, multiLsn);
            return disc;
        }

        private static Area ReadArea(Stream iso, uint lsn)
        {
            byte[] toc = ReadSector(iso, lsn);
            string id = Ascii(toc, 0, 8);
            if (id != "TWOCHTOC" && id != "MULCHTOC")
                throw new InvalidDataException($"No area TOC at sector {lsn}.");

            // The area TOC's length in sectors; the loop below visits sectors lsn+1 through
            // lsn+size−1.
            uint size = BigEndian(toc, 10, 2);
            // One byte, so at most 255 tracks; the TRL1 start table at 8+4i then ends at byte
            // 1027, before the length table at 1028.
            int trackCount = toc[69];
            // A rate code of 4 means 64 × 44100 = 2,822,400 Hz. The area counts as DST when the
            // low four bits of byte 21 are 0.
            var area = new Area
            {
                SampleRate = toc[20] == 4 ? 64 * 44100 : 0,
                IsDst = (toc[21] & 0x0F) == 0,
                Channels = toc[32],
                AudioEnd = BigEndian(toc, 76, 4)
            };
            // Tracks exist before any list sector is read, so position, time and text sectors can
            // come in any order and fill the same objects; a track no sector mentions keeps zeros
            // and a null title.
            for (int i = 0; i < trackCount; i++) area.Tracks.Add(new Track());
            var encoding = CharacterSet(toc[88 + 2]);
            bool textRead = false;

            for (uint s = lsn + 1; s < lsn + size;)
            {
                byte[] sector = ReadSector(iso, s);
                string sectorId = Ascii(sector, 0, 8);
                if (sectorId == "SACDTRL1")
                {
                    for (int i = 0; i < trackCount; i++)
                    {
                        // For the second track (i = 1) the start sector is read from bytes 12–15
                        // and the length from bytes 1032–1035.
                        area.Tracks[i].Start = BigEndian(sector, 8 + 4 * i, 4);
                        area.Tracks[i].Length = BigEndian(sector, 1028 + 4 * i, 4);
                    }
                }
                else if (sectorId == "SACDTRL2")
                {
                    for (int i = 0; i < trackCount; i++)
                    {
                        // Durations sit at the same byte positions as TRL1's lengths, one byte
                        // each for minutes and seconds.
                        area.Tracks[i].Minutes = sector[1028 + 4 * i];
                        area.Tracks[i].Seconds = sector[1028 + 4 * i + 1];
                    }
                }
                else if (sectorId == "SACDTTxt" && !textRead)
                {
                    // Only the first text sector is used; later ones are skipped.
                    textRead = true;
                    for (int i = 0; i < trackCount; i++)
                        area.Tracks[i].Title = TrackTitle(sector, (int)BigEndian(sector, 8 + 2 * i, 2), encoding);
                }
                // SACD_IGL sectors advance the walk by two and SACD_ACC by thirty-two; every other
                // sector advances it by one.
                s += sectorId switch { "SACD_IGL" => 2u, "SACD_ACC" => 32u, _ => 1u };
            }
            return area;
        }

        /// <summary>The title item (type 1) of a track's text, or null.</summary>
        private static string? TrackTitle(byte[] sector, int position, Encoding encoding)
        {
            // A position of 0 marks a track with no text. The byte at the position counts the
            // items, which begin four bytes later; each is a type byte, one more byte, then text
            // ending at a zero byte. With 2 items whose first has type 2, that text and its
            // padding zeros are skipped and the second item is checked for type 1.
            if (position == 0) return null;
            int count = sector[position];
            int p = position + 4;
            for (int item = 0; item < count && p + 2 < sector.Length; item++)
            {
                byte type = sector[p];
                p += 2;
                int end = Array.IndexOf(sector, (byte)0, p);
                if (end < 0) end = sector.Length;
                if (type == 1) return encoding.GetString(sector, p, end - p);
                p = end;
                while (p < sector.Length && sector[p] == 0) p++;
            }
            return null;
        }

        /// <summary>
        /// Hands on the plain DSD of one track, channels interleaved a byte at a time, most significant
        /// bit first. It starts at the first frame that begins in the track's sectors and ends where
        /// the next frame after them begins.
        /// </summary>
        internal static void ReadTrackDsd(Stream iso, Area area, Track track, Action<byte[], int, int> write)
        {
            // started stays false until a packet marks a frame start, so packets at the head of
            // the first sector, which finish a frame begun before it, are not written.
            bool started = false;
            // The scan may run to the area's AudioEnd but normally returns at the first frame
            // start after the track's sectors; a track ending at AudioEnd stops after that sector.
            for (uint lsn = track.Start; lsn <= area.AudioEnd; lsn++)
            {
                byte[] sector = ReadSector(iso, lsn);
                int header = sector[0];
                if ((header & 1) != 0)
                    throw new NotSupportedException("This track is DST-compressed, which is not decoded here.");
                // Bit 0 of the header marks DST, bits 2–4 count frame entries and bits 5–7 packet
                // entries. A header of 0x44 gives 1 frame and 2 packets, so packet data starts at
                // byte 1 + 2·2 + 3·1 = 8.
                int frames = (header >> 2) & 7;
                int packets = (header >> 5) & 7;
                // Past the track's own sectors, reading goes on only until the next frame start,
                // so the frame begun inside the track is completed.
                bool pastEnd = lsn >= track.Start + track.Length;

                int data = 1 + 2 * packets + 3 * frames;
                for (int i = 0; i < packets; i++)
                {
                    byte first = sector[1 + 2 * i];
                    // Each packet entry is two bytes: bit 7 of the first marks a frame start, bits
                    // 3–5 give the type (only type 2 is written), and its low three bits with the
                    // second byte form an 11-bit length.
                    int length = ((first & 7) << 8) | sector[2 + 2 * i];
                    if ((first & 0x80) != 0)
                    {
                        if (pastEnd) return;
                        started = true;
                    }
                    if (started && ((first >> 3) & 7) == 2) write(sector, data, length);
                    // Every packet, written or not, moves data on, so later packets in the sector
                    // are found at the right byte.
                    data += length;
                }
            }
        }

        private static byte[] ReadSector(Stream iso, uint lsn)
        {
            var sector = new byte[SectorSize];
            // The cast keeps the byte offset 64-bit so sectors beyond 4 GiB are reached.
            iso.Position = (long)lsn * SectorSize;
            // Throws EndOfStreamException when the image ends inside the sector.
            iso.ReadExactly(sector);
            return sector;
        }

        private static uint BigEndian(byte[] data, int offset, int count)
        {
            uint value = 0;
            // Bytes 01 02 read with count 2 give 0x0102 = 258; count must stay at 4 or less, since
            // uint holds four bytes.
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset + i];
            return value;
        }

        private static string Ascii(byte[] data, int offset, int count) => Encoding.ASCII.GetString(data, offset, count);

        private static string? TextAt(byte[] sector, uint offset, Encoding encoding)
        {
            // An offset of 0 or past the sector gives null; otherwise the text runs to the first
            // zero byte or the sector's end.
            if (offset == 0 || offset >= sector.Length) return null;
            int end = Array.IndexOf(sector, (byte)0, (int)offset);
            if (end < 0) end = sector.Length;
            return encoding.GetString(sector, (int)offset, end - (int)offset);
        }

        /// <summary>
        /// Only the low three bits count: 1 is ASCII, 3 to 6 are code pages 932 (Japanese), 949
        /// (Korean), 936 (simplified Chinese) and 950 (traditional Chinese), and 0, 2 and 7 fall
        /// back to Latin-1. A code of 0x0B gives 3 and so 932.
        /// </summary>
        private static Encoding CharacterSet(byte code) => (code & 7) switch
        {
            3 => Encoding.GetEncoding(932),
            4 => Encoding.GetEncoding(949),
            5 => Encoding.GetEncoding(936),
            6 => Encoding.GetEncoding(950),
            1 => Encoding.ASCII,
            _ => Encoding.Latin1
        };
    }
}
