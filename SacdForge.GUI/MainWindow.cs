/*
 * Code-behind for the main Avalonia window. It switches between a card matrix home view and a
 * dashboard panel, and lets the four conversion cards open a file picker on tap or accept a
 * dropped file. The chosen input paths and two mode flags (`_selectedFiles`, `_isFlacMode`,
 * `_isDffMode`) are kept in fields that the convert and extract buttons later pass on to
 * StartProcessing. A dropped ISO may first run the native extractor on a background task. After
 * that, the engine's temp directory is scanned for WAV, DSF, FLAC and DFF files to fill the
 * selection. Three dispatcher timers drive the spectrum bars, the playback progress arc and the
 * vinyl spin. UI text comes from a JSON dictionary merged into the window's Resources.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using SacdForge.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Animation;
using System;
using System.Text.Json; // 引入 JSON 解析器
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Path = System.IO.Path;

namespace SacdForge.GUI;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    // ==========================================
    // 当前选定的物理文件与数据缓存
    // ==========================================
    private SacdAlbumInfo? _currentAlbumInfo;
    private string _currentFilePath = string.Empty;
    /// <summary>
    /// Working list of input paths. Each drop clears and refills it, and its count decides whether
    /// the nav button offers to resume or is hidden.
    /// </summary>
    private List<string> _selectedFiles = new List<string>();
    /// <summary>
    /// In every assignment in this class, at most one of the two mode flags is set. When neither is
    /// set, a drop is handled as the DSF/ISO route.
    /// </summary>
    private bool _isFlacMode = false;
    private bool _isDffMode = false;
    /// <summary>
    /// Set only by the folder picker and shown in TxtOutputDir. OnOpenOutputDirClicked creates and
    /// opens this path.
    /// </summary>
    private string _customOutputDir = string.Empty;
    /// <summary>
    /// When the nav button returns to the card matrix, this source is cancelled, disposed and set
    /// to null, so later null-conditional calls on it do nothing.
    /// </summary>
    private CancellationTokenSource? _conversionCts;
    
    /// <summary>
    /// Holds "en" or "zh" and selects the `{code}.json` dictionary that ApplyLanguage loads.
    /// </summary>
    private string _currentLang = "en";
    
    // ==========================================
    // 工业 SVG 光谱矩阵 ViewModel
    // ==========================================
    private Random _rng = new Random();
    /// <summary>
    /// Built with a Resources folder under the engine's temp directory. The progress timer polls
    /// its playback position.
    /// </summary>
    private PlayerService _playerService;
    private DispatcherTimer _visualizerTimer;
    
    // 进度时钟与播放计时
    private DispatcherTimer _progressTimer;
    /// <summary>
    /// Fixed at 30 seconds in this class. The progress tick divides by it for the arc and stops
    /// playback once the position reaches it.
    /// </summary>
    private double _totalDuration = 30.0; // 假定总时长标准 30秒
    /// <summary>
    /// Overwritten on every progress tick with the player's current position.
    /// </summary>
    private double _elapsedSeconds = 0.0;
    private DispatcherTimer _vinylTimer;
    /// <summary>
    /// Its Tag is read as a TrackInfo when returning home, to label the home playback button.
    /// </summary>
    private Button? _currentPlayingButton;
    private int _currentPreviewTrackNum;
    private CancellationTokenSource? _currentPreviewCts;

    /// <summary>The duration, in seconds, that the last preview's .alb gave its first track.</summary>
    public static double InitialDuration;

    [SupportedOSPlatform("windows")]
    public MainWindow()
    {
        // Must run first: it populates BtnDonate, the cards, the timers' target controls and the
        // other named controls that the subscriptions below dereference.
        InitializeComponent();
        BtnDonate.Click += (s, e) =>
        {
            string url = "https://donate.example/lab";
            try
            {
                // With UseShellExecute, the operating system opens the link in its default
                // handler. The thank-you text is set only if Process.Start did not throw, and any
                // exception is caught so the click cannot crash the window.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });

                if (TxtStatus != null)
                {
                    TxtStatus.Text = "❤️ Thank you for supporting the Lab!";
                }
            }
            catch (Exception)
            {
            }
        };
        // The Resources folder is created before PlayerService receives its path, so the service
        // starts with an existing directory.
        string sacdResPath = Path.Combine(InternalEngineManager.CurrentTempDir, "Resources");
        if (!Directory.Exists(sacdResPath)) Directory.CreateDirectory(sacdResPath);

        _playerService = new PlayerService(sacdResPath);
        
    // 绑定全局键盘监听：空格键一键刹停
        this.KeyDown += (s, e) =>
        {
            // Space key events that reach the window stop playback, whichever view or card has
            // focus.
            if (e.Key == Key.Space)
            {
                StopCurrentPlayback(); // 无论停在哪个界面、哪张卡片，空格键瞬间全量熔断
            }
        };
        // ==========================================
        // ⚡ 工业级交互矩阵：卡片全域 Tapped 事件预绑定
        // ==========================================
        CardIsoToDsf.Tapped += (s, e) =>
        {
            // Marking the tap handled stops it bubbling to parent controls. Each card passes an
            // extension filter and a flag that is true only for the two FLAC cards.
            e.Handled = true;
            OpenPickerAndLoad("iso", false); // 直接原位打开选择器，无需二次点击
        };

        CardIsoToFlac.Tapped += (s, e) =>
        {
            e.Handled = true;
            OpenPickerAndLoad("iso", true);
        };
        
        CardDsfToFlac.Tapped += (s, e) =>
        {
            e.Handled = true;
            OpenPickerAndLoad("dsf", true);
        };
        
        CardDffToDsf.Tapped += (s, e) =>
        {
            e.Handled = true;
            OpenPickerAndLoad("dff", false);
        };
        
        // 窗口支持原生拖拽
        this.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // These are window-level handlers for drag-over and drop. Direct plus Bubble means drops
        // over child controls also reach them, unless a child marks the event handled first.
        this.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // ==========================================
        // ⚡ 工业级定时器与特效池初始化
        // ==========================================
        _visualizerTimer = new DispatcherTimer 
        { 
            Interval = TimeSpan.FromMilliseconds(50) // 50ms，频响更顺滑
        };
        // Runs only while SpectrumGrid is visible. Each Rectangle child gets a random height from
        // 10 to 79, because Random.Next excludes its upper bound; other child types are left
        // alone.
        _visualizerTimer.Tick += (s, e) =>
        {
            if (SpectrumGrid != null && SpectrumGrid.IsVisible)
            {
                // 遍历 XAML 里铺设的频谱条，赋予实时摆动
                foreach (var child in SpectrumGrid.Children)
                {
                    if (child is Rectangle rect)
                    {
                        rect.Height = _rng.Next(10, 80);
                    }
                }
            }
        };
        // Playback progress: time, arc, and the stop at the end of the track.
        _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // Every 200 ms the position is read from the player and shown as minutes and seconds. For
        // example, 75 s shows "01:15". The "mm" format has no hours, so 3675 s also shows "01:15".
        _progressTimer.Tick += (s, e) =>
        {
            _elapsedSeconds = _playerService.GetCurrentPosition();
            TxtPlaybackTime.Text = TimeSpan.FromSeconds(_elapsedSeconds).ToString(@"mm\:ss");
            // The sweep is 360 × elapsed / total, clamped at a full circle. For example, 15 s of
            // 30 gives 180°, and 40 s would give 480° but is held at 360°.
            ArcProgress.SweepAngle = Math.Min(360, 360 * _elapsedSeconds / _totalDuration);
            if (_elapsedSeconds >= _totalDuration) StopCurrentPlayback();
        };
        // ==========================================
        // ⚡ 黑胶唱片自转时钟：20ms 节拍
        // ==========================================
        _vinylTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        // Adds 2° every 20 ms, which is 100° per second or one turn every 3.6 s. The angle wraps
        // to 0 at 360. Nothing spins unless the card's RenderTransform is a RotateTransform.
        _vinylTimer.Tick += (s, e) =>
        {
            if (VinylCard.IsVisible && VinylCard.RenderTransform is RotateTransform rotateTransform)
            {
                rotateTransform.Angle += 2.0;
                if (rotateTransform.Angle >= 360) rotateTransform.Angle = 0;
            }
        };
        // ==========================================
        // ⚡ 核心：在构造函数底部绑定物理拖拽放行与截断手势
        // ==========================================
        CardIsoToDsf.AddHandler(DragDrop.DropEvent, OnFileDropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        CardIsoToFlac.AddHandler(DragDrop.DropEvent, OnFileDropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        CardDsfToFlac.AddHandler(DragDrop.DropEvent, OnFileDropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        CardDffToDsf.AddHandler(DragDrop.DropEvent, OnFileDropped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // ==========================================
        // ⚡ 加载首屏国际化词典
        // ==========================================
        ApplyLanguage(_currentLang);
    }
    
    // ==========================================
    // ⚡ 跳转至项目主页
    // ==========================================
    private void OnProjectLinkTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Opens the project page through the shell.
        string url = "https://project.example/projects/sacdforge";
        try
        {
            Process.Start(new ProcessStartInfo 
            { 
                FileName = url, 
                UseShellExecute = true 
            });
        }
        catch (Exception ex)
        {
            // A failure is only written to the console; the UI shows nothing.
            Console.WriteLine($"无法打开链接: {ex.Message}");
        }
    }
    
    // ==========================================
    // ⚡ 内存级国际化字典解析引擎
    // ==========================================
    private void ApplyLanguage(string langCode)
    {
        // Loads `{code}.json` as a flat string dictionary and writes each entry into the window's
        // Resources. A null stream leaves Resources untouched, and any read or parse exception is
        // swallowed, leaving whatever was already written.
        try
        {
            using var stream = InternalEngineManager.GetResourceStream($"{langCode}.json");
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (dict != null)
                {
                    foreach (var kvp in dict)
                    {
                        // The indexer overwrites existing keys. A key missing from the new file
                        // keeps the value from the previously loaded language.
                        Resources[kvp.Key] = kvp.Value;
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Flips between "zh" and "en", so the initial "en" becomes "zh" on the first click.
    /// </summary>
    private void OnLanguageToggleClicked(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // 核心：执行数学切换
        _currentLang = (_currentLang == "zh") ? "en" : "zh";
        ApplyLanguage(_currentLang);

        // ⚡ 瞬间刷新导航按钮文字
        if (DashboardPanel.IsVisible)
        {
            // BtnGlobalNav.Content holds a plain string, so it is rewritten with the new language.
            // The choice mirrors OnGlobalNavClicked: "Back" on the dashboard, otherwise resume
            // with the album title or file count.
            BtnGlobalNav.Content = GetText("Btn_Back");
        }
        else if (_currentAlbumInfo != null)
        {
            BtnGlobalNav.Content = GetText("Btn_Resume", _currentAlbumInfo.Title);
        }
        else if (_selectedFiles != null && _selectedFiles.Count > 0)
        {
            BtnGlobalNav.Content = GetText("Btn_Resume", $"{_selectedFiles.Count} Files");
        }
    }
    // ==========================================
    // ⚡ 全局唯一的左下角双向解耦按钮 (中英双态渲染)
    // ==========================================
    private void OnGlobalNavClicked(object? sender, RoutedEventArgs e)
    {
        // Dashboard visibility decides the direction. If it is visible, the window goes back to
        // the card matrix; otherwise it returns to the dashboard.
        if (DashboardPanel.IsVisible)
        {
            // ==========================================
            // ⚡ 任务态 ➔ 物理大厅 (解耦帧 + 双语标签强制重排)
            // ==========================================
            _conversionCts?.Cancel();
            // Cancel comes before Dispose so a running conversion observes the cancellation.
            // Setting the field to null makes later cancel calls on it no-ops.
            _conversionCts?.Dispose();
            _conversionCts = null;

            DashboardPanel.IsVisible = false;
            CardMatrix.IsVisible = true; // ← 分派区瞬间点亮
            BtnDonate.IsVisible = true;

            // If a track button is still playing, the home playback button is shown on the card
            // matrix. It is labelled with the track's file name, or with "Track N" when there is
            // no file path.
            if (_currentPlayingButton != null && BtnHomePlayback != null)
            {
                var track = _currentPlayingButton.Tag as TrackInfo;
                if (track != null)
                {
                    string name = !string.IsNullOrEmpty(track.FilePath) ? Path.GetFileName(track.FilePath) : $"Track {track.Number}";
                    BtnHomePlayback.Content = GetText("Status_Playing", name);
                    BtnHomePlayback.IsVisible = true;
                    // Removing the handler before adding it keeps exactly one subscription,
                    // however many times the user goes home.
                    BtnHomePlayback.Click -= OnHomePlaybackStopClicked;
                    BtnHomePlayback.Click += OnHomePlaybackStopClicked;
                }
            }

            // ⚡ 双态切换渲染：瞬间重新映射双语字典文字
            if (_currentAlbumInfo != null)
            {
                // Label priority is the album title, then the selected file count, and otherwise
                // the nav button is hidden because there is nothing to resume.
                BtnGlobalNav.Content = GetText("Btn_Resume", _currentAlbumInfo.Title);
                BtnGlobalNav.IsVisible = true;
            }
            else if (_selectedFiles != null && _selectedFiles.Count > 0)
            {
                BtnGlobalNav.Content = GetText("Btn_Resume", $"{_selectedFiles.Count} Files");
                BtnGlobalNav.IsVisible = true;
            }
            else
            {
                BtnGlobalNav.IsVisible = false;
            }

            BtnGlobalNav.IsEnabled = true;
            TxtStatus.Text = GetText("Status_Ready");
        }
        else
        {
            // ==========================================
            // ⚡ 物理大厅 ➔ 返回现场 (纯净回归)
            // ==========================================
            CardMatrix.IsVisible = false; 
            // Going back only toggles visibility; the selection, mode flags and track grid are
            // kept as they were.
            DashboardPanel.IsVisible = true;
            
            // ⚡ 离开首页，隐藏 Donate（不离开就一直显示）
            BtnDonate.IsVisible = false;

            BtnGlobalNav.Content = GetText("Btn_Back");
            if (BtnHomePlayback != null) BtnHomePlayback.IsVisible = false;
            
            // The status line follows the same priority as the label: album title first, then the
            // FLAC mode message, then the remux message. With neither mode set and no album, the
            // previous status text stays.
            if (_currentAlbumInfo != null)
            {
                TxtStatus.Text = $"💿 {_currentAlbumInfo.Title}";
            }
            else if (_isFlacMode)
            {
                TxtStatus.Text = GetText("Msg_DsfToFlacReady");
            }
            else if (_isDffMode)
            {
                TxtStatus.Text = GetText("Msg_RemuxReady");
            }
        }
    }

    // ==========================================
    // ⚡ 卡片拖拽入口：只接收文件系统的物理输入 (ISO / DSF / DFF)
    // ==========================================
    private async void OnFileDropped(object? sender, DragEventArgs e)
    {
        // This handler is attached to each card. It claims only file-system drops; any other drag
        // data is left unhandled and keeps bubbling to the window's OnDrop.
        var storageProvider = StorageProvider;
        if (storageProvider == null) return;

        bool isFileSystemDrop = e.Data.Contains(DataFormats.Files);
        if (!isFileSystemDrop)
        {
            return;
        }

        e.Handled = true;
        var items = e.Data.GetFiles();
        if (items == null) return;
    
        // Only the first dropped item with a local path is used. For example, if three files are
        // dropped, the second and third are ignored.
        string? dragPath = items.Select(item => item.TryGetLocalPath())
            .FirstOrDefault(localPath => !string.IsNullOrEmpty(localPath));
        if (dragPath == null) return;
      

        // The extension is upper-cased, so "Album.Iso" and "album.iso" both match ".ISO".
        string ext = Path.GetExtension(dragPath).ToUpper();
        string fileName = Path.GetFileNameWithoutExtension(dragPath);
        // Reads the size before the extension check; a folder or a file that is gone counts as 0,
        // so the checks below report it instead of throwing outside the try block.
        long fileSize = File.Exists(dragPath) ? new FileInfo(dragPath).Length : 0;

        bool isIso = ext == ".ISO";
        bool isDsf = ext == ".DSF";
        bool isDff = ext == ".DFF";

        // An unsupported extension returns before the try block, so the selection and mode flags
        // from an earlier drop are kept.
        if (!isIso && !isDsf && !isDff)
        {
            TxtFileInfo.Text = GetText("Err_Unsupported");
            TxtFileInfo.Foreground = Brushes.Salmon;
            return;
        }

        if (sender is Border sourceCard)
        {
            sourceCard.Opacity = 1.0;
            sourceCard.Margin = new Avalonia.Thickness(0);
        }

        try
        {
            string tempDir = InternalEngineManager.CurrentTempDir;

            if (isIso)
            {
                // ==========================================
                // ⚡ 工业级命名重构：路由策略分流
                // ==========================================
                string sourceName = sender is Border b ? b.Name ?? "" : "";
                // Stripping both suffixes makes "Album_Stereo.iso" and "Album.iso" map to the same
                // pair, Album_Stereo.dsf and Album_Multi.dsf, in the temp directory. Replace
                // removes every occurrence, not only a trailing one.
                string cleanBaseName = fileName.Replace("_Stereo", "").Replace("_Multi", "");
                string stereoFile = Path.Combine(tempDir, $"{cleanBaseName}_Stereo.dsf");
                string multiFile = Path.Combine(tempDir, $"{cleanBaseName}_Multi.dsf");

                // 检测用户必须的产物离线态
                bool isStereoGuaranteed = File.Exists(stereoFile);
                bool isMultiGuaranteed = File.Exists(multiFile);
                bool isIsoToFlacCard = sourceName == "CardIsoToFlac";

                // 【只有 ISO→FLAC 卡片，或者双轨产物齐备的情况下】，直接跳过分派引擎，瞬间切入控制台
                if (isIsoToFlacCard || (isStereoGuaranteed && isMultiGuaranteed))
                {
                    // On the ISO→FLAC card, both expected DSF paths are added even if they do not
                    // exist yet. On the other card this branch is taken only when both already
                    // exist. The early return shows the ISO action panel, and the finally block
                    // still runs.
                    _selectedFiles.Clear();
                    if (isIsoToFlacCard || isStereoGuaranteed) _selectedFiles.Add(stereoFile);
                    if (isIsoToFlacCard || isMultiGuaranteed) _selectedFiles.Add(multiFile);
                    _isFlacMode = isIsoToFlacCard;
                    _isDffMode = false;
                    
                    TxtFileInfo.Text = $"📀 ISO Contents: {cleanBaseName}.iso";
                    CardMatrix.IsVisible = false;
                    DashboardPanel.IsVisible = true;

                    ActionSelectionArea.IsVisible = true;
                    PanelFileActions.IsVisible = false;
                    PanelIsoActions.IsVisible = true;
                    return; 
                }

                // 其余情况先从 ISO 提取轨道
                TxtFileInfo.Text = GetText("Msg_ExtractingIso");
                CardMatrix.IsVisible = false;
                DashboardPanel.IsVisible = true;
                ActionSelectionArea.IsVisible = false;
                // Files and mode from an earlier drop are dropped: the disc's tracks replace them.
                _selectedFiles.Clear();
                _isFlacMode = false;
                _isDffMode = false;

                // The extractor runs on the thread pool so the UI stays responsive. The awaited
                // continuation resumes on the UI thread, and with both mode flags now false,
                // control reaches the final else branch below.
                await Task.Run(() => InternalEngineManager.RunSacdExtractorNative(dragPath));
            }
            else
            {
                // 【非 ISO 文件】：直接把拖入的文件推入系统流转项
                _selectedFiles.Clear();
                _selectedFiles.Add(dragPath);
                // A DSF drop sets FLAC mode and a DFF drop sets remux mode. The dropped path stays
                // first in the list, and the scans below append temp-directory files after it.
                _isFlacMode = isDsf;
                _isDffMode = isDff;
            }

            // ==========================================
            // ⚡ 文件物理流检测与 UI 状态绑定
            // ==========================================
            var cachedWavs = Directory.GetFiles(tempDir, "*.wav", SearchOption.TopDirectoryOnly)
                                      .Where(f => {
                                          string name = Path.GetFileName(f);
                                          // The name filter is case-sensitive, so a WAV without
                                          // one of these four substrings in its exact casing is
                                          // not considered.
                                          return name.Contains("Pack") || name.Contains("Stereo") || name.Contains("Spar") || name.Contains("Multi");
                                      }).ToList();

            var cachedDsfs = Directory.GetFiles(tempDir, "*.dsf", SearchOption.TopDirectoryOnly).ToList();
            var cachedFlacs = Directory.GetFiles(tempDir, "*.flac", SearchOption.TopDirectoryOnly).ToList();
            
            // ⚡ 扫描临时区的 .dff 解压后文件
            var cachedDffs = Directory.GetFiles(tempDir, "*.dff", SearchOption.TopDirectoryOnly).ToList();

            PanelIsoActions.IsVisible = false;
            PanelFileActions.IsVisible = true;
            ActionSelectionArea.IsVisible = true;

            if (_isFlacMode)
            {
                // Only WAVs with a non-zero length count. A FileInfo error on any path counts it
                // as invalid instead of throwing.
                var validWavs = cachedWavs.Where(p => { try { return new FileInfo(p).Length > 0; } catch { return false; } }).ToList();

                // One WAV is named after the dropped file, and two or more are all appended. With
                // none, the fallback below takes every FLAC already in the temp directory.
                if (validWavs.Count == 1)
                {
                    _selectedFiles.Add(validWavs[0]);
                    TxtFileInfo.Text = $"🎧 Target WAV: {Path.GetFileNameWithoutExtension(dragPath)}.wav";
                    TxtProgressDetail.Text = GetText("Msg_ParsedWav");
                    TxtProgressDetail.Foreground = Brushes.SpringGreen;
                }
                else if (validWavs.Count >= 2)
                {
                    _selectedFiles.AddRange(validWavs);
                    TxtFileInfo.Text = $"🎧 Targets: {validWavs.Count} WAVs ({Path.GetFileNameWithoutExtension(dragPath)})";
                    TxtProgressDetail.Text = GetText("Msg_ParsedMultiWav", validWavs.Count);
                    TxtProgressDetail.Foreground = Brushes.SpringGreen;
                }
                else
                {
                    // ⚡ FLAC 缺失兜底
                    var rescueFlacs = cachedFlacs.Where(f => Path.GetExtension(f).ToUpper() == ".FLAC").ToList();
                    // Cached FLACs are appended in the order Directory.GetFiles returns them. If
                    // there are none, an orange warning is shown and only the dropped path remains
                    // selected.
                    if (rescueFlacs.Count > 0)
                    {
                        _selectedFiles.AddRange(rescueFlacs);
                        TxtProgressDetail.Text = GetText("Msg_ParsedCachedFlac", rescueFlacs.Count);
                        TxtProgressDetail.Foreground = Brushes.SpringGreen;
                    }
                    else
                    {
                        TxtProgressDetail.Text = GetText("Msg_NoWav");
                        TxtProgressDetail.Foreground = Brushes.Orange;
                    }
                }

                // FLAC mode shows only the FLAC convert button; the DFF branch below shows only
                // the DFF one.
                BtnConvertFlac.IsVisible = true;
                BtnConvertDff.IsVisible = false;
            }
            else if (_isDffMode)
            {
                // ==========================================
                // ⚡ 截获分流逻辑 (封锁 0KB 错误识别)
                // ==========================================
                var validDsfs = cachedDsfs.Where(p => { try { return new FileInfo(p).Length > 0; } catch { return false; } }).ToList();

                // Empty DSFs are excluded, so a 0-byte placeholder cannot be mistaken for a track.
                // One DSF is named after itself, and several are summarised using the dropped
                // file's name.
                if (validDsfs.Count == 1)
                {
                    _selectedFiles.Add(validDsfs[0]);
                    TxtFileInfo.Text = $"🎧 Target DSD: {Path.GetFileNameWithoutExtension(validDsfs[0])}.dsf";
                    TxtProgressDetail.Text = GetText("Msg_ParsedDsd");
                    TxtProgressDetail.Foreground = Brushes.SpringGreen;
                }
                else if (validDsfs.Count >= 2)
                {
                    _selectedFiles.AddRange(validDsfs);
                    TxtFileInfo.Text = $"🎧 Targets: {validDsfs.Count} DSD loops ({Path.GetFileNameWithoutExtension(dragPath)})";
                    TxtProgressDetail.Text = GetText("Msg_ParsedMultiDsd", validDsfs.Count);
                    TxtProgressDetail.Foreground = Brushes.SpringGreen;
                }
                else
                {
                    // ⚡ DSD 缺失兜底：改用临时区的 .dff
                    var rescueDffs = cachedDffs.Where(p => { try { return new FileInfo(p).Length > 0; } catch { return false; } }).ToList();
                    // If no non-empty DSF exists, the non-empty DFFs in the temp directory are
                    // selected instead; if there are none of those either, a warning is shown.
                    if (rescueDffs.Count > 0)
                    {
                        _selectedFiles.AddRange(rescueDffs);
                        TxtProgressDetail.Text = GetText("Msg_ParsedCachedDff", rescueDffs.Count);
                        TxtProgressDetail.Foreground = Brushes.SpringGreen;
                    }
                    else
                    {
                        TxtProgressDetail.Text = GetText("Msg_NoDsd");
                        TxtProgressDetail.Foreground = Brushes.Orange;
                    }
                }

                BtnConvertFlac.IsVisible = false;
                BtnConvertDff.IsVisible = true;
            }
            else
            {
                // This is the ISO and DSF path. If the temp directory holds any non-empty DSFs,
                // all of them are selected; otherwise the dropped path itself is. For an ISO drop,
                // that path is the disc image.
                cachedDsfs = Directory.GetFiles(tempDir, "*.dsf", SearchOption.TopDirectoryOnly).ToList();
                var validDsfs = cachedDsfs.Where(p => { try { return new FileInfo(p).Length > 0; } catch { return false; } }).ToList();
                
                if (validDsfs.Count > 0)
                    _selectedFiles.AddRange(validDsfs);
                else
                    _selectedFiles.Add(dragPath);

                // fileName is the dropped file's base name, so an ISO drop is also shown with a
                // .dsf suffix. The success message reports validDsfs.Count, which is 0 when only
                // the dropped path was used.
                TxtFileInfo.Text = $"🎧 Target DSF: {fileName}.dsf";
                TxtProgressDetail.Text = GetText("Msg_ExtractedTracksSuccess", validDsfs.Count);
                TxtProgressDetail.Foreground = Brushes.SpringGreen;
            }
        }
        catch (Exception)
        {
            // Any exception in the try block, including extractor or directory-scan failures, ends
            // here with a parse-failure message.
            TxtFileInfo.Text = GetText("Err_ParseFail");
            TxtFileInfo.Foreground = Brushes.Salmon;
            TxtProgressDetail.Text = GetText("Status_Error");
            TxtProgressDetail.Foreground = Brushes.Gray;
        }
        finally
        {
            // ==========================================
            // ⚡ 导航按钮状态平衡：无任务时隐藏
            // ==========================================
            if (_currentAlbumInfo == null && _selectedFiles.Count == 0 && BtnGlobalNav.IsVisible)
            {
                // Runs after every path through the try, including the early ISO return, and hides
                // the nav button when no album and no files are loaded.
                BtnGlobalNav.IsVisible = false;
            }
        }
    }

    // ==========================================
    // ⚡ 生命周期初始化：误点熔断与动态视图状态机（双语穿透版）
    // ==========================================
    private void SetupDashboardUI()
    {
        // Switches to an empty dashboard with the progress area and action selection hidden, then
        // applies one style to the four buttons below.
        CardMatrix.IsVisible = false;
        DashboardPanel.IsVisible = true;
        ProgressArea.IsVisible = false;

        TrackGrid.Children.Clear();

        // 误点熔断
        ActionSelectionArea.IsVisible = false;
        
        // 动态左下角导航按钮
        BtnGlobalNav.IsVisible = true;
        BtnGlobalNav.Content = GetText("Btn_Back");
        BtnGlobalNav.IsEnabled = true;
        
        // The loop applies font, weight and a hand cursor to all four buttons. The nav button
        // stays visible, while the playback and both convert buttons are hidden until a branch
        // shows them.
        foreach (var btn in new[] { BtnConvertFlac, BtnConvertDff, BtnGlobalNav, BtnHomePlayback })
        {
            if (btn != null) 
            {
                btn.FontSize = 16;
                btn.FontWeight = FontWeight.Bold;
                btn.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
                
                // 非 ISO 分析卡片中不输出回停按钮
                if (btn == BtnHomePlayback || btn == BtnConvertFlac || btn == BtnConvertDff)
                {
                    btn.IsVisible = false;
                }
            }
        }
        
        // 确保回停按钮不显示
        if (BtnHomePlayback != null)
        {
            BtnHomePlayback.IsVisible = false;
        }
    }

    private async void OnChangeOutputDirClicked(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var options = new FolderPickerOpenOptions 
        { 
            Title = GetText("Btn_ChangeDir"),
            AllowMultiple = false 
        };

        // A cancelled picker returns an empty list, which leaves the current output folder
        // unchanged. Only the first folder is used, converted to a local file-system path.
        var result = await storageProvider.OpenFolderPickerAsync(options);
        if (result != null && result.Count > 0)
        {
            _customOutputDir = result[0].Path.LocalPath;
            TxtOutputDir.Text = _customOutputDir;
        }
    }

    private void OnOpenOutputDirClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created if needed before it is handed to the shell. Any failure is
            // shown in TxtFileInfo.
            if (!Directory.Exists(_customOutputDir)) Directory.CreateDirectory(_customOutputDir);
            Process.Start(new ProcessStartInfo
            {
                FileName = _customOutputDir,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            TxtFileInfo.Text = $"[Error] Failed to open folder: {ex.Message}";
        }
    }

    /// <summary>
    /// The three extract buttons differ only in which of the stereo and multichannel exports they
    /// request.
    /// </summary>
    private void OnExtractStereoClicked(object? sender, RoutedEventArgs e) => StartProcessing(exportStereo: true, exportMulti: false);
    private void OnExtractMultiClicked(object? sender, RoutedEventArgs e) => StartProcessing(exportStereo: false, exportMulti: true);
    private void OnExtractAllClicked(object? sender, RoutedEventArgs e) => StartProcessing(exportStereo: true, exportMulti: true);
    
    /// <summary>
    /// Each convert button sets its own mode flag and clears the other before StartProcessing. This
    /// overrides the mode chosen when the file was dropped.
    /// </summary>
    private void OnConvertFlacClicked(object? sender, RoutedEventArgs e) 
    { 
        _isFlacMode = true;
        _isDffMode = false;
        StartProcessing(exportStereo: false, exportMulti: false); 
    }
    private void OnConvertDffClicked(object? sender, RoutedEventArgs e) 
    { 
        _isFlacMode = false;
        _isDffMode = true;
        StartProcessing(exportStereo: false, exportMulti: false); 
    }

    /// <summary>
    /// Restores the dashboard to its idle look before a new task: actions visible, progress
    /// cleared, and the nav button enabled and labelled "Back".
    /// </summary>
    private void ResetUiForNewTask()
    {
        ActionSelectionArea.IsVisible = true; // 👈 复位后立刻恢复
        ProgressArea.IsVisible = false;
        TrackGrid.Children.Clear();
        MasterProgress.Value = 0;
        TxtProgressDetail.Text = "0%";
        BtnGlobalNav.IsEnabled = true;
        
        // 复位导航按钮文字
        BtnGlobalNav.Content = GetText("Btn_Back");
        TxtFileInfo.Text = string.Empty;
        
        // ⚡ 深度强力清查兜底：清除所有卡片层级中可能残留的高光 CSS 类
        TxtFileInfo.Classes.Remove("SummaryHighlight");
        TxtProgressDetail.Classes.Remove("SummaryHighlight");
        BtnConvertFlac.Classes.Remove("SummaryHighlight");
        BtnConvertDff.Classes.Remove("SummaryHighlight");

        // ⚡ 文字颜色与字重回退为初始状态
        TxtFileInfo.Foreground = Avalonia.Media.SolidColorBrush.Parse("#EAEAEA");
        TxtFileInfo.FontWeight = FontWeight.Normal;

        TxtProgressDetail.Foreground = Avalonia.Media.SolidColorBrush.Parse("#888888");
        TxtProgressDetail.FontWeight = FontWeight.Normal;

        // ⚡ 转换按钮配色重建：绿色与橙色
        BtnConvertFlac.Background = Avalonia.Media.SolidColorBrush.Parse("#4CAF50");
        BtnConvertFlac.Foreground = Brushes.Black;
        
        BtnConvertDff.Background = Avalonia.Media.SolidColorBrush.Parse("#FF9800");
        BtnConvertDff.Foreground = Brushes.Black;

        // ⚡ 确保播放停止按钮隐藏
        if (BtnHomePlayback != null)
        {
            BtnHomePlayback.IsVisible = false;
        }
        
        if (TxtStatus != null)
        {
            // TxtStatus is checked for null before the ready status text is set.
            TxtStatus.Text = GetText("Status_Ready");
        }
    }
}
