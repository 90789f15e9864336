/*
 * Drives the main window's track list and its load, preview and processing workflows. LoadIsoAsync
 * and LoadFiles reset the UI and record shared state (_currentFilePath, _currentAlbumInfo,
 * _selectedFiles and the mode flags) that preview and processing read later. They then fill
 * TrackGrid with rows whose ▶ buttons call OnPreviewFileClicked. A preview builds a playable file
 * under InternalEngineManager.PreviewTempDir and plays it through _playerService;
 * StopCurrentPlayback undoes it. Processing goes through ExecuteExtractionTask, which owns
 * _conversionCts. Workers write into a shared ConcurrentDictionary of ExtractionTaskInfo, and a
 * timer copies it into the progress rows on the UI thread.
 */
using Avalonia;
using ManagedBass;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using SacdForge.Core;
using Avalonia.Collections;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Themes.Fluent;
using ManagedBass.Dsd;
using ManagedBass.Flac;
using Avalonia.Threading;

namespace SacdForge.GUI
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the ISO's table of contents with ExtractorService, switches the window into ISO
        /// mode and rebuilds TrackGrid with one row per TrackNames entry. Any exception is shown in
        /// TxtFileInfo instead of propagating, so callers awaiting this never see it fail. If the
        /// read itself throws, the status bar keeps the "Reading TOC" text.
        /// </summary>
        private async Task LoadIsoAsync(string isoPath)
        {
            ResetUiForNewTask();

            // Set before the read, so preview and extraction later use this path; it stays set
            // even when the read fails.
            _currentFilePath = isoPath;
            TxtFileInfo.Text = $"[Analysing] {Path.GetFileName(isoPath)}...";
            TxtStatus.Text = "💿 Reading TOC...";

            try
            {
                var engine = new ExtractorService();
                _currentAlbumInfo = await engine.GetAlbumInfoAsync(isoPath);

                // An empty or null title falls back to a fixed label, so the status line never
                // starts with a blank segment.
                string albumTitle = string.IsNullOrEmpty(_currentAlbumInfo.Title) ? "Unknown Album" : _currentAlbumInfo.Title;
                
                // 🚀 将各种信息拼装到顶部状态栏
                TxtStatus.Text = $"💿 {albumTitle} | {_currentAlbumInfo.DsdSpec} | {_currentAlbumInfo.FrequencyMHz} | {_currentAlbumInfo.ChannelConfig}";

                // Stereo extraction is offered only when the disc reports stereo tracks, and
                // multichannel only when HasMultiChannel is set. "All" is shown for every disc
                // that loads.
                BtnExtractStereo.IsVisible = _currentAlbumInfo.StereoTrackCount > 0;
                BtnExtractMulti.IsVisible = _currentAlbumInfo.HasMultiChannel;
                BtnExtractAll.IsVisible = true;
                
                PanelIsoActions.IsVisible = true;
                PanelFileActions.IsVisible = false;

                // Shows the vinyl card instead of the visualizer and resets its rotation to 0°, so
                // a newly loaded album starts from the idle, unrotated view.
                if (VinylCard != null && VisualizerCard != null)
                {
                    VinylCard.IsVisible = true;
                    VisualizerCard.IsVisible = false;
                    if (VinylCard.RenderTransform is RotateTransform rt) rt.Angle = 0;
                }

                TxtFileInfo.Text = $"[Target] {isoPath}\n" +
                                   $"[Artist] {_currentAlbumInfo.Artist ?? "Unknown Artist"}\n" + 
                                   $"[Result] Found {_currentAlbumInfo.StereoTrackCount} (2.0) / {_currentAlbumInfo.MultiChannelTrackCount} (5.1) tracks\n" +
                                   $"[Prompt] Select extraction mode...";

                // Removes rows from any earlier load; otherwise the new album's rows would be
                // appended below the old ones.
                TrackGrid.Children.Clear();
                
                if (_currentAlbumInfo.TrackNames != null)
                {
                    // Ordering by key lists rows as 1, 2, 3… whatever order the dictionary holds
                    // them in.
                    foreach (var kvPair in _currentAlbumInfo.TrackNames.OrderBy(k => k.Key).ToList())
                    {
                        var trackNum = kvPair.Key;
                        var name = kvPair.Value;
                        
                        // Duration stays 0 unless the name ends with a bracketed m:ss. For
                        // "Prelude [3:25]", the text after the last '[' and before the next ']' is
                        // "3:25", giving 3 × 60 + 25 = 205 seconds.
                        double trackDuration = 0;
                        if (!string.IsNullOrEmpty(name) && name.Contains("[") && name.Contains("]"))
                        {
                            try
                            {
                                string lastBracket = name.Split('[').Last().Split(']').First().Trim();
                                if (lastBracket.Contains(":"))
                                {
                                    var parts = lastBracket.Split(':');
                                    // Exactly two colon fields are required, so "[1:02:03]" or a
                                    // bracket with a non-numeric field leaves the duration at 0.
                                    if (parts.Length == 2 && double.TryParse(parts[0], out double m) && double.TryParse(parts[1], out double s)) 
                                        trackDuration = m * 60 + s;
                                }
                            }
                            catch { trackDuration = 0; }
                        }

                        // Disc rows carry only a number and duration; FilePath stays null, so
                        // previewing them must build the audio from the ISO. For track 7 the label
                        // reads "07 | <name>".
                        AddTrackRow(new TrackInfo { Number = trackNum, Duration = trackDuration }, $"{trackNum:D2} | {name}");
                    }
                }
            }
            catch (Exception ex)
            {
                TxtFileInfo.Text = $"[Error] Failed to load ISO: {ex.Message}";
            }
        }

        /// <summary>
        /// Switches to file-batch mode. The list must be non-empty, because the mode is taken from
        /// files[0]. Nulling _currentAlbumInfo makes preview and PrepareProcessingUi treat the work
        /// as loose files rather than a disc.
        /// </summary>
        private void LoadFiles(List<string> files)
        {
            ResetUiForNewTask();
            
            _selectedFiles = files;
            _currentAlbumInfo = null;

            // Only the first file's extension decides the mode, so a mixed DSF/DFF batch follows
            // whichever file comes first.
            string ext = Path.GetExtension(files[0]).ToLower();
            // ".dff" sets _isDffMode and ".dsf" sets _isFlacMode; any other extension leaves both
            // false. These values replace whatever the file picker wrote into _isFlacMode before
            // calling here.
            _isDffMode = (ext == ".dff"); 
            _isFlacMode = (ext == ".dsf"); 
            
            // 🚀 分别存储状态，但判定时依然以文件列表的特征为准，不影响 Dashboard 逻辑
            TxtStatus.Text = _isDffMode ? "📦 DFF Remux Mode" : "⚡ FLAC Encode Mode";
            TxtFileInfo.Text = $"[Target] {files.Count} files queued\n[Type] {ext.ToUpper()} Audio\n[Prompt] Ready to process...";
            
            PanelIsoActions.IsVisible = false;
            PanelFileActions.IsVisible = true;
            if (VinylCard != null && VisualizerCard != null)
            {
                VinylCard.IsVisible = true;
                VisualizerCard.IsVisible = false;
                if (VinylCard.RenderTransform is RotateTransform rt) rt.Angle = 0;
            }

            // A DFF batch offers only the DFF conversion button; every other batch offers only the
            // FLAC button.
            if (_isDffMode) 
            {
                BtnConvertDff.IsVisible = true; BtnConvertFlac.IsVisible = false;
            }
            else
            {
                BtnConvertDff.IsVisible = false; BtnConvertFlac.IsVisible = true;
            }

            PopulateFileList(files);
        }

        // --- Helpers ---

        /// <summary>One track row in TrackGrid: a ▶ button carrying the row's TrackInfo, and its name.</summary>
        private void AddTrackRow(TrackInfo info, string text)
        {
            // Tag holds the row's TrackInfo, which OnPreviewFileClicked reads back; a click on a
            // button without one is ignored.
            var btn = new Avalonia.Controls.Button
            {
                Content = "▶",
                Classes = { "TrackPlay" },
                FontSize = 14,
                Foreground = SolidColorBrush.Parse("#E0E0E0"),
                Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = info,
                Margin = new Thickness(0, 0, 15, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Every row shares this handler; the row is identified only through the Tag.
            btn.Click += OnPreviewFileClicked; 

            var infoStack = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
            var nameText = new TextBlock
            {
                Text = text,
                Classes = { "TrackName" },
                Foreground = SolidColorBrush.Parse("#E0E0E0"), 
                FontSize = 16, 
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            infoStack.Children.Add(nameText);

            // Two columns: Auto fits the ▶ button and Star gives the rest of the width to the
            // name. OnPreviewFileClicked later clears the OpacityMask of these Grid rows.
            var rowGrid = new Grid { Margin = new Thickness(15, 10) };
            rowGrid.Classes.Add("TrackRow");
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            Grid.SetColumn(btn, 0); 
            Grid.SetColumn(infoStack, 1);
            rowGrid.Children.Add(btn); 
            rowGrid.Children.Add(infoStack); 

            TrackGrid.Children.Add(rowGrid);
        }

        /// <summary>One row per queued file, each ▶ previewing the file itself.</summary>
        private void PopulateFileList(List<string> files)
        {
            // Clears before filling, so rows from an earlier load never remain. Rows are numbered
            // from 1 in list order, and each row's FilePath is the file itself.
            TrackGrid.Children.Clear();
            for (int i = 0; i < files.Count; i++)
                AddTrackRow(new TrackInfo { Number = i + 1, FilePath = files[i] }, $"{i + 1:D2} | {Path.GetFileName(files[i])}");
        }

        /// <summary>The window's text for the key in the current language, formatted with args; null when absent.</summary>
        private string? GetText(string key, params object[] args)
        {
            // Looks the key up in the window's resources with no theme variant; a missing key or a
            // non-string value gives null. With args, the text goes through string.Format, so
            // "Progress_Parallel" with "42.5" fills its {0} placeholder. Callers that need a
            // fallback add one with ??.
            if (!Resources.TryGetResource(key, null, out var value) || value is not string text) return null;
            return args.Length > 0 ? string.Format(text, args) : text;
        }

        /// <summary>
        /// Marks the status line red; this method does not restore the normal colour afterwards.
        /// </summary>
        private void ShowError(string message)
        {
            TxtStatus.Text = message;
            TxtStatus.Foreground = Brushes.Tomato;
        }

        /// <summary>The seconds of the last [h:]m:ss[.ff] time in the line, 0 when there is none.</summary>
        public static double GetFFmpegDurationFromLine(string line) => AlbTaskManager.ParseTimeSeconds(line);

/// <summary>
/// Opens the picker for an extension given without the dot. "iso" allows one file; any other value
/// allows several, filtered to "*.&lt;ext&gt;". If the user cancels, no state changes.
/// </summary>
private async void OpenPickerAndLoad(string ext, bool isFlac)
{
    // Returns without opening the picker when the window has no top level to host it.
    var topLevel = TopLevel.GetTopLevel(this);
    if (topLevel == null) return;

    var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
        Title = $"Select {ext.ToUpper()} Files",
        AllowMultiple = (ext != "iso"),
        FileTypeFilter = new[] { new FilePickerFileType(ext.ToUpper()) { Patterns = new[] { $"*.{ext}" } } }
    });
    
    if (files != null && files.Count > 0)
    {
        // LocalPath turns each storage item's URI into a plain file-system path for the loaders.
        var paths = files.Select(f => f.Path.LocalPath).ToList();
        _isFlacMode = isFlac; // 🚀 此时才真正切换全局标志位
        
        // 🚀 所有转换逻辑必须切换到转换界面布局
        SetupDashboardUI(); 

        // For an ISO only the first path is used, which matches the single-selection picker.
        if (ext == "iso") 
        { 
            await LoadIsoAsync(paths[0]);
        }
        else 
        { 
            LoadFiles(paths); 
        }
    }
}
/// <summary>
/// Stops the player and all three timers, resets the progress display, restores the playing row's
/// button, drops the preview token and hides the home playback button. It also schedules a delayed
/// wipe of the preview folder.
/// </summary>
private void StopCurrentPlayback()
{
    _playerService?.Stop();
    _visualizerTimer?.Stop();
    _vinylTimer?.Stop();
    _progressTimer?.Stop(); // 停止专属进度定时器
    
    // 异步强制删除缓存文件夹
    Task.Run(async () => {
        // The wipe runs 200 ms later on a pool thread, and the token check below happens after
        // that delay. A preview started within those 200 ms therefore keeps its files.
        await Task.Delay(200); 
        // A preview started since the stop plays from this folder, so the folder stays.
        if (_currentPreviewCts != null) return;
        try {
            // Deleting and recreating leaves an empty PreviewTempDir. Any exception, such as a
            // file still open, is swallowed.
            string tempDir = InternalEngineManager.PreviewTempDir;
            if (Directory.Exists(tempDir)) {
                // 💥 直接删除整个文件夹并重建，确保 100% 清理干净
                Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);
            }
        } catch (Exception) { }
    });

    if (VisualizerCard != null) VisualizerCard.IsVisible = false;
    _elapsedSeconds = 0;
    if (ArcProgress != null) ArcProgress.SweepAngle = 0;
    if (TxtPlaybackTime != null) TxtPlaybackTime.Text = "00:00";

    // Runs before _currentPreviewTrackNum is zeroed, so the restore still receives the stopped
    // track's number.
    if (_currentPlayingButton != null)
    {
        RestoreButtonState(_currentPlayingButton, _currentPreviewTrackNum); // 解锁按钮
    }
    _currentPlayingButton = null;
    // Clearing the token is what marks "nothing playing" for the toggle test in
    // OnPreviewFileClicked and for the delayed wipe.
    _currentPreviewCts?.Dispose();
    _currentPreviewCts = null;
    _currentPreviewTrackNum = 0;
    
    // GetText returns null when the key is missing, which leaves the status line empty.
    if (TxtStatus != null) 
        TxtStatus.Text = GetText("Status_PreviewStopped");
        
    if (BtnHomePlayback != null) BtnHomePlayback.IsVisible = false;
}

