using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SacdForge.Core
{
    /// <summary>
    /// Runs the work of one processing run: extracting disc tracks to DSF, converting DSD to FLAC
    /// with ffmpeg and remuxing DSDIFF to DSF. PreviewTask comes first and keeps the output folder
    /// and the extracted files, in row order, for the steps that follow.
    /// </summary>
    public class AlbTaskManager
    {
        private string _outputDir = string.Empty;
        private readonly List<string> _extractedFiles = new();

        public static string TrackFileName(int trackNumber, bool stereo) =>
            $"T{trackNumber:D2}_{(stereo ? "Stereo" : "Multi")}.dsf";

        /// <summary>
        /// format "dsf" with trackNumber 0 writes every track of the areas that mode names ("stereo",
        /// "multich", or "all": multichannel first, then stereo) and the album's .alb into outDir.
        /// format "wav" writes track trackNumber as outDir/previews/Tnn.wav, decoded by ffmpeg; when
        /// that fails no file is written. With no album or no image nothing is written.
        /// </summary>
        public async Task PreviewTask(SacdAlbumInfo? album, string isoPath, string outDir, int trackNumber, string format, string mode = "stereo")
        {
            _outputDir = outDir;
            _extractedFiles.Clear();
            if (album == null || !File.Exists(isoPath)) return;

            if (format == "wav")
            {
                string previews = Path.Combine(outDir, "previews");
                string dsf = Path.Combine(previews, $"T{trackNumber:D2}.dsf");
                try
                {
                    Directory.CreateDirectory(previews);
                    await Task.Run(() => ExtractArea(isoPath, album.StereoTrackCount > 0, dsf, trackNumber));
                    var (exitCode, message) = await RunFfmpegAsync(
                        new[] { "-i", dsf, "-ar", "88200", "-c:a", "pcm_s24le", Path.ChangeExtension(dsf, ".wav") },
                        null, CancellationToken.None);
                    if (exitCode != 0) Console.WriteLine($"❌ [PREVIEW] ffmpeg: {message}");
                    File.Delete(dsf);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ [PREVIEW] {ex.Message}");
                }
                return;
            }

            await Task.Run(() =>
            {
                Directory.CreateDirectory(outDir);
                bool[] areas = mode == "all" ? new[] { false, true } : new[] { mode != "multich" };
                foreach (bool stereo in areas)
                {
                    int count = stereo ? album.StereoTrackCount : album.MultiChannelTrackCount;
                    for (int track = 1; track <= count; track++)
                    {
                        string path = Path.Combine(outDir, TrackFileName(track, stereo));
                        ExtractArea(isoPath, stereo, path, track);
                        _extractedFiles.Add(path);
                    }
                }
                album.GenerateAlbFiles(Path.Combine(outDir, Path.GetFileNameWithoutExtension(isoPath) + ".alb"));
            });
        }

        /// <summary>
        /// Writes one track (trackNumber from 1), or with trackNumber 0 every track in order, of the
        /// stereo or multichannel area as a DSF file. Returns false, writing nothing, when the disc
        /// has no such area.
        /// </summary>
        public static bool ExtractArea(string isoPath, bool stereo, string dsfPath, int trackNumber = 0)
        {
            using var iso = File.OpenRead(isoPath);
            var disc = ExtractorService.ReadDisc(iso);
            var area = stereo ? disc.Stereo : disc.Multi;
            if (area == null) return false;
            if (area.IsDst)
                throw new NotSupportedException("This area is DST-compressed, which is not decoded here.");

            using var dsf = new DsfWriter(dsfPath, area.Channels, area.SampleRate);
            for (int i = 0; i < area.Tracks.Count; i++)
            {
                if (trackNumber == 0 || trackNumber == i + 1)
                    ExtractorService.ReadTrackDsd(iso, area, area.Tracks[i], dsf.Write);
            }
            return true;
        }

        /// <summary>
        /// Converts each row's DSD source to a 24-bit, 88.2 kHz FLAC of the same name in the output
        /// folder, up to maxConcurrency (and no more than the cores) at once. exitCode is 1 when a
        /// row failed. Cancelling ends the running ffmpeg processes and throws.
        /// </summary>
        public async Task<(int exitCode, string message)> ProcessFlacPostProcessAsync(
            ConcurrentDictionary<int, ExtractionTaskInfo> rows, int maxConcurrency, bool stereo, bool multi, CancellationToken token)
        {
            var failures = new ConcurrentQueue<string>();
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(maxConcurrency, Environment.ProcessorCount)),
                CancellationToken = token
            };
            await Parallel.ForEachAsync(rows.OrderBy(r => r.Key), options, async (entry, ct) =>
            {
                var row = entry.Value;
                string? source = SourceOf(entry.Key, row);
                try
                {
                    if (source == null || !File.Exists(source))
                        throw new FileNotFoundException($"Source not found: {source ?? row.TrackName}");
                    Directory.CreateDirectory(_outputDir);
                    string flac = Path.Combine(_outputDir, Path.GetFileNameWithoutExtension(source) + ".flac");
                    row.Status = "Encoding FLAC...";
                    var (exitCode, message) = await RunFfmpegAsync(
                        new[] { "-i", source, "-ar", "88200", "-sample_fmt", "s32", "-c:a", "flac", flac },
                        percent => row.ProgressPercentage = percent, ct);
                    if (exitCode != 0) throw new InvalidOperationException($"ffmpeg: {message}");
                    Done(row);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failures.Enqueue(Fail(row, ex.Message));
                }
            });
            return (failures.IsEmpty ? 0 : 1, string.Join(Environment.NewLine, failures));
        }

        /// <summary>
        /// Remuxes a row whose source is a .dff to DSF at file.OutputPath (a relative path is taken
        /// inside the output folder). A row whose source is already a DSF needs no work.
        /// </summary>
        public async Task<(int exitCode, string message)> ProcessTrackEncodeAsync(
            int trackNumber, TrackExportInfo file, ConcurrentDictionary<int, ExtractionTaskInfo> rows, int maxConcurrency)
        {
            var row = rows[trackNumber];
            string? source = SourceOf(trackNumber, row);
            try
            {
                if (source == null || !File.Exists(source))
                    throw new FileNotFoundException($"Source not found: {source ?? row.TrackName}");
                string extension = Path.GetExtension(source).ToLower();
                if (extension == ".dff")
                {
                    row.Status = "Remuxing...";
                    string target = Path.Combine(_outputDir, file.OutputPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await Task.Run(() => RemuxDffToDsf(source, target, percent => row.ProgressPercentage = percent));
                }
                else if (extension != ".dsf")
                {
                    throw new NotSupportedException($"Not a DSD file: {Path.GetFileName(source)}");
                }
                Done(row);
                return (0, string.Empty);
            }
            catch (Exception ex)
            {
                return (1, Fail(row, ex.Message));
            }
        }

        /// <summary>The seconds of the last [h:]m:ss[.ff] time in the line, 0 when there is none.</summary>
        public static double ParseTimeSeconds(string line)
        {
            var matches = Regex.Matches(line, @"(?:(\d+):)?(\d+):(\d+(?:\.\d+)?)");
            if (matches.Count == 0) return 0;
            var m = matches[^1];
            double hours = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            return hours * 3600
                + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        }

        private string? SourceOf(int rowNumber, ExtractionTaskInfo row) =>
            row.SourcePath ?? (rowNumber >= 1 && rowNumber <= _extractedFiles.Count ? _extractedFiles[rowNumber - 1] : null);

        private static void Done(ExtractionTaskInfo row)
        {
            row.ProgressPercentage = 100;
            row.Status = "Done";
        }

        private static string Fail(ExtractionTaskInfo row, string message)
        {
            row.Status = $"Failed: {message}";
            return $"{row.TrackName}: {message}";
        }

        /// <summary>
        /// Runs ffmpeg, reporting progress from its time= lines against the input's Duration. Returns
        /// its exit code and last line of output. Cancelling kills it and throws.
        /// </summary>
        private static async Task<(int exitCode, string message)> RunFfmpegAsync(
            IEnumerable<string> arguments, Action<int>? progress, CancellationToken token)
        {
            var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (string argument in new[] { "-nostdin", "-y" }.Concat(arguments)) info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            double duration = 0;
            string last = string.Empty;
            try
            {
                string? line;
                while ((line = await process.StandardError.ReadLineAsync(token)) != null)
                {
                    if (line.Contains("Duration:")) duration = ParseTimeSeconds(line);
                    else if (line.Contains("time=") && duration > 0)
                        progress?.Invoke((int)Math.Min(99, 100 * ParseTimeSeconds(line) / duration));
                    if (!string.IsNullOrWhiteSpace(line)) last = line.Trim();
                }
                await process.WaitForExitAsync(token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                throw;
            }
            return (process.ExitCode, last);
        }

        /// <summary>Copies the DSD of a DSDIFF file into a DSF file: same channels, rate and samples.</summary>
        private static void RemuxDffToDsf(string dffPath, string dsfPath, Action<int> progress)
        {
            using var dff = new BinaryReader(File.OpenRead(dffPath));
            if (ReadId(dff) != "FRM8") throw new InvalidDataException("Not a DSDIFF file.");
            ReadBigEndian(dff, 8);
            if (ReadId(dff) != "DSD ") throw new InvalidDataException("Not a DSDIFF file.");

            int channels = 0, sampleRate = 0;
            var stream = dff.BaseStream;
            while (stream.Position + 12 <= stream.Length)
            {
                string id = ReadId(dff);
                long size = ReadBigEndian(dff, 8);
                long next = stream.Position + size + (size & 1);
                switch (id)
                {
                    case "PROP":
                        ReadId(dff);
                        continue;
                    case "FS  ":
                        sampleRate = (int)ReadBigEndian(dff, 4);
                        break;
                    case "CHNL":
                        channels = (int)ReadBigEndian(dff, 2);
                        break;
                    case "CMPR":
                        if (ReadId(dff) != "DSD ") throw new NotSupportedException("This DSDIFF file is DST-compressed, which is not remuxed here.");
                        break;
                    case "DST ":
                        throw new NotSupportedException("This DSDIFF file is DST-compressed, which is not remuxed here.");
                    case "DSD ":
                        if (channels == 0 || sampleRate == 0) throw new InvalidDataException("DSDIFF properties missing.");
                        using (var dsf = new DsfWriter(dsfPath, channels, sampleRate))
                        {
                            var buffer = new byte[channels * 4096 * 16];
                            for (long done = 0; done < size;)
                            {
                                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, size - done));
                                if (read == 0) throw new EndOfStreamException("DSDIFF sound data is cut short.");
                                dsf.Write(buffer, 0, read);
                                done += read;
                                progress((int)(99 * done / size));
                            }
                        }
                        return;
                }
                stream.Position = next;
            }
            throw new InvalidDataException("No DSD sound data in this DSDIFF file.");
        }

        private static string ReadId(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

        private static long ReadBigEndian(BinaryReader reader, int count)
        {
            long value = 0;
            foreach (byte b in reader.ReadBytes(count)) value = (value << 8) | b;
            return value;
        }

        /// <summary>
        /// Writes a DSF file from DSD whose channels are interleaved a byte at a time, most significant
        /// bit first: each byte is bit-reversed into its channel's 4096-byte block. Disposing pads the
        /// last blocks with zeros and writes the header's sizes.
        /// </summary>
        private sealed class DsfWriter : IDisposable
        {
            private const int BlockSize = 4096;
            private static readonly byte[] Reversed = Enumerable.Range(0, 256).Select(b =>
            {
                int r = 0;
                for (int bit = 0; bit < 8; bit++) if ((b & (1 << bit)) != 0) r |= 0x80 >> bit;
                return (byte)r;
            }).ToArray();

            private readonly FileStream _file;
            private readonly int _channels;
            private readonly int _sampleRate;
            private readonly byte[][] _blocks;
            private int _fill;
            private int _channel;
            private long _bytesPerChannel;

            public DsfWriter(string path, int channels, int sampleRate)
            {
                _file = File.Create(path);
                _channels = channels;
                _sampleRate = sampleRate;
                _blocks = Enumerable.Range(0, channels).Select(_ => new byte[BlockSize]).ToArray();
                _file.Write(new byte[92]);
            }

            public void Write(byte[] data, int offset, int count)
            {
                for (int i = offset; i < offset + count; i++)
                {
                    _blocks[_channel][_fill] = Reversed[data[i]];
                    if (++_channel < _channels) continue;
                    _channel = 0;
                    _bytesPerChannel++;
                    if (++_fill == BlockSize) Flush();
                }
            }

            private void Flush()
            {
                foreach (var block in _blocks)
                {
                    _file.Write(block);
                    Array.Clear(block);
                }
                _fill = 0;
            }

            public void Dispose()
            {
                if (_fill > 0) Flush();
                long payload = _file.Length - 92;
                using (var header = new BinaryWriter(_file, Encoding.ASCII, leaveOpen: true))
                {
                    _file.Position = 0;
                    header.Write("DSD "u8);
                    header.Write(28L);
                    header.Write(_file.Length);
                    header.Write(0L);
                    header.Write("fmt "u8);
                    header.Write(52L);
                    header.Write(1);
                    header.Write(0);
                    header.Write(_channels switch { 5 => 6, 6 => 7, _ => _channels });
                    header.Write(_channels);
                    header.Write(_sampleRate);
                    header.Write(1);
                    header.Write(_bytesPerChannel * 8);
                    header.Write(BlockSize);
                    header.Write(0);
                    header.Write("data"u8);
                    header.Write(12 + payload);
                }
                _file.Dispose();
            }
        }
    }
}
