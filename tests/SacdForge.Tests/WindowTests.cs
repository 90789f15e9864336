/*
 * Drives the program's real MainWindow on Avalonia's headless platform, which the assembly
 * attribute starts through BuildAvaloniaApp. Tests show a window, reach private methods and fields
 * by reflection, raise click, pointer and drop events straight on controls, and poll with Until
 * for asynchronous results. Media comes from TestMedia in a per-test folder, while previews and
 * dropped-disc output go to the static InternalEngineManager folders shared with the other tests,
 * so leftovers there are deleted by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SacdForge.GUI;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SacdForge.Tests.WindowTests))]

namespace SacdForge.Tests
{
    /// <summary>The window as the program builds it, driven headless; private steps are reached by name.</summary>
    public class WindowTests : IDisposable
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        private readonly string _dir = TestMedia.TempDir();

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Looks up a non-public instance method by name and invokes it; async methods come back as
        /// a Task, which the caller casts and awaits.
        /// </summary>
        private static object? Call(MainWindow window, string method, params object[] args) =>
            typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, args);

        /// <summary>
        /// Raises Click directly on the button without pointer input, so its handlers run at once
        /// on the test thread.
        /// </summary>
        private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        /// <summary>
        /// Play buttons are found by their TrackPlay class among the grid's visuals, so the grid
        /// must already have been filled.
        /// </summary>
        private static List<Button> PlayButtons(MainWindow window) =>
            window.TrackGrid.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("TrackPlay")).ToList();

        private static List<string?> Texts(Visual root) =>
            root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

        /// <summary>
        /// Checks the condition every 20 ms and throws TimeoutException once more than milliseconds
        /// have passed (30 s unless given).
        /// </summary>
        private static async Task Until(Func<bool> condition, int milliseconds = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException();
                await Task.Delay(20);
            }
        }

        private static MainWindow Open()
        {
            var window = new MainWindow();
            // Showing the window builds its visual tree, which the descendant searches in the
            // tests need.
            window.Show();
            return window;
        }

        [AvaloniaFact]
        public void StartsInEnglishAndTheTitleSwitchesTheLanguage()
        {
            var window = Open();
            Assert.Contains("ISO to DSF", Texts(window.CardMatrix));
            Assert.NotNull(window.Icon);
            var title = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "SacdForge");
            // A left-button press on the program's title text at (10, 10).
            void ClickTitle() => title.RaiseEvent(new PointerPressedEventArgs(title, new Avalonia.Input.Pointer(0, PointerType.Mouse, true), window,
                new Point(10, 10), 0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));

            ClickTitle();
            // One click switches the labels to Chinese; the second one below switches them back to
            // English.
            Assert.Contains("ISO 转 DSF", Texts(window.CardMatrix));
            Assert.Equal("提取立体声", window.BtnExtractStereo.Content);

            ClickTitle();
            Assert.Contains("DFF to DSF", Texts(window.CardMatrix));
        }

        [AvaloniaFact]
        public async Task OpeningADiscShowsItsSummaryRowsAndExtractButtons()
        {
            var window = Open();
            string iso = TestMedia.BuildDisc(Path.Combine(_dir, "disc.iso"));

            await (Task)Call(window, "LoadIsoAsync", iso)!;

            // Status line: album title, DSD64, the 2.8224 MHz rate, and both area layouts, since
            // BuildDisc's default has both.
            Assert.Equal("💿 Test Album | DSD64 | 2.8224 MHz | 2.0 + 5.1ch", window.TxtStatus.Text);
            Assert.Contains("[Artist] Test Artist", window.TxtFileInfo.Text);
            Assert.Contains("Found 3 (2.0) / 2 (5.1) tracks", window.TxtFileInfo.Text);
            // The third track has no text and shows as Track 03; each track's 75 frames show as
            // [0:01].
            Assert.Equal(new[] { "01 | Café Intro [0:01]", "02 | Second Song [0:01]", "03 | Track 03 [0:01]" },
                Texts(window.TrackGrid).Where(t => t!.Contains(" | ")));
            Assert.True(window.BtnExtractStereo.IsVisible && window.BtnExtractMulti.IsVisible && window.BtnExtractAll.IsVisible);

            // A small DSDIFF file named .iso is too short to have sector 510, so loading fails
            // with the master-TOC message.
            await (Task)Call(window, "LoadIsoAsync", TestMedia.WriteDff(Path.Combine(_dir, "x.iso"), new byte[64], 2))!;
            Assert.Equal("[Error] Failed to load ISO: Not an SACD disc image: no master TOC at sector 510.", window.TxtFileInfo.Text);
        }

        [AvaloniaFact]
        public async Task PlayTogglesAPreviewThatStopsAtTheEnd()
        {
            var window = Open();
            string dsf = Path.Combine(_dir, "song.dsf");
            ExtractFirstTrack(dsf);
            Call(window, "LoadFiles", new List<string> { dsf });
            var play = PlayButtons(window).Single();

            Click(play);
            // The button shows "||" while playing, and the arc's sweep grows once playback
            // position is reported.
            await Until(() => (string?)play.Content == "||");
            await Until(() => window.ArcProgress.SweepAngle > 0);
            Assert.Equal("Previewing track 1", window.TxtStatus.Text);

            Click(play);
            Assert.Equal(("▶", "Preview stopped"), ((string?)play.Content, window.TxtStatus.Text));

            Click(play);
            await Until(() => (string?)play.Content == "||");
            // The track is four seconds long, so the preview ends by itself within 10 s, the
            // button returns to "▶", and the arc resets to 0.
            await Until(() => (string?)play.Content == "▶", 10000);
            Assert.Equal(0, window.ArcProgress.SweepAngle);
        }

        [AvaloniaFact]
        public async Task ADiscPreviewKeepsItsFileAndNamesTheTrackOnTheHomeButton()
        {
            var window = Open();
            await (Task)Call(window, "LoadIsoAsync", TestMedia.BuildDisc(Path.Combine(_dir, "disc.iso"), multiTracks: 0, frames: 75 * 4))!;
            var play = PlayButtons(window)[0];
            // An earlier test's stop empties the shared preview folder 200 ms after it.
            await Task.Delay(300);

            Click(play);
            await Until(() => (string?)play.Content == "||");
            // Gives the preview time to be written before checking the folder.
            await Task.Delay(500);

            // Disc previews are written into the shared preview folder as previews/T01.wav.
            Assert.True(File.Exists(Path.Combine(InternalEngineManager.PreviewTempDir, "previews", "T01.wav")));
            var label = window.BtnHomePlayback.GetVisualDescendants().OfType<TextBlock>().Single();
            Assert.Equal(("■ Stop: Track 1", TextTrimming.CharacterEllipsis), (label.Text, label.TextTrimming));
        }

        private void ExtractFirstTrack(string dsf) =>
            SacdForge.Core.AlbTaskManager.ExtractArea(TestMedia.BuildDisc(Path.Combine(_dir, "d.iso"), multiTracks: 0, frames: 75 * 4), true, dsf, 1);

        private static void Drop(Border card, string path)
        {
            var storage = ((TopLevel)card.GetVisualRoot()!).StorageProvider;
            // Resolves the path as a folder or a file through the window's storage provider,
            // blocking on the result because Drop is synchronous.
            IStorageItem? item = Directory.Exists(path) ? storage.TryGetFolderFromPathAsync(path).Result : storage.TryGetFileFromPathAsync(path).Result;
            var data = new DataObject();
            data.Set(DataFormats.Files, new IStorageItem[] { item! });
            card.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, card, new Point(), KeyModifiers.None));
            // Runs queued dispatcher work so the drop handler's posted updates are done before the
            // test asserts.
            Dispatcher.UIThread.RunJobs();
        }

        [AvaloniaFact]
        public async Task DropsOnTheCardsRefuseAFolderAndADiscReplacesTheFilesDroppedBefore()
        {
            var window = Open();
            Drop(window.CardDsfToFlac, _dir);
            Assert.Equal("Unsupported file: drop an .iso, .dsf or .dff", window.TxtFileInfo.Text);

            string dsf = Path.Combine(_dir, "song.dsf");
            ExtractFirstTrack(dsf);
            Drop(window.CardDsfToFlac, dsf);
            // CurrentTempDir is shared and is not removed by Dispose, so a unique name keeps this
            // test's output apart and lets it delete exactly its own files.
            string name = $"drop{Guid.NewGuid():N}";
            Drop(window.CardIsoToDsf, TestMedia.BuildDisc(Path.Combine(_dir, name + ".iso")));
            // The action area appears once the dropped disc has been extracted.
            await Until(() => window.ActionSelectionArea.IsVisible);

            var queued = (List<string>)typeof(MainWindow).GetField("_selectedFiles", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
            string stereo = Path.Combine(InternalEngineManager.CurrentTempDir, name + "_Stereo.dsf");
            Assert.Contains(stereo, queued);
            // The disc's extracted files replace the DSF dropped before it in the private queue.
            Assert.DoesNotContain(dsf, queued);
            File.Delete(stereo);
            File.Delete(Path.Combine(InternalEngineManager.CurrentTempDir, name + "_Multi.dsf"));
        }

        [AvaloniaFact]
        public async Task RemuxRunsIntoTheChosenFolderAndBackAndResumeNavigate()
        {
            var window = Open();
            string dff = TestMedia.WriteDff(Path.Combine(_dir, "a.dff"), TestMedia.TrackDsd(true, 1, 10), 2);
            string outDir = Path.Combine(_dir, "chosen");
            // Sets the private output folder before the dashboard is set up and the file is
            // loaded, so the remux writes into outDir.
            typeof(MainWindow).GetField("_customOutputDir", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, outDir);
            Call(window, "SetupDashboardUI");
            Call(window, "LoadFiles", new List<string> { dff });

            Click(window.BtnConvertDff);
            Assert.True(window.ProgressArea.IsVisible);
            // While the job runs, the stereo extract button serves as the cancel button.
            Assert.Equal("STOP (Cancel)", window.BtnExtractStereo.Content);
            // The navigation button is enabled again once the run has finished.
            await Until(() => window.BtnGlobalNav.IsEnabled);

            // The output name is the input name with .dsf appended, under previews in the chosen
            // folder.
            Assert.True(File.Exists(Path.Combine(outDir, "previews", "a.dff.dsf")));
            Assert.Equal(100, window.MasterProgress.Value);

            Click(window.BtnGlobalNav);
            Assert.True(window.CardMatrix.IsVisible && !window.DashboardPanel.IsVisible);
            // Leaving the dashboard turns the navigation button into a resume button that counts
            // the queued files; clicking it again goes back to the dashboard.
            Assert.Equal("Resume: 1 Files", window.BtnGlobalNav.Content);
            Click(window.BtnGlobalNav);
            Assert.True(window.DashboardPanel.IsVisible && !window.CardMatrix.IsVisible);
        }
    }
}