/// <summary>
/// Returns a row button to its idle look: ▶ glyph, enabled, hand cursor and the default light
/// foreground.
/// </summary>
private void RestoreButtonState(Avalonia.Controls.Button btn, int trackNumber)
{
    btn.Content = "▶";
    btn.IsEnabled = true;
    btn.Cursor = new Cursor(StandardCursorType.Hand);
    btn.Foreground = SolidColorBrush.Parse("#E0E0E0");
}

private void OnHomePlaybackStopClicked(object? sender, RoutedEventArgs e) => StopCurrentPlayback();

/// <summary>
/// Probes the length on a pool thread by opening a decode-only stream: the BASS DSD add-on for
/// .dsf/.dff, the FLAC add-on for .flac and core BASS otherwise. The byte length is converted to
/// seconds from the stream's format, then the stream is freed.
/// </summary>
private async Task<double> GetAudioDuration(string filePath)
{
    return await Task.Run(() => {
        try {
            int handle = 0;
            string ext = System.IO.Path.GetExtension(filePath).ToLower();

            // 动态选择解码器来“读取”时长
            if (ext == ".dsf" || ext == ".dff") {
                handle = ManagedBass.Dsd.BassDsd.CreateStream(filePath, 0, 0, ManagedBass.BassFlags.Decode);
            } 
            else if (ext == ".flac") {
                handle = ManagedBass.Flac.BassFlac.CreateStream(filePath, 0, 0, ManagedBass.BassFlags.Decode);
            } 
            else {
                handle = ManagedBass.Bass.CreateStream(filePath, 0, 0, ManagedBass.BassFlags.Decode);
            }
            
            if (handle != 0) {
                long length = ManagedBass.Bass.ChannelGetLength(handle);
                double seconds = ManagedBass.Bass.ChannelBytes2Seconds(handle, length);
                ManagedBass.Bass.StreamFree(handle);
                return seconds;
            }
        } catch { }
        // Used when no stream could be opened or anything threw, so callers always receive a
        // positive length.
        return 30.0; // 失败回退
    });
}

