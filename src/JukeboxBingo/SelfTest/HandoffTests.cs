using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

// Focused smoke checks that can run from the portable executable. They avoid
// clicking through Settings by creating an already-cut card file directly.
internal static class HandoffTests
{
    /// <summary>
    /// Runs on the dispatcher thread, because Wait pumps dispatcher frames; every result is
    /// reported through check and fixtures are written under output/handoff.
    /// </summary>
    public static void Run(string output, Action<string, bool> check)
    {
        var dir = Path.Combine(output, "handoff");
        Directory.CreateDirectory(dir);
        // All nine tracks share an artist name with a literal '+', so the DAT round trip must keep
        // that character inside cell captions.
        var tracks = Enumerable.Range(1, 9).Select(n => new Track(
            Path.Combine(dir, $"{n}.mp3"), "Florence + The Machine", $"Song {n}", 180)).ToList();
        var cut = CardSet.Create(tracks, 3, 2, 3, false, "Artist + Title", null);
        var file = Path.Combine(dir, "plus.dat");
        cut.Save(file);
        var read = CardSet.Load(file);
        check("Literal plus signs and caption line breaks survive DAT round trip", read.Cells.SequenceEqual(cut.Cells));
        // "3.2" is read as set.card per the check labels: it must give card 2, while "4.2" names
        // another set and must throw.
        check("Music verification accepts set.card", NumberVerification.CardNumber(read, "3.2") == 2);
        var wrong = false;
        try { NumberVerification.CardNumber(read, "4.2"); }
        catch (InvalidOperationException) { wrong = true; }
        check("Music verification rejects a different set number", wrong);
        check("Verified media paths are distinct across cards",
            MediaCatalog.CardPaths(read).ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(tracks.Select(t => t.Path)));

        var game = new GameState();
        // Normalize is expected to drop the null entry (3 to 2 tracks), clamp Current 99 to the
        // last index 1, and turn the null collections back into empty ones.
        game.Tracks = new List<Track?> { tracks[0], null, tracks[1] };
        game.Current = 99;
        game.Played = null!;
        game.Claims = null!;
        game.Custom = null!;
        game.Normalize();
        check("Recovered positions remain aligned after invalid paths are removed",
            game.Tracks.Count == 2 && game.Current == 1 && game.Played.Count == 0);
        // One played path and one claim are recorded before Advance: the claim must be cleared
        // while the played path stays.
        ProgressivePlay.Start(game, new[] { "4 Corners", "Blackout" });
        game.Played.Add(tracks[0].Path);
        game.Claims["1"] = 1;
        ProgressivePlay.Advance(game, null);
        check("A new progressive pattern resets invalid calls and retains played media",
            game.Claims.Count == 0 && game.Played.Count == 1 && game.Pattern == "Blackout");

        // Partner display privacy: only rendered calls and selected display
        // choices are encoded; playlists, slides and folders remain host-only.
        var audienceMessage = new AudienceMessage { Settings = new Settings
        {
            Playlist = new List<string> { "PRIVATE-PLAYLIST" },
            Slides = new List<string> { "PRIVATE-SLIDES" },
            MarkNumberPattern = true,
            SlideBackground = "Navy",
        } };
        // The PRIVATE markers come only from Playlist and Slides, so any occurrence in the wire
        // text means host lists leaked.
        var wire = audienceMessage.ToWireJson();
        var withoutMedia = JsonSerializer.Deserialize<AudienceMessage>(wire)!;
        check("Audience messages include display settings and omit host media lists",
            !wire.Contains("PRIVATE") && withoutMedia.Settings.MarkNumberPattern && withoutMedia.Settings.SlideBackground == "Navy");
        // The secondary monitor is listed first, so number 0 must still pick the primary rather
        // than list order.
        var primary = new MonitorBounds(0, 0, 100, 100, true);
        var secondary = new MonitorBounds(-100, 0, 0, 100, false);
        check("Audience monitor numbers follow primary status",
            Monitors.ForNumber(new[] { secondary, primary }, 0) == primary
            && Monitors.ForNumber(new[] { secondary, primary }, 1) == secondary);

        // Custom Bingo sessions persist through the same store used by
        // normal and theme configuration rather than a separate assumed path.
        var store = new Store(Path.Combine(dir, "store"));
        store.Save("settings",
            new Settings { NumberPattern = "Letter B", MarkNumberPattern = true, VoiceCalls = false });
        // With calls 1 and 25 saved and numbers above 60 excluded by the check, 60 - 2 = 58
        // numbers must remain.
        store.Save("numbered-calls", new[] { 1, 25 });
        var recovered = new MainWindow(store.Folder);
        var remaining = Field<List<int>>(recovered, "remainingNumbers");
        check("Recovered numbered bingo respects unused columns",
            remaining.Count == 58 && remaining.All(n => n <= 60 && n != 1 && n != 25));

        // Failure safety: a listed but undecodable track must not advance the
        // game. The subsequent valid fixture proves the player is actually
        // able to play the cut path.
        var bad = Path.Combine(dir, "bad.mp3");
        File.WriteAllText(bad, "unplayable");
        // The short fixture is expected in the parent folder of output, not in the handoff folder.
        var good = Path.Combine(Path.GetDirectoryName(output)!, "fixture-audio.mp3");
        recovered.Game = new GameState { Tracks = new List<Track?> { new Track(bad, "Bad", "File", 0), new Track(good, "Good", "File", 0) }, Pattern = "Blackout", GridSize = 3 };
        // Marks the game as loaded without the UI load flow, so the Start button acts on this
        // injected game.
        typeof(MainWindow).GetField("gameLoaded", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(recovered, true);
        var controls = recovered.LegacyPages["Jukebox Bingo"].Elements;
        ((ComboBox)controls["grid_cells"]).SelectedIndex = 1;
        var startButton = (Button)controls["Start_Next_Bingo"];
        var audio = Field<Audio>(recovered, "gameAudio");
        // The first press selects the song. Repeated presses while the decoder
        // is busy are deliberate presentation controls, not a request to start a
        // second song.
        Click(startButton);
        // The second press lands while the first open is still pending.
        Click(startButton);
        check("Double-click during media open pauses the same pending song",
            audio.IsOpening && audio.Paused && recovered.Game.Current == -1 && recovered.Game.Played.Count == 0);
        // Gives the bad file up to 17 s to fail before the state is checked.
        Wait(() => !audio.IsOpening, TimeSpan.FromSeconds(17));
        check("A media failure never increments the song or claim state",
            !audio.Busy && recovered.Game.Current == -1 && recovered.Game.Played.Count == 0 && recovered.Game.Log.Length == 0);

        // After the bad track is removed, the same public command plays the
        // short fixture through the production path.
        recovered.Game.Tracks.RemoveAt(0);
        // After RemoveAt(0) the good track sits at index 0, so a successful press must set Current
        // to 0.
        Click(startButton);
        Wait(() => recovered.Game.Current == 0, TimeSpan.FromSeconds(5));
        check("Successful playback records the track exactly once",
            recovered.Game.Played.SetEquals(new[] { good }) && recovered.Game.Log.Split("Song 1 of 1").Length == 2);

        // The clip seek bar must operate over the cue/clip region that the
        // host displays, while the reported position remains relative to the
        // whole media.
        audio.Stop();
        // With StartPercent 25 and ClipSeconds 2, Seek(0.5) is halfway through the 2 s clip, so
        // Progress should report about 1.0 s. Position, measured over the whole media, must move
        // at least 0.7 s past the paused start.
        audio.Play(good, new Settings { Volume = 0, StartPercent = 25, ClipSeconds = 2 }, true);
        Wait(() => audio.Playing, TimeSpan.FromSeconds(5));
        audio.Pause();
        var start = audio.Position;
        double seekPos = -1;
        // Subscribed after Pause, so the recorded value comes from the seek.
        audio.Progress += (pos, _dur) => seekPos = pos;
        audio.Seek(0.5);
        check("The clip seek bar uses the cue and clip duration",
            Math.Abs(seekPos - 1.0) < 0.15 && audio.Position >= start + 0.7);

        // Display validation must exercise the shipped production renderer,
        // not a QA-only scene. Both the host preview and audience presenter
        // show a shipped GIF.
        recovered.Close();
        // First() throws when no GIF ships under pre-game_slides, which ends the run.
        var animated = Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "pre-game_slides"), "*.gif", SearchOption.AllDirectories).First();
        var image = new System.Windows.Controls.Image();
        using var slide = new SlideshowImage(image);
        slide.Open(animated);
        var before = PixelHash(image);
        var advanced = Wait(() => PixelHash(image) != before, TimeSpan.FromSeconds(3));
        slide.Pause();
        var paused = PixelHash(image);
        // No frame may change during this 400 ms paused window.
        var movedWhilePaused = Wait(() => PixelHash(image) != paused, TimeSpan.FromMilliseconds(400));
        slide.Resume();
        var resumed = Wait(() => PixelHash(image) != paused, TimeSpan.FromSeconds(3));
        check("A shipped GIF advances, pauses and resumes in the host renderer", advanced && !movedWhilePaused && resumed);

