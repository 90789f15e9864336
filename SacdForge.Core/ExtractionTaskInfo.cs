namespace SacdForge.Core
{
    /// <summary>
    /// One row of a processing run. The workers update Status and ProgressPercentage (0–100) while
    /// the window polls them.
    /// </summary>
    public class ExtractionTaskInfo
    {
        public int TrackNumber { get; set; }
        public string TrackName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public int ProgressPercentage { get; set; }

        /// <summary>The file a file card queued for this row; null for a disc track.</summary>
        public string? SourcePath { get; set; }
    }
}
