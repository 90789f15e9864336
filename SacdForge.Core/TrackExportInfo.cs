namespace SacdForge.Core
{
    public class TrackExportInfo
    {
        /// <summary>Where the row's DSF goes; a relative path is taken inside the run's output folder.</summary>
        public string OutputPath { get; set; } = string.Empty;
    }
}