/// <summary>
/// Handles a ▶ click. Clicking the playing row stops it. Otherwise it locks the button, finds or
/// builds a playable file, stops the current preview only once the new file exists, then starts
/// playback with the visualizer.
/// </summary>
private async void OnPreviewFileClicked(object? sender, RoutedEventArgs e)
{
    if (sender is not Avalonia.Controls.Button btn) return;

    var trackInfo = btn.Tag as TrackInfo;
    if (trackInfo == null) return;

    // 允许直接切播，不再由于锁死而报错返回
    if (trackInfo.Number == _currentPreviewTrackNum && _currentPreviewCts != null)
    {
        StopCurrentPlayback();
        return;
    }

    // Returns before the button is locked, so a missing player or vinyl timer leaves the row
    // clickable.
    if (_playerService == null || _vinylTimer == null) return;

    // Posted rather than set directly, so the loading state is queued on the UI thread while the
    // file work below continues.
    Dispatcher.UIThread.Post(() => {
        btn.Content = "[L]";      
        btn.IsEnabled = false;    
        btn.Cursor = new Cursor(StandardCursorType.Arrow);
    });

    // 创建新的管家与子路径
    var albmgr = new AlbTaskManager();
    string previewDir = string.Empty;
    try { 
        previewDir = InternalEngineManager.PreviewTempDir;
        if (!Directory.Exists(previewDir)) Directory.CreateDirectory(previewDir); 
    } catch { }

    // 🚀 标准化子路径：如 "previews/T07"
    string currentTrackSubpath = Path.Combine(previewDir, "previews", $"T{trackInfo.Number:D2}");
    string albConfigPath = Path.Combine(currentTrackSubpath, "config.alb");
    
    // 提前注入：切播瞬间先生成 .alb 配置
    if (_currentAlbumInfo != null)
    {
        _currentAlbumInfo.GenerateAlbFiles(albConfigPath); 
    }

    // 扫描 .alb 内容并获取时长
    string actualFilePath = trackInfo.FilePath ?? string.Empty;

    if (File.Exists(albConfigPath))
    {
        try {
            string[] lines = File.ReadAllLines(albConfigPath);
            // Skips lines until one equals "[Track]" (case-insensitive), then takes the first
            // later line that starts with '=' and contains a comma.
            bool isTrackSection = false;

            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                if (trimmed.Equals("[Track]", StringComparison.OrdinalIgnoreCase))
                {
                    isTrackSection = true;
                    continue;
                }

                // For a line such as "=T07.dsf,3:25.00", the name before the first comma is
                // "T07.dsf". The path becomes previews/T07.dsf (not the T07 subfolder), and the
                // duration becomes 205 seconds from the last time in the line.
                if (isTrackSection && trimmed.StartsWith("="))
                {
                    string rawValue = trimmed.Substring(1).Trim();
                    if (rawValue.Contains(','))
                    {
                        var parts = rawValue.Split(',');
                        string fileName = parts[0].Trim();
                        
                        // Only DSD names replace the path; any other name keeps the row's own
                        // FilePath. The scan still stops at this first entry either way.
                        if (Path.GetExtension(fileName).ToLower() == ".dsf" || Path.GetExtension(fileName).ToLower() == ".dff")
                        {
                            actualFilePath = Path.Combine(previewDir, "previews", fileName);
                        }

                        // Set from the matched line; it is 0 when the line holds no time.
                        MainWindow.InitialDuration = GetFFmpegDurationFromLine(trimmed);
                        break; 
                    }
                }
            }
        } catch { }
    }

   // Four characters are the minimum for a name with an extension, so an empty path also takes
   // this branch. The WAV rendered by PreviewTask is expected at previews/Tnn.wav.
   if (actualFilePath.Length < 4 || !File.Exists(actualFilePath)) {
        // 🛑 不调用 SplitExtractor 或 FLAC.exe！
        // 直接通过 PreviewTask 生成【WAV】预览，保证 UI 绝对秒出
        await albmgr.PreviewTask(_currentAlbumInfo, _currentFilePath, previewDir, trackInfo.Number, "wav");
        actualFilePath = Path.Combine(previewDir, "previews", $"T{trackInfo.Number:D2}.wav");
    }

    // If there is still no file, the row is unlocked and the failure shown. Nothing was stopped
    // yet, so any current preview keeps playing.
    if (!File.Exists(actualFilePath)) {
        await Dispatcher.UIThread.InvokeAsync(() => {
            RestoreButtonState(btn, trackInfo.Number);
            TxtStatus.Text = GetText("Prompt_PreviewFailed");
        });
        return;
    }

    // Stops the old preview only now. This restores its button and writes the "stopped" status,
    // which the UI block below overwrites.
    StopCurrentPlayback();

    // The track number and the new token mark this preview as active for the toggle test and the
    // delayed wipe.
    _currentPreviewTrackNum = trackInfo.Number;
    _currentPreviewCts = new CancellationTokenSource();
    _elapsedSeconds = 0; 
    if (ArcProgress != null) ArcProgress.SweepAngle = 0;
    if (TxtPlaybackTime != null) TxtPlaybackTime.Text = "00:00";

    // Runs after StopCurrentPlayback, whose delayed wipe of the preview folder is skipped once
    // this preview has started.
    ClearOldPreviewCache(trackInfo.Number);
    // Remembered so StopCurrentPlayback can restore this row's button later.
    _currentPlayingButton = btn;

    // Bass.Stop and Bass.Free release every BASS channel and the output device before
    // _playerService is initialised again for this preview.
    Bass.Stop();
    Bass.Free();
    _playerService.Initialize(192000);
    // Probed before Play; a failed probe yields the 30-second fallback.
    _totalDuration = await GetAudioDuration(actualFilePath);

    _playerService.Play(actualFilePath);

    // Applies the playing state on the UI thread: pause glyph, gold foreground, visualizer shown
    // instead of the vinyl card, row masks removed and all three timers started.
    await Dispatcher.UIThread.InvokeAsync(() => {
        btn.Content = "||";       
        btn.IsEnabled = true;   
        btn.Cursor = new Cursor(StandardCursorType.Hand);
        btn.Foreground = SolidColorBrush.Parse("#D4AF37");
        
        // 🚀 直接激活控件，瞬间切换UI (极速0延迟)
        if (VisualizerCard != null) VisualizerCard.IsVisible = true;
        if (VinylCard != null) VinylCard.IsVisible = false;
        if (TrackGrid != null) {
            foreach (var child in TrackGrid.Children) {
                if (child is Grid g) g.OpacityMask = null;
            }
        }
        if (MulticolorBar != null) MulticolorBar.Opacity = 1.0;
        _visualizerTimer.Start();
        _vinylTimer.Start();
        _progressTimer.Start(); 
        
        TxtStatus.Text = $"{GetText("Status_PreviewingTrack")}{trackInfo.Number}";
        // For a disc row FilePath is null, Path.GetFileName(null) returns null, and the label
        // falls back to "Track <n>".
        BtnHomePlayback.Content = GetText("Status_Playing", Path.GetFileName(trackInfo.FilePath) ?? $"Track {trackInfo.Number}");
        if (BtnHomePlayback != null) BtnHomePlayback.IsVisible = true;
    });
}

