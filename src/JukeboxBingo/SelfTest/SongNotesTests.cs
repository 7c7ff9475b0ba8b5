/*
 * Drives a real MainWindow through a jukebox bingo game to test how per-song host comments and the
 * elapsed game clock behave. Comments are read from media tags, shown in a read-only notes box,
 * and must stay out of the history log and audience traffic. Run makes tagged copies of fixture
 * MP3 and MP4 files and saves settings into a fresh data directory. It then clicks through Get
 * Tracks, playback, pause, autoplay, manual advance, quit, recovery and a new Progressive Play
 * game, reporting each result through the check callback. WaitUntil pumps the dispatcher so
 * playback and layout keep running on the same thread, and WithNativeAnswer answers native prompts
 * from a timer thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JukeboxBingo.Core;
using WpfColors = System.Windows.Media.Colors;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfRect = System.Windows.Rect;
using WpfText = System.Windows.Controls.TextBlock;

namespace JukeboxBingo.Wpf;

internal static class SongNotesTests
{
    /// <summary>
    /// Win32 imports used by WithNativeAnswer to find a prompt window on the UI thread by its
    /// caption and post a click to one of its buttons.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, WindowCallback callback, IntPtr state);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")]
    private static extern IntPtr GetDlgItem(IntPtr dialog, int item);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    /// <summary>
    /// Callback for EnumThreadWindows; returning true continues the enumeration and returning false
    /// stops it.
    /// </summary>
    private delegate bool WindowCallback(IntPtr window, IntPtr state);

    /// <summary>
    /// Must run on a thread that can host WPF windows, because it creates MainWindow and pushes
    /// dispatcher frames. check receives a description and whether that step passed.
    /// </summary>
    public static void Run(string output, Action<string, bool> check)
    {
        // Fixture media is read from the parent of the output folder, and only copies under output
        // are retagged, so the fixtures themselves are never modified.
        string fixtures = Path.GetFullPath(Path.Combine(output, ".."));
        string media = Path.Combine(output, "song-notes-media");
        Directory.CreateDirectory(media);
        // Both long comments have 40 lines so the notes box overflows and must scroll. The
        // numbered host lines share the "Host trivia" prefix that later checks search for.
        string longComment = string.Join(Environment.NewLine, Enumerable.Repeat("Private notes for the next song", 40));
        string longHostNotes = string.Join(Environment.NewLine,
            Enumerable.Range(1, 40).Select(i => $"Host trivia line {i}: this comment comes from the music file."));
        // The array order becomes the playback order, index 0 to 3: long host notes, long private
        // notes, no comment, then the tagged video. The WaitForPlayback indices below depend on
        // it.
        JukeboxBingo.Core.Track[] tracks = [
            Tagged("First song", ".mp3", longHostNotes),
            Tagged("Second song", ".mp3", longComment),
            Tagged("Untagged song", ".mp3", null),
            Tagged("Music video", ".mp4", "Private notes for the music video")];
        // A whitespace-only comment must read as empty, just like a missing file or a file that is
        // not valid media.
        string blankPath = Path.Combine(output, "blank-comment.mp3");
        File.Copy(tracks[0].Path, blankPath, true);
        using (var blank = TagLib.File.Create(blankPath))
        {
            blank.Tag.Comment = "   \r\n  ";
            blank.Save();
        }
        string unreadablePath = Path.Combine(output, "unreadable-comment.mp4");
        File.WriteAllText(unreadablePath, "invalid media");
        check("Missing, blank and unreadable song comments return empty",
            MediaCatalog.ReadComment(Path.Combine(output, "missing.mp3")) == "" &&
            MediaCatalog.ReadComment(blankPath) == "" &&
            MediaCatalog.ReadComment(unreadablePath) == "");
        // Hashes are taken before any playback and compared at the end to prove that reading tags
        // and playing clips never write to the media files.
        string[] mediaHashes = tracks.Select(t => Hash(t.Path)).ToArray();
        string dataDirectory = Path.Combine(output, "song-notes-host");
        // The bingo folder points at the tagged copies. Zero volume and 15-second clips starting
        // at 0% with no random start or fades keep each clip's start fixed.
        new Store(dataDirectory).Save("settings", new Settings {
            BingoFolder = media, Volume = 0, ClipSeconds = 15, StartPercent = 0,
            RandomStart = false, FadeIn = false, FadeOut = false });

        var window = new MainWindow(dataDirectory);
        // Controls are looked up by their legacy element names on the "Jukebox Bingo" page; each
        // cast throws if a control's type changes.
        var bingo = window.LegacyPages["Jukebox Bingo"].Elements;
        var notes = (TextBox)bingo["JukeboxSongNotes"];
        var history = (TextBox)bingo["Label1"];
        var elapsed = (WpfText)bingo["ElapsedGameTime"];
        var start = (Button)bingo["Start_Next_Bingo"];
        var quit = (Button)bingo["Quit_Bingo"];
        var autoPlay = (RadioButton)bingo["RadioButton_AutoPlay_Bingo"];
        var pattern = (ComboBox)bingo["ComboBox5"];
        var cells = (ComboBox)bingo["grid_cells"];
        // The play-mode selector is the first child of the panel that holds the grid-size
        // selector.
        var mode = (ComboBox)((StackPanel)cells.Parent).Children[0];
        // The private audio field is read by reflection so the test can watch playback state and
        // cut clips short.
        var audio = (Audio)typeof(MainWindow).GetField("gameAudio", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(window);
        var tabs = ((DockPanel)window.Content).Children.OfType<System.Windows.Controls.TabControl>().Single();
        var gameTab = tabs.Items.Cast<System.Windows.Controls.TabItem>().Single(t => Equals(t.Header, "Jukebox Bingo"));
        // The game tab is selected before Show so its controls are laid out and the IsVisible and
        // bounds checks can pass.
        tabs.SelectedItem = gameTab;
        window.Show();
        try
        {
        check("Song comments start empty", notes.Text == "");
        check("Idle elapsed game clock reads zero", elapsed.Text == "00:00");

        mode.SelectedItem = "Individual Rounds";
        // Start opens the "Choose play mode" prompt, which is answered with dialog item 7.
        WithNativeAnswer("Choose play mode", 7, () => Click(start));
        WaitUntil(() => window.Game.Tracks.Count == 4);
        check("Get Tracks loads the game with empty comments",
            window.Game.Tracks.Count == 4 && window.Game.Current == -1 && notes.Text == "");
        // This round start is the reference for later checks: the saved game must match it, track
        // changes and recovery must keep it, and a new game must replace it with a later time.
        DateTimeOffset? roundStartedUtc = window.Game.RoundStartedUtc;
        // An idle window shows mm:ss ("00:00"), while a loaded game shows hh:mm:ss.
        check("Loaded game shows the legacy hours, minutes and seconds", elapsed.Text == "00:00:00");
        WaitUntil(() => elapsed.Text != "00:00:00");
        check("Elapsed clock starts on Get Tracks before the first track",
            window.Game.Current == -1 && roundStartedUtc.HasValue &&
            elapsed.Text != "00:00:00" &&
            window.Store.Load<GameState>("game") is { } saved && saved.RoundStartedUtc == roundStartedUtc);

        // The loaded track list is replaced with the tagged tracks, so the game plays them in the
        // array's order.
        window.Game.Tracks = tracks.ToList();

        // A 3 x 3 grid gives 9 custom cells. Index 4 is the centre cell, and clicking it must add
        // 4 to Game.Custom. Blackout is selected again afterwards.
        cells.SelectedItem = "3 x 3";
        pattern.SelectedItem = "Custom";
        window.UpdateLayout();
        var customPattern = (Viewbox)bingo["JukeboxCustomPatternCard"];
        var customCells = ((StackPanel)customPattern.Child).Children.OfType<UniformGrid>().Single();
        check("Custom Pattern remains below comments and can be edited",
            customPattern.IsVisible && Bounds(notes).Bottom <= Bounds(customPattern).Top && customCells.Children.Count == 9);
        Click((Button)customCells.Children[4]);
        check("Host Custom Pattern click updates the game", window.Game.Custom.Contains(4));
        pattern.SelectedItem = "Blackout";

        // This turns on the audience display. Every command sent to it is serialized to JSON and
        // kept, so later checks can search the audience traffic for comment text.
        Click((Button)bingo["display_onoff_Bingo"]);
        var audience = (AudienceClient)typeof(MainWindow).GetField("audience",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(window);
        var messages = new List<string>();
        audience.CommandSent += message => messages.Add(JsonSerializer.Serialize(message));
        string? playbackFailure = null;
        // A playback error is recorded so that WaitForPlayback stops waiting early and reports a
        // failure.
        audio.Failed += error => playbackFailure = error;

        Click(start);
        // Waits until the given track index is playing or audio has failed, then reports whether
        // that track is actually playing.
        void WaitForPlayback(int index)
        {
            WaitUntil(() => playbackFailure != null || audio.Playing && window.Game.Current == index);
            check("Real playback opened " + tracks[index].Title,
                playbackFailure == null && audio.Playing && window.Game.Current == index);
        }
        WaitForPlayback(0);
        // WPF sizes fonts in device-independent pixels at 96 per inch, so 12pt is 12 × 96 / 72 =
        // 16. ReplaceLineEndings makes the comparison independent of the newline style the box
        // returns.
        check("Tagged MP3 displays multiline comments in Arial 12pt",
            notes.Text.ReplaceLineEndings() == longHostNotes &&
            notes.IsReadOnly && notes.FontFamily.Source == "Arial" && notes.FontSize == 16 &&
            notes.TextWrapping == TextWrapping.Wrap &&
            notes.VerticalScrollBarVisibility == ScrollBarVisibility.Auto);

        // Checks the layout in dark and then light theme, so the window ends in light mode. The
        // notes must sit right of the pattern box, left of the track bar and above the playback
        // controls, and be taller than 100. The history must sit right of the track bar and mirror
        // Game.Log.
        foreach (bool dark in new[] { true, false })
        {
            window.ApplyModernTheme(dark);
            window.UpdateLayout();
            var commentBounds = Bounds(notes);
            var trackBounds = Bounds(bingo["TrackBar_Bingo"]);
            var foreground = ((SolidColorBrush)notes.Foreground).Color;
            var background = ((SolidColorBrush)notes.Background).Color;
            check($"Comments and history use the approved {(dark ? "dark" : "light")} layout",
                commentBounds.Left >= Bounds(pattern).Right &&
                commentBounds.Right < trackBounds.Left &&
                commentBounds.Bottom <= Bounds(bingo["PlaybackTimeControls"]).Top && commentBounds.Height > 100 &&
                Bounds(history).Left > trackBounds.Right &&
                history.Text == window.Game.Log && history.Text.Contains("First song") &&
                (dark ? foreground == WpfColors.White && background.R < 50
                      : foreground.R < 50 && background == WpfColors.White));
            // The clock is a panel whose first child is its label. Only the digits are yellow, and
            // the label must share the window's foreground brush.
            var clockGroup = (StackPanel)elapsed.Parent;
            var clockBounds = Bounds(clockGroup);
            var clockLabel = (WpfText)clockGroup.Children[0];
            check($"Only the elapsed digits are yellow in {(dark ? "dark" : "light")} mode",
                ((SolidColorBrush)elapsed.Foreground).Color == WpfColors.Yellow &&
                clockLabel.Text == "Elapsed Game Time" &&
                Equals(clockLabel.Foreground, window.Foreground));
            check($"Elapsed clock fits below Show Pattern and left of playback buttons in {(dark ? "dark" : "light")} mode",
                clockBounds.Top >= Bounds(bingo["show_grid_bingo"]).Bottom &&
                clockBounds.Right <= Bounds(bingo["PlaybackTimeControls"]).Left &&
                clockBounds.Bottom <= Bounds(bingo["ProgressBar_Bingo"]).Top);
            Snapshot((WpfFrameworkElement)window.Content, Path.Combine(output, dark
                ? "song-comments-dark.png" : "song-comments-light.png"));
        }

        // Clicking Start during playback pauses the clip. The elapsed clock must keep advancing
        // while paused, and the second click resumes track 0.
        Click(start);
        string pausedClock = elapsed.Text;
        WaitUntil(() => elapsed.Text != pausedClock);
        check("Elapsed game time advances with the clip paused",
            audio.Paused && elapsed.Text != pausedClock);
        Click(start);
        WaitForPlayback(0);
        // Scrolling only takes effect after layout, so the test waits for the offset to move
        // before checking it.
        notes.ScrollToEnd();
        WaitUntil(() => notes.VerticalOffset > 0);
        check("Long song comments can be scrolled", notes.VerticalOffset > 0);

        // With autoplay on, cutting 30 seconds from the 15-second clip ends it, so play moves to
        // track 1. The new comment must be long enough to scroll and must start at the top.
        autoPlay.IsChecked = true;
        audio.AdjustClipSeconds(-30);
        WaitForPlayback(1);
        WaitUntil(() => notes.VerticalOffset == 0);
        check("Autoplay replaces the comments and scrolls to the top",
            notes.Text.ReplaceLineEndings() == longComment && notes.VerticalOffset == 0 &&
            notes.ExtentHeight > notes.ViewportHeight);
        // With autoplay off, the clip is cut short and the test waits for audio to become idle, so
        // that the Start click is a manual advance to the next track.
        autoPlay.IsChecked = false;
        audio.AdjustClipSeconds(-30);
        WaitUntil(() => !audio.Busy);
        Click(start);
        WaitForPlayback(2);
        check("Manual advance clears untagged comments and updates history",
            notes.Text == "" && history.Text.Contains("Untagged song"));

        audio.AdjustClipSeconds(-30);
        WaitUntil(() => !audio.Busy);
        Click(start);
        WaitForPlayback(3);
        // The MP4's comment must show on the host, while an audience "video" command for the same
        // track is still sent.
        check("Tagged MP4 shows host comments and preserves audience video",
            notes.Text == "Private notes for the music video" && audio.VideoSource != null &&
            messages.Any(message => message.Contains("Music video") && message.Contains("\"Command\":\"video\"")));
        // The latest video command must carry the host's frame channel and title, with an empty
        // Path, so the audience display renders frames from the host rather than opening the file.
        var videoMessage = messages.Select(message => JsonSerializer.Deserialize<AudienceMessage>(message))
            .Last(message => message?.Command == "video")!;
        check("Jukebox MP4 audience receives the host frame channel without a media file",
            audio.VideoChannel != null && videoMessage.VideoChannel == audio.VideoChannel &&
            videoMessage.Path.Length == 0 && videoMessage.Title == "Music video");

        // Makes up to four attempts. Each attempt waits until playback reaches attempt × 0.5
        // seconds (or stops), asks the audience display for a snapshot, and waits for that
        // message's sequence number to be acknowledged.
        string audienceSnapshot = Path.Combine(output, "song-comments-audience-video.png");
        bool videoFrame = false;
        for (int attempt = 1; attempt <= 4 && !videoFrame; attempt++)
        {
            WaitUntil(() => !audio.Playing || audio.Position >= attempt * 0.5);
            long sequence = audience.Send(new AudienceMessage { Command = "snapshot", Path = audienceSnapshot });
            WaitUntil(() => audience.Acknowledged >= sequence);
            // WaitUntil does not throw on timeout, so a missing acknowledgement or snapshot file
            // ends the attempts here.
            if (audience.Acknowledged < sequence || !File.Exists(audienceSnapshot)) break;
            using (var stream = File.OpenRead(audienceSnapshot))
            {
                var frame = new FormatConvertedBitmap(
                    BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad),
                    PixelFormats.Bgra32, null, 0);
                // One row at a third of the image height is copied as BGRA, where byte offset 1 in
                // each pixel is green. For example, a 640-pixel row is 2560 bytes holding 640
                // green values, and the frame passes when at least 50 of them exceed 180.
                byte[] row = new byte[frame.PixelWidth * 4];
                frame.CopyPixels(new Int32Rect(0, frame.PixelHeight / 3, frame.PixelWidth, 1), row, row.Length, 0);
                videoFrame = row.Where((value, i) => i % 4 == 1 && value > 180).Take(50).Count() == 50;
            }
        }
        check("The separate audience display renders an actual video frame", videoFrame);
        // Every title must appear in the history, but no comment text may appear in the history or
        // in any audience message.
        check("Comments stay out of played history and audience traffic",
            history.Text == window.Game.Log && tracks.All(t => history.Text.Contains(t.Title)) &&
            !history.Text.Contains("Host trivia") &&
            !history.Text.Contains("Private notes for the next song") &&
            !history.Text.Contains("Private notes for the music video") &&
            messages.All(message => !message.Contains("Host trivia") &&
                !message.Contains("Private notes for the next song") &&
                !message.Contains("Private notes for the music video")));

        // Quitting an unfinished game prompts "Game not finished", which is answered with dialog
        // item 6.
        WithNativeAnswer("Game not finished", 6, () => Click(quit));
        check("Track changes leave the round start intact", window.Game.RoundStartedUtc == roundStartedUtc);
        check("Quitting clears comments and resets the elapsed display",
            notes.Text == "" && elapsed.Text == "00:00");
        tabs.SelectedItem = gameTab;
        // Recovery is triggered by a right-button release on Start, which prompts "Recover game".
        // The saved track 3 and its comment must come back, along with the original round start.
        WithNativeAnswer("Recover game", 7, () => start.RaiseEvent(
            new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right) {
                RoutedEvent = UIElement.MouseRightButtonUpEvent }));
        check("Recovery restores the saved current track's comment",
            notes.Text == "Private notes for the music video" && window.Game.Current == 3);
        check("Recovery restores the elapsed game clock",
            window.Game.RoundStartedUtc == roundStartedUtc && elapsed.Text != "00:00:00");
        WithNativeAnswer("Game not finished", 6, () => Click(quit));

        tabs.SelectedItem = gameTab;
        mode.SelectedItem = "Progressive Play";
        window.UpdateLayout();
        // The button is searched for among the grids next to the notes box; Single throws unless
        // exactly one button has this caption.
        var choosePatterns = ((Grid)notes.Parent).Children.OfType<Grid>()
            .SelectMany(g => g.Children.OfType<StackPanel>())
            .SelectMany(panel => panel.Children.OfType<Button>())
            .Single(button => Equals(button.Content, "Choose Progressive Patterns"));
        check("Progressive Play setup remains below the comments",
            choosePatterns.IsVisible && Bounds(notes).Bottom <= Bounds(choosePatterns).Top && choosePatterns.IsEnabled);
        bool planOpened = false;
        // While the click is handled, a 50 ms dispatcher timer looks for the owned "Progressive
        // Play Patterns" window, records that it opened, and closes it. The finally block stops
        // the timer in either case.
        var planCloser = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        planCloser.Tick += (_, _) =>
        {
            var plan = window.OwnedWindows.OfType<Window>().FirstOrDefault(w => w.Title == "Progressive Play Patterns");
            if (plan == null) return;
            planOpened = true;
            plan.Close();
        };
        planCloser.Start();
        try { Click(choosePatterns); }
        finally { planCloser.Stop(); }
        check("The Progressive Play pattern-order dialog opens", planOpened);

        WithNativeAnswer("Choose play mode", 7, () => Click(start));
        // A new game must get a round start later than the first game's and show a reset hh:mm:ss
        // clock before any track plays.
        WaitUntil(() => window.Game.RoundStartedUtc > roundStartedUtc);
        check("A new game stays clear until its first track starts",
            window.Game.Current == -1 && notes.Text == "");
        check("A new game starts a fresh elapsed clock",
            window.Game.RoundStartedUtc > roundStartedUtc && elapsed.Text == "00:00:00");
        check("Playback leaves all tested media files byte-for-byte unchanged",
            mediaHashes.SequenceEqual(tracks.Select(t => Hash(t.Path))));
        }
        finally
        {
        window.Close();
        }

        // Maps an element's rendered box into the window content's coordinates, so controls in
        // different panels can be compared directly.
        WpfRect Bounds(WpfFrameworkElement element) =>
            element.TransformToAncestor((WpfFrameworkElement)window.Content)
                .TransformBounds(new WpfRect(element.RenderSize));

        // Copies the MP3 or MP4 fixture into the media folder, named after the title. It writes
        // artist, title and comment (null leaves it unset) with TagLib, then returns the track as
        // MediaCatalog reads it back.
        JukeboxBingo.Core.Track Tagged(string title, string extension, string? comment)
        {
            string source = Path.Combine(fixtures, extension == ".mp3" ? "fixture-audio.mp3" : "fixture-video.mp4");
            string destination = Path.Combine(media, title + extension);
            File.Copy(source, destination, true);
            using (var file = TagLib.File.Create(destination))
            {
                file.Tag.Performers = ["Test Artist"];
                file.Tag.Title = title;
                file.Tag.Comment = comment;
                file.Save();
            }
            return MediaCatalog.Read(destination, true);
        }
    }

    /// <summary>
    /// Raises Click directly without mouse input; the handlers run before this returns.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(
        new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Hex SHA-256 of the whole file contents, used to detect any change to a media file.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Draws the view through a VisualBrush into a separate visual, so the image starts at the
    /// view's own origin whatever its position in its parent. The size is rounded up to whole
    /// pixels at 96 DPI.
    /// </summary>
    private static void Snapshot(WpfFrameworkElement view, string path)
    {
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(view.ActualWidth), (int)Math.Ceiling(view.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(new VisualBrush(view), null,
                new WpfRect(view.RenderSize));
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Returns at once if the condition already holds. Otherwise it runs a nested dispatcher loop,
    /// checking every 30 ms, until the condition holds or 8 seconds pass. It never throws on
    /// timeout, so callers test the condition again afterwards.
    /// </summary>
    private static void WaitUntil(Func<bool> ready)
    {
        if (ready()) return;
        var frame = new DispatcherFrame();
        var timeout = DateTime.UtcNow.AddSeconds(8);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        timer.Tick += (_, _) =>
        {
            if (ready() || DateTime.UtcNow >= timeout) frame.Continue = false;
        };
        timer.Start();
        try { Dispatcher.PushFrame(frame); }
        finally { timer.Stop(); }
    }

    /// <summary>
    /// The UI thread's id is taken here because the timer callback runs on a pool thread. Every 50
    /// ms that thread looks for a window on the UI thread whose caption matches exactly, within the
    /// 120-character buffer, and posts a click to the given dialog item. PostMessage does not wait,
    /// so the pool thread is never blocked by the modal prompt. answered is set only when a post
    /// succeeds, and the method throws if the action finishes without any prompt being answered.
    /// </summary>
    private static void WithNativeAnswer(string caption, int buttonId, Action action)
    {
        bool answered = false;
        uint thread = GetCurrentThreadId();
        using var opener = new Timer(_ => EnumThreadWindows(thread, (window, _) =>
        {
            var text = new StringBuilder(120);
            GetWindowText(window, text, text.Capacity);
            if (text.ToString() != caption) return true;
            var button = GetDlgItem(window, buttonId);
            if (button != IntPtr.Zero && !Volatile.Read(ref answered))
                Volatile.Write(ref answered, PostMessage(button, 245 /*BM_CLICK*/, IntPtr.Zero, IntPtr.Zero));
            // The enumeration stops at the first window with a matching caption, even if it has no
            // such button.
            return false;
        }, IntPtr.Zero), null, 50, 50);
        action();
        if (!Volatile.Read(ref answered))
            throw new InvalidOperationException("The expected prompt did not open: " + caption);
    }
}
