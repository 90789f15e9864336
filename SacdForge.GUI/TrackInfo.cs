namespace SacdForge.GUI
{
    /// <summary>What a track row's ▶ button carries: a disc track's number and duration, or a queued file.</summary>
    public class TrackInfo
    {
        public int Number { get; set; }
        public double Duration { get; set; }
        public string? FilePath { get; set; }
    }
}