/// <summary>
/// Deletes every subfolder of previews except the current track's, in the background. For track 7
/// it keeps T07 and removes, for example, T03. Files lying directly in previews, such as Tnn.wav,
/// are not enumerated and stay.
/// </summary>
private void ClearOldPreviewCache(int currentTrackNum)
{
    // 后台清理其他曲目的预览缓存，仅保留当前曲目
    Task.Run(() => {
        try {
            string tempDir = Path.Combine(InternalEngineManager.PreviewTempDir, "previews");
            if (!Directory.Exists(tempDir)) return;

            string keepFolder = $"T{currentTrackNum:D2}";
            foreach (string dir in Directory.GetDirectories(tempDir))
            {
                if (Path.GetFileName(dir) != keepFolder)
                {
                    // Each folder's failure is caught on its own, so one locked folder does not
                    // stop the rest from being removed.
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
        } catch { }
    });
}
        
        // --- UI & Files ---

        private void UpdateSpectrum()
        {
            // 增加安全检查
            if (SpectrumGrid.Children.Count == 0) return;
            
            // Random bars, not audio levels: Next(10, 80) gives heights 10 to 79. Bars above 60
            // are fully opaque and the rest drawn at 0.6.
            foreach (var child in SpectrumGrid.Children)
            {
                if (child is Avalonia.Controls.Shapes.Rectangle rect)
                {
                    double p = _rng.Next(10, 80);
                    rect.Height = p;
                    rect.Opacity = (p > 60) ? 1.0 : 0.6;
                }
            }
        }
        /// <summary>
        /// Only drags that carry file names show the copy cursor; any other payload is left without
        /// a drop effect.
        /// </summary>
        private void OnDragOver(object? sender, DragEventArgs e) { if (e.Data.Contains(DataFormats.FileNames)) e.DragEffects = DragDropEffects.Copy; }
        
        /// <summary>
        /// Routes a drop by the first file's extension. An ISO loads that file alone, DSF/DFF loads
        /// every DSD file in the drop, and any other type is ignored. Unlike the picker, this path
        /// does not call SetupDashboardUI.
        /// </summary>
        private async void OnDrop(object? sender, DragEventArgs e)
        {
            var files = e.Data.GetFiles()?.Select(f => f.Path.LocalPath).ToList();
            if (files == null || files.Count == 0) return;

            // 🚀 强力锁定：如果当前正在处理任务或任务已完成，禁用拖拽
            if (ProgressArea.IsVisible && !BtnGlobalNav.IsEnabled) return; 

            string ext = Path.GetExtension(files[0]).ToLower();
            if (ext == ".iso") await LoadIsoAsync(files[0]);
            else if (ext == ".dsf" || ext == ".dff") 
            {
                // Dropping a.dsf, cover.jpg and b.dff loads [a.dsf, b.dff], and the mode then
                // follows a.dsf.
                var audioFiles = files.Where(f => Path.GetExtension(f).ToLower() is ".dsf" or ".dff").ToList();
                if (audioFiles.Count > 0) LoadFiles(audioFiles);
            }
        }

        // --- Extraction ---

        private void PrepareProcessingUi(
            bool extractStereo,
            bool extractMulti,
            ConcurrentDictionary<int, ExtractionTaskInfo> dict,
            Dictionary<int, (ProgressBar, TextBlock)> ui)
        {
            // Disc mode follows _currentAlbumInfo, which LoadFiles sets to null; this decides
            // whether rows name disc tracks or files.
            var isDisc = _currentAlbumInfo != null;
            
            TrackGrid.Children.Clear();
            dict.Clear();
            ui.Clear();

            int totalTracks = 0;
            int multiStart = 0;

            if (isDisc)
            {
                // With both modes, multichannel rows come first. For 4 stereo and 6 multichannel
                // tracks, totalTracks = 10 and multiStart = 6. Rows 1–6 show disc tracks 1–6 with
                // " [5.1]", and rows 7–10 show tracks 1–4 with " [2.0]".
                if (extractStereo && extractMulti)
                {
                    totalTracks = _currentAlbumInfo!.StereoTrackCount + _currentAlbumInfo.MultiChannelTrackCount;
                    multiStart = _currentAlbumInfo.MultiChannelTrackCount;
                }
                else if (extractMulti) totalTracks = _currentAlbumInfo!.MultiChannelTrackCount;
                else totalTracks = _currentAlbumInfo!.StereoTrackCount;
            }
            else totalTracks = _selectedFiles?.Count ?? 0;

            // With nothing to process the grid is left empty and the progress area stays hidden.
            if (totalTracks == 0) return;

            for (int i = 1; i <= totalTracks; i++)
            {
                string trackName;
                string suffix = "";

                if (isDisc)
                {
                    int actualTrackNum = i;
                    if (multiStart > 0 && i > multiStart) 
                    {
                        actualTrackNum = i - multiStart;
                        suffix = " [2.0]";
                    }
                    else if (multiStart > 0) suffix = " [5.1]";

                    // Uses the disc's name when TrackNames has the number; otherwise it uses the
                    // localised "Track" label, for example "Track 03 [5.1]".
                    trackName = _currentAlbumInfo!.TrackNames.ContainsKey(actualTrackNum) 
                        ? _currentAlbumInfo.TrackNames[actualTrackNum] + suffix
                        : $"{GetText("Label_Track")} {actualTrackNum:D2}{suffix}";
                }
                else trackName = Path.GetFileName(_selectedFiles![i - 1]);

                // Names over 60 characters become 57 characters plus "...", exactly 60; the
                // tracker keeps the full name.
                string displayName = trackName.Length > 60 ? trackName[..57] + "..." : trackName;
                
                // Tracker keys are row indices 1..n, not disc track numbers. Only file batches set
                // a SourcePath.
                dict[i] = new ExtractionTaskInfo { TrackNumber = i, TrackName = trackName, Status = "Waiting...", SourcePath = isDisc ? null : _selectedFiles![i - 1] };
                
                var container = new StackPanel { Spacing = 5, Margin = new Thickness(15, 8) };
                
                var nameText = new TextBlock
                {
                    Text = $"{i:D2} | {displayName}",
                    Classes = { "TrackName" },
                    FontSize = 15, FontWeight = FontWeight.SemiBold,
                    Foreground = SolidColorBrush.Parse("#CCCCCC"), FontFamily = new FontFamily("Consolas")
                };

                var pb = new ProgressBar 
                { 
                    Minimum = 0, Maximum = 100, Value = 0, Height = 4, 
                    CornerRadius = new CornerRadius(2), 
                    // 根据模式切换进度条颜色
                    Foreground = SolidColorBrush.Parse(_isFlacMode ? "#4CAF50" : "#D4AF37"), 
                    Background = SolidColorBrush.Parse("#222222") 
                };

                var statusText = new TextBlock
                {
                    Text = "Waiting...", FontSize = 12,
                    Foreground = SolidColorBrush.Parse("#888888"),
                    HorizontalAlignment = HorizontalAlignment.Right 
                };

                container.Children.Add(nameText); container.Children.Add(pb); container.Children.Add(statusText);
                TrackGrid.Children.Add(container);
                // Keyed by the same index as the tracker, which is how UpdateUiFromTrackers pairs
                // progress with controls.
                ui[i] = (pb, statusText);
            }
            ProgressArea.IsVisible = true;
        }

        /// <summary>
        /// While a run is active, the same buttons act as STOP: a click requests cancellation and
        /// returns. Cleanup happens in ExecuteExtractionTask's finally once the work unwinds.
        /// </summary>
        private async void StartProcessing(bool exportStereo, bool exportMulti)
        {
            if (_conversionCts != null && !_conversionCts.IsCancellationRequested)
            {
                _conversionCts.Cancel(); // 触发 OperationCanceledException
                TxtStatus.Text = "🛑 Requesting Stop... Killing processes...";
                TxtStatus.Foreground = Brushes.Tomato;
                return;
            }
            var trackerDictionary = new ConcurrentDictionary<int, ExtractionTaskInfo>();
            var uiElements = new Dictionary<int, (ProgressBar, TextBlock)>();

            PrepareProcessingUi(exportStereo, exportMulti, trackerDictionary, uiElements);
            UpdateButtonsState(false);
            await ExecuteExtractionTask(async (cancelToken) =>
            {
                var isoPath = _currentFilePath;
                // Each AlbTaskManager call may use up to 16 workers. Tracks run at most min(cores,
                // 4) at a time, so 8 cores gives 4 and 2 cores gives 2.
                int maxConcurrencyPerTask = 16;
                int taskConcurrency = Math.Min(Environment.ProcessorCount, 4);
                var exitCodeBag = new ConcurrentBag<int>();

                // The work runs on a pool thread so the UI stays responsive; progress reaches it
                // only through the tracker dictionary and the timer.
                await Task.Run(async () =>
                {
                    // Polls the tracker dictionary every 200 ms and marshals the refresh onto the
                    // UI thread, because workers write progress from pool threads; it is disposed
                    // when this task ends, however it ends.
                    using var dashboardTimer = new System.Threading.Timer(_ => 
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateUiFromTrackers(trackerDictionary, uiElements));
                    }, null, 0, 200);
                    
                    var albmgr = new AlbTaskManager();
                    
                    // 🚀 管家职能升级：统一绕过 ISO 解析器，直接生成【原生 DSD (.dsf/.dff)】文件
                    
                    if (isoPath != null)
                    {
                        string modeStr;
                        // Any call without exportStereo falls to "multich", including one with
                        // both flags false.
                        if (exportStereo && exportMulti) modeStr = "all";
                        else if (exportStereo) modeStr = "stereo";
                        else modeStr = "multich";
                        
                        // The custom folder wins. Otherwise Documents/SACD_Extract is used;
                        // DoNotVerify returns that path without checking it exists, and creation
                        // errors are swallowed.
                        string outDir = !string.IsNullOrEmpty(_customOutputDir) ? _customOutputDir
                            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "SACD_Extract");
                        try 
                        { 
                            if (!Directory.Exists(outDir)) 
                                Directory.CreateDirectory(outDir); 
                        } catch { }
                        
                        // 管家根据模式自动生成所有的 .dsf 和 .alb 文件
                        await albmgr.PreviewTask(_currentAlbumInfo, _currentFilePath, outDir, 0, "dsf", modeStr);
                    }

                    // 真正开始转换的是 FLAC 后处理或 DSD Remux
                    if (_isFlacMode) 
                    {
                        var flacResult = await albmgr.ProcessFlacPostProcessAsync(
                            trackerDictionary, 
                            maxConcurrencyPerTask, 
                            exportStereo, 
                            exportMulti, 
                            cancelToken);
                        
                        lock (exitCodeBag) exitCodeBag.Add(flacResult.exitCode);
                    }
                    else
                    {
                        // Each tracker becomes an output path "previews/<TrackName>.dsf". Row 3
                        // named "Adagio [5.1]" gives "previews/Adagio [5.1].dsf".
                        var filesToEncode = trackerDictionary.Keys
                            .Select(trackNum => new { 
                                TrackNum = trackNum, 
                                File = new SacdForge.Core.TrackExportInfo { 
                                    OutputPath = "previews/" + trackerDictionary[trackNum].TrackName + ".dsf" 
                                } 
                            })
                            .ToList();

                        // Once cancelToken is cancelled the loop starts no further items and
                        // throws OperationCanceledException, which ExecuteExtractionTask reports
                        // as stopped.
                        await Parallel.ForEachAsync(filesToEncode, 
                            new ParallelOptions { 
                                MaxDegreeOfParallelism = taskConcurrency, 
                                CancellationToken = cancelToken 
                            }, 
                            async (item, _) => {
                                var result = await albmgr.ProcessTrackEncodeAsync(
                                    item.TrackNum, 
                                    item.File, 
                                    trackerDictionary, 
                                    maxConcurrencyPerTask);
                                
                                lock (exitCodeBag) exitCodeBag.Add(result.exitCode);
                            });
                    }

                    // Stops the refresh once both branches finish; `using` also stops it when
                    // processing throws or is cancelled.
                    dashboardTimer.Dispose();
                });
                // A final refresh after the work, back on the caller's context, so the last
                // progress shows even if the final timer tick ran earlier.
                UpdateUiFromTrackers(trackerDictionary, uiElements);

                // One nonzero exit code from any track or post-process is enough to mark the whole
                // run as failed.
                if (exitCodeBag.Any(code => code != 0))
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowError("Compile failed"));
            });
        }

        /// <summary>
        /// false turns all three extraction buttons into STOP buttons and disables navigation; true
        /// restores the localised labels, with English fallbacks.
        /// </summary>
        private void UpdateButtonsState(bool isEnabled)
        {
            // 概览模式下通常不需要禁用按钮
            string textStereo = isEnabled ? (GetText("Btn_Stereo") ?? "Stereo") : "STOP (Cancel)";
            string textMulti = isEnabled ? (GetText("Btn_Multi") ?? "Multi") : "STOP (Cancel)";
            string textAll = isEnabled ? (GetText("Btn_All") ?? "All") : "STOP (Cancel)";

            UpdateSingleButton(BtnExtractStereo, textStereo, isEnabled);
            UpdateSingleButton(BtnExtractMulti, textMulti, isEnabled);
            UpdateSingleButton(BtnExtractAll, textAll, isEnabled);
            if (BtnGlobalNav != null) BtnGlobalNav.IsEnabled = isEnabled;
        }

        /// <summary>
        /// The processing state only relabels and restyles; the button stays clickable so the next
        /// click reaches the cancel path in StartProcessing.
        /// </summary>
        private void UpdateSingleButton(Avalonia.Controls.Button btn, string text, bool isNormal)
        {
            if (btn == null) return;
            btn.Content = text;

            if (!isNormal)
            {
                // Checked first so repeated calls do not add the class twice; removing an absent
                // class below is harmless.
                if (!btn.Classes.Contains("IsProcessing")) 
                    btn.Classes.Add("IsProcessing");
                
                // 概览模式下不需要禁用导航按钮
                btn.Foreground = Brushes.White;
            }
            else
            {
                btn.Classes.Remove("IsProcessing");
                btn.IsEnabled = true;
                btn.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Wraps one processing run. It cancels and disposes any earlier source, hands a fresh
        /// token to taskFunc, and maps cancellation and other errors to status text. It always
        /// restores the buttons and navigation.
        /// </summary>
        private async Task ExecuteExtractionTask(Func<CancellationToken, Task> taskFunc)
        {
            // StartProcessing returns early while a run is live, so a source found here has
            // already been cancelled and just not cleared yet.
            if (_conversionCts != null) 
            { 
                _conversionCts.Cancel(); 
                _conversionCts.Dispose(); 
            }
            _conversionCts = new CancellationTokenSource();
            
            var cancelToken = _conversionCts.Token;

            try 
            {
                if (BtnGlobalNav != null) BtnGlobalNav.IsEnabled = false;
                
                // 🚀 只是执行任务，不再强制切换页面
                await taskFunc(cancelToken);
            } 
            catch (OperationCanceledException) 
            { 
                TxtStatus.Text = "🛑 STOPPED: All background processes terminated."; 
                TxtStatus.Foreground = Brushes.Tomato; 
            }
            catch (Exception ex) 
            { 
                TxtStatus.Text = $"Error: {ex.Message}"; 
            }
            finally 
            {
                // Setting the field to null is what lets the next StartProcessing click start a
                // new run instead of cancelling.
                _conversionCts?.Dispose(); _conversionCts = null;
                if (BtnGlobalNav != null) BtnGlobalNav.IsEnabled = true;
                
                UpdateButtonsState(true);
                
                // 🚀 不要调用 ResetUiForNewTask()，那会踢回主页！
            }
        }

        /// <summary>
        /// Copies tracker state into the controls; it must run on the UI thread. The master bar is
        /// the mean of all track percentages: tracks at 100, 50 and 0 give 50.0, shown as "50.0".
        /// </summary>
        private void UpdateUiFromTrackers(
            ConcurrentDictionary<int, ExtractionTaskInfo> dict, 
            Dictionary<int, (ProgressBar pb, TextBlock statusText)> ui)
        {
            if (dict.IsEmpty) return;

            double overallPercentage = dict.Values.Average(t => t.ProgressPercentage);
            MasterProgress.Value = overallPercentage;
            TxtProgressDetail.Text = GetText("Progress_Parallel", overallPercentage.ToString("F1"));

            foreach (var kvp in dict)
            {
                if (ui.TryGetValue(kvp.Key, out var controls))
                {
                    controls.pb.Value = kvp.Value.ProgressPercentage;
                    controls.statusText.Text = $"{kvp.Value.ProgressPercentage}% - {kvp.Value.Status}";
                    // A row turns green at 100 % or more. Nothing here resets the colour, since
                    // each run builds fresh rows.
                    if (kvp.Value.ProgressPercentage >= 100) 
                        controls.statusText.Foreground = SolidColorBrush.Parse("#4CAF50"); 
                }
            }
        }
    }
}