        var audience = new AudienceWindow();
        audience.Image(animated, new Settings { SlideBackground = "Navy" });
        var presentation = (System.Windows.Controls.Image)typeof(AudienceWindow).GetField("picture", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(audience)!;
        var presented = PixelHash(presentation);
        check("The audience renderer animates the shipped GIF on the selected background",
            Wait(() => PixelHash(presentation) != presented, TimeSpan.FromSeconds(3)) && audience.Background.ToString() == "#FF000080");
        audience.Close();

        var pdf = Path.Combine(dir, "async.pdf");
        var completed = 0;
        // Progress<int> posts to the context captured here, so completed only updates while Wait
        // pumps the dispatcher.
        var job = CardPdf.SaveAsync(Cards.Document(read, new Settings(), false), pdf, new System.Progress<int>(page => completed = page));
        Wait(() => job.IsCompleted && completed == 1, TimeSpan.FromSeconds(20));
        check("PDF renders on WPF and reports completed pages during export", job.IsCompletedSuccessfully && completed == 1 && File.ReadAllText(pdf).StartsWith("%PDF-1.4"));
    }

    private static T Field<T>(MainWindow window, string name)
        => (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

    // Raise WPF's standard click action directly while preserving the period
    // in which Audio.Busy is true. This exercises the host's production
    // command path without depending on synthetic pointer coordinates.
    private static void Click(System.Windows.Controls.Button button)
        => button.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

    /// <summary>
    /// Hashes about 30 evenly spaced rows and assumes 4 bytes per pixel. A 300 px tall image
    /// samples every 10th row; images under 30 px sample every row. Throws if Source is not a
    /// BitmapSource.
    /// </summary>
    private static int PixelHash(System.Windows.Controls.Image control)
    {
        var image = (BitmapSource)control.Source;
        var row = image.PixelWidth * 4;
        var pixels = new byte[row];
        var hash = new HashCode();
        for (var y = 0; y < image.PixelHeight; y += Math.Max(1, image.PixelHeight / 30))
        {
            image.CopyPixels(new System.Windows.Int32Rect(0, y, image.PixelWidth, 1), pixels, row, 0);
            hash.AddBytes(pixels);
        }
        return hash.ToHashCode();
    }

    private static bool Wait(Func<bool> ready, TimeSpan timeout)
    {
        // Dispatcher-owned GIF and media events rely on dispatcher time passing.
        // A blocking polling wait would stop the very loop being observed.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each pass pumps about 30 ms. The final ready() call is returned, so a success that
        // arrives exactly at the timeout still counts.
        while (!ready() && sw.Elapsed < timeout)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        return ready();
    }
}
