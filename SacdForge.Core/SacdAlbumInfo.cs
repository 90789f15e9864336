/*
 * Holds an album's track counts, DSD sample rate, title, artist and numbered track names. It
 * derives readable labels from these values and writes them out as a sectioned text file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SacdForge.Core
{
    public class SacdAlbumInfo
    {
        public int StereoTrackCount { get; set; }
        public int MultiChannelTrackCount { get; set; }
        public bool HasMultiChannel { get; set; }
        public int SampleRate { get; set; }

        /// <summary>
        /// Only these three exact rates get a named class; any other value, 0 included, gives
        /// "DSD".
        /// </summary>
        public string DsdSpec => SampleRate switch
        {
            2822400 => "DSD64",
            5644800 => "DSD128",
            11289600 => "DSD256",
            _ => "DSD"
        };

        /// <summary>
        /// 2822400 becomes 2.8224 with four decimals, giving "2.8224 MHz"; zero or negative rates
        /// read "Unknown".
        /// </summary>
        public string FrequencyMHz => SampleRate > 0 ? $"{SampleRate / 1000000.0:F4} MHz" : "Unknown";

        public string ChannelConfig => HasMultiChannel ? "2.0 + 5.1ch" : "2.0 Stereo";

        public string Title { get; set; } = "Unknown Album";
        public string Artist { get; set; } = "Unknown Artist";
        public Dictionary<int, string> TrackNames { get; set; } = new();

        /// <summary>
        /// Writes the album's .alb: an [Album] section and a [Track] section with a line
        /// "=file name,track name" per track, the file name being the one extraction gives it.
        /// </summary>
        public void GenerateAlbFiles(string albPath)
        {
            string? folder = Path.GetDirectoryName(albPath);
            // The target folder is created first; a bare file name gives no folder and this step
            // is skipped.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            var lines = new List<string> { "[Album]", $"Title={Title}", $"Artist={Artist}", "", "[Track]" };
            // Tracks go out in ascending key order whatever order they were added in. Whether any
            // stereo tracks exist is passed on to the file-name builder. With no tracks, the file
            // holds only the two headers.
            foreach (var track in TrackNames.OrderBy(t => t.Key))
                lines.Add($"={AlbTaskManager.TrackFileName(track.Key, StereoTrackCount > 0)},{track.Value}");
            File.WriteAllLines(albPath, lines);
        }
    }
}
