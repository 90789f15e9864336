using System.Collections.Generic;

namespace SacdForge.Core
{
    public class SacdAlbumInfo
    {
        public int StereoTrackCount { get; set; }
        public int MultiChannelTrackCount { get; set; }
        public bool HasMultiChannel { get; set; }
        public int SampleRate { get; set; }

        /// <summary>
        /// Only these exact rates get a label, and any other value, including 0, falls back to
        /// "DSD". 2822400 is 64 × 44100.
        /// </summary>
        public string DsdSpec => SampleRate switch
        {
            2822400 => "DSD64",
            5644800 => "DSD128",
            11289600 => "DSD256",
            _ => "DSD"
        };

        /// <summary>
        /// For example, 2822400 gives "2.8224 MHz", while zero or negative gives "Unknown".
        /// </summary>
        public string FrequencyMHz => SampleRate > 0 ? $"{SampleRate / 1000000.0:F4} MHz" : "Unknown";

        public string ChannelConfig => HasMultiChannel ? "2.0 + 5.1ch" : "2.0 Stereo";

        public string Title { get; set; } = "Unknown Album";
        public string Artist { get; set; } = "Unknown Artist";
        public Dictionary<int, string> TrackNames { get; set; } = new();
    }
}
