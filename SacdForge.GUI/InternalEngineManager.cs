using System.IO;
using System.Reflection;
using SacdForge.Core;

namespace SacdForge.GUI
{
    /// <summary>
    /// The program's working folders under the system temp folder, its embedded resources, and the
    /// extraction of a dropped disc image.
    /// </summary>
    public static class InternalEngineManager
    {
        public static string CurrentTempDir { get; } = Path.Combine(Path.GetTempPath(), "SacdForge");
        public static string PreviewTempDir { get; } = Path.Combine(CurrentTempDir, "Preview");

        /// <summary>Creates both folders; the preview folder lies inside the other.</summary>
        public static void Initialize()
        {
            Directory.CreateDirectory(PreviewTempDir);
        }

        public static void Cleanup()
        {
            if (Directory.Exists(PreviewTempDir)) Directory.Delete(PreviewTempDir, true);
        }

        public static Stream? GetResourceStream(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

        /// <summary>
        /// Writes each area of the image as one DSF (all its tracks in order) into CurrentTempDir,
        /// as "base_Stereo.dsf" and "base_Multi.dsf".
        /// </summary>
        public static void RunSacdExtractorNative(string isoPath)
        {
            string baseName = Path.GetFileNameWithoutExtension(isoPath).Replace("_Stereo", "").Replace("_Multi", "");
            AlbTaskManager.ExtractArea(isoPath, true, Path.Combine(CurrentTempDir, $"{baseName}_Stereo.dsf"));
            AlbTaskManager.ExtractArea(isoPath, false, Path.Combine(CurrentTempDir, $"{baseName}_Multi.dsf"));
        }
    }
}
