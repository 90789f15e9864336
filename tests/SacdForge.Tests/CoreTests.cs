/*
 * Runs the core extraction and conversion paths end to end on small disc images and DSDIFF files
 * that TestMedia builds in a per-test temporary folder. It then reads the results back, whether
 * DSF, WAV, FLAC or the album list, and compares them with the DSD that went in. Tests run one at
 * a time because several share the static InternalEngineManager temp folders, and the cancellation
 * test looks for any process named ffmpeg on the machine.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SacdForge.Core;
using SacdForge.GUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SacdForge.Tests
{
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder, and
        /// Dispose deletes it with everything in it.
        /// </summary>
        private readonly string _dir = TestMedia.TempDir();

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Builds the task table keyed 1 to count, each row waiting; for example Rows(2, i =&gt;
        /// ...) gives rows 1 and 2 with source(1) and source(2) as their SourcePath, and with no
        /// source function every SourcePath is null.
        /// </summary>
        private static ConcurrentDictionary<int, ExtractionTaskInfo> Rows(int count, Func<int, string?>? source = null) =>
            new(Enumerable.Range(1, count).ToDictionary(i => i, i => new ExtractionTaskInfo
            {
                TrackNumber = i, TrackName = $"Row {i}", Status = "Waiting...", SourcePath = source?.Invoke(i)
            }));

        [Fact]
        public async Task DiscWithOnlyAMultichannelAreaNamesItsTracksFromThatArea()
        {
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "multi.iso"), stereoTracks: 0, multiTracks: 2);

            var album = await new ExtractorService().GetAlbumInfoAsync(iso);

            // With no stereo tracks the counts are 0 and 2, and the multichannel flag must still
            // be set.
            Assert.Equal((0, 2, true), (album.StereoTrackCount, album.MultiChannelTrackCount, album.HasMultiChannel));
            // The first track's name takes its text from the multichannel area and gets the length
            // appended: 75 frames is one second, shown as [0:01].
            Assert.Equal("Café Intro [0:01]", album.TrackNames[1]);
            Assert.Equal("DSD64", album.DsdSpec);
        }

        [Fact]
        public async Task ExtractAllWritesEachTrackAsDsfWithTheDiscsDsdAndTheAlbum()
        {
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "disc.iso"));
            var album = await new ExtractorService().GetAlbumInfoAsync(iso);
            string outDir = Path.Combine(_dir, "out");

            // Track 0 with "all" extracts every track of both areas, which is 3 stereo and 2
            // multichannel with BuildDisc's defaults.
            await new AlbTaskManager().PreviewTask(album, iso, outDir, 0, "dsf", "all");

            // Two multichannel and three stereo tracks give five DSF files; with the .alb that
            // makes the six files counted below.
            foreach (var (stereo, track) in new[] { (false, 1), (false, 2), (true, 1), (true, 2), (true, 3) })
            {
                var dsf = TestMedia.ReadDsf(Path.Combine(outDir, AlbTaskManager.TrackFileName(track, stereo)));
                Assert.Equal(stereo ? (2, 2) : (7, 6), (dsf.ChannelType, dsf.Channels));
                // One second of DSD per channel is 75 frames × 4704 bytes × 8 bits = 2822400
                // samples, the same as the 2.8224 MHz rate.
                Assert.Equal((2822400, 2822400L, 4096), (dsf.SampleRate, dsf.SampleCount, dsf.BlockSize));
                Assert.Equal(new FileInfo(Path.Combine(outDir, AlbTaskManager.TrackFileName(track, stereo))).Length, dsf.FileSize);
                // TrackDsd uses a seeded random source, so calling it again rebuilds the exact
                // bytes that were written to the disc.
                Assert.Equal(TestMedia.TrackDsd(stereo, track, 75), dsf.Dsd);
            }
            Assert.Equal(6, Directory.GetFiles(outDir).Length);
            var alb = File.ReadAllLines(Path.Combine(outDir, "disc.alb"));
            Assert.Contains("Title=Test Album", alb);
            // The third track has no text on the disc, so its entry falls back to "Track 03".
            Assert.Contains("=T03_Stereo.dsf,Track 03 [0:01]", alb);
        }

        [Fact]
        public async Task DstAreaIsRefusedWithAMessage()
        {
            // With dst set, every area TOC and audio sector of the image carries the DST marking.
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "dst.iso"), dst: true);
            var album = await new ExtractorService().GetAlbumInfoAsync(iso);

            var error = await Assert.ThrowsAsync<NotSupportedException>(() =>
                new AlbTaskManager().PreviewTask(album, iso, _dir, 0, "dsf", "stereo"));
            Assert.Contains("DST", error.Message);
        }

        [Fact]
        public async Task TrackPreviewIsAWavOfTheTracksLength()
        {
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "disc.iso"));
            var album = await new ExtractorService().GetAlbumInfoAsync(iso);

            await new AlbTaskManager().PreviewTask(album, iso, _dir, 2, "wav");

            byte[] wav = File.ReadAllBytes(Path.Combine(_dir, "previews", "T02.wav"));
            // In a 44-byte WAV header the byte rate sits at offset 28; 88200 Hz × 2 channels × 3
            // bytes is 529200 bytes per second.
            int byteRate = BitConverter.ToInt32(wav, 28);
            Assert.Equal(88200 * 2 * 3, byteRate);
            // The data after the 44-byte header divided by the byte rate must come to about one
            // second, within 3 %.
            Assert.InRange((wav.Length - 44) / (double)byteRate, 0.97, 1.03);
            Assert.Single(Directory.GetFiles(Path.Combine(_dir, "previews")));
        }

        [Fact]
        public async Task DiscToFlacConvertsEachExtractedTrack()
        {
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "disc.iso"), stereoTracks: 2, multiTracks: 1);
            var album = await new ExtractorService().GetAlbumInfoAsync(iso);
            var manager = new AlbTaskManager();
            // Three rows match the three tracks extracted: one multichannel and two stereo.
            var rows = Rows(3);

            await manager.PreviewTask(album, iso, _dir, 0, "dsf", "all");
            var result = await manager.ProcessFlacPostProcessAsync(rows, 16, true, true, CancellationToken.None);

            Assert.Equal(0, result.exitCode);
            Assert.All(rows.Values, row => Assert.Equal(100, row.ProgressPercentage));
            foreach (string name in new[] { "T01_Multi", "T01_Stereo", "T02_Stereo" })
            {
                var flac = TestMedia.ReadFlac(Path.Combine(_dir, name + ".flac"));
                Assert.Equal((88200, 24), (flac.SampleRate, flac.Bits));
                Assert.InRange(flac.Seconds, 0.97, 1.03);
            }
        }

        [Fact]
        public async Task DsfToFlacConvertsEachFileAndMarksAMissingOneFailed()
        {
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "disc.iso"), multiTracks: 0);
            string dsf = Path.Combine(_dir, "song.dsf");
            // Writes the disc's stereo area, with 1 as the last argument, into song.dsf, which the
            // first row then converts.
            AlbTaskManager.ExtractArea(iso, true, dsf, 1);
            var manager = new AlbTaskManager();
            string outDir = Path.Combine(_dir, "out");
            // Row 1 points at the extracted file and row 2 at a path that does not exist.
            var rows = Rows(2, i => i == 1 ? dsf : Path.Combine(_dir, "missing.dsf"));

            // Called with no album and no image so that the later conversion writes into outDir,
            // where the last assertion looks for song.flac.
            await manager.PreviewTask(null, string.Empty, outDir, 0, "dsf");
            var result = await manager.ProcessFlacPostProcessAsync(rows, 16, false, false, CancellationToken.None);

            // One failed row makes the overall exit code nonzero, while the other row still
            // completes as "Done".
            Assert.NotEqual(0, result.exitCode);
            Assert.Equal((100, "Done"), (rows[1].ProgressPercentage, rows[1].Status));
            Assert.StartsWith("Failed", rows[2].Status);
            Assert.Equal(88200, TestMedia.ReadFlac(Path.Combine(outDir, "song.flac")).SampleRate);
        }

        [Fact]
        public async Task CancellingFlacConversionEndsFfmpegAndThrows()
        {
            // 75 × 60 frames is one minute of DSD, long enough that ffmpeg is still running when
            // the token is cancelled.
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "long.iso"), stereoTracks: 1, multiTracks: 0, frames: 75 * 60);
            string dsf = Path.Combine(_dir, "long.dsf");
            AlbTaskManager.ExtractArea(iso, true, dsf);
            var manager = new AlbTaskManager();
            await manager.PreviewTask(null, string.Empty, _dir, 0, "dsf");
            var rows = Rows(1, _ => dsf);
            using var cts = new CancellationTokenSource();

            var run = manager.ProcessFlacPostProcessAsync(rows, 16, false, false, cts.Token);
            while (!Process.GetProcessesByName("ffmpeg").Any()) await Task.Delay(10);
            cts.Cancel();

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            // Gives the ended process 200 ms to leave the process list before checking that none
            // remain.
            await Task.Delay(200);
            Assert.Empty(Process.GetProcessesByName("ffmpeg"));
            Assert.NotEqual(100, rows[1].ProgressPercentage);
        }

        [Fact]
        public async Task DffRemuxKeepsTheDsdAndRefusesDst()
        {
            // Forty frames of stereo DSD, seeded by track number 9.
            byte[] dsd = TestMedia.TrackDsd(true, 9, 40);
            string dff = TestMedia.WriteDff(Path.Combine(_dir, "a.dff"), dsd, 2);
            string dst = TestMedia.WriteDff(Path.Combine(_dir, "b.dff"), dsd, 2, dst: true);
            var manager = new AlbTaskManager();
            await manager.PreviewTask(null, string.Empty, _dir, 0, "dsf");
            var rows = Rows(2, i => i == 1 ? dff : dst);

            // The relative output path is resolved under the folder PreviewTask was given, which
            // is why the file is read from _dir/previews.
            var good = await manager.ProcessTrackEncodeAsync(1, new TrackExportInfo { OutputPath = "previews/a.dsf" }, rows, 16);
            var bad = await manager.ProcessTrackEncodeAsync(2, new TrackExportInfo { OutputPath = "previews/b.dsf" }, rows, 16);

            Assert.Equal(0, good.exitCode);
            var dsf = TestMedia.ReadDsf(Path.Combine(_dir, "previews", "a.dsf"));
            Assert.Equal((2, 2822400), (dsf.Channels, dsf.SampleRate));
            Assert.Equal(dsd, dsf.Dsd);
            // The DST file fails with exit code 1 and leaves a DST message in its row's status.
            Assert.Equal(1, bad.exitCode);
            Assert.Contains("DST", rows[2].Status);
        }

        [Fact]
        public void DroppedDiscIsExtractedAreaByAreaIntoTheTempFolder()
        {
            // Initialize has to run first so that CurrentTempDir exists.
            InternalEngineManager.Initialize();
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "Dropped_Stereo.iso"));

            InternalEngineManager.RunSacdExtractorNative(iso);

            // The image is named Dropped_Stereo.iso; the stereo area is expected as
            // Dropped_Stereo.dsf and the multichannel area as Dropped_Multi.dsf.
            string stereo = Path.Combine(InternalEngineManager.CurrentTempDir, "Dropped_Stereo.dsf");
            string multi = Path.Combine(InternalEngineManager.CurrentTempDir, "Dropped_Multi.dsf");
            // The stereo file holds the whole area, meaning tracks 1 to 3 end to end, each one
            // second long.
            Assert.Equal(Enumerable.Range(1, 3).SelectMany(t => TestMedia.TrackDsd(true, t, 75)), TestMedia.ReadDsf(stereo).Dsd);
            Assert.Equal(6, TestMedia.ReadDsf(multi).Channels);
            // CurrentTempDir lies outside _dir, so Dispose would leave these files behind.
            File.Delete(stereo);
            File.Delete(multi);
        }

        [Fact]
        public void QuittingRemovesThePreviewFolder()
        {
            InternalEngineManager.Initialize();
            // A file placed in the folder makes Cleanup remove a folder that is not empty.
            File.WriteAllText(Path.Combine(InternalEngineManager.PreviewTempDir, "T01.wav"), "x");

            InternalEngineManager.Cleanup();

            Assert.False(Directory.Exists(InternalEngineManager.PreviewTempDir));
            // Initializes again so that later tests sharing the static state find the preview
            // folder.
            InternalEngineManager.Initialize();
        }

        [Fact]
        public void DurationIsTheLastTimeInALine()
        {
            // "[3:25]" gives 3 × 60 + 25 = 205 seconds, "00:03:25.50" gives 205.5, and a line with
            // no time gives 0.
            Assert.Equal(205, MainWindow.GetFFmpegDurationFromLine("=T01_Stereo.dsf,Intro [3:25]"));
            Assert.Equal(205.5, MainWindow.GetFFmpegDurationFromLine("  Duration: 00:03:25.50, start: 0.000000, bitrate: 5645 kb/s"));
            Assert.Equal(0, MainWindow.GetFFmpegDurationFromLine("=T01_Stereo.dsf,Intro"));
        }
    }
}
