/*
 * Drives a real main window through a scripted slideshow of one MP4 clip and one PNG still, and
 * checks out-of-process video playback, pause and resume, the clock overlay's pixels, zero-second
 * holds, loop wrapping and stop cleanup. Run reports each result through a caller-supplied
 * callback, and RunReport supplies one that records results and throws on the first failure.
 * Private window state is read by reflection through Field. Pump keeps the dispatcher running
 * while the test waits. Each stage starts from the state the previous stage left, so the steps
 * must stay in this order.
 */
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

// Verifies the separate silent decoder and the unchanged selected-slide UI.
internal static class SlideshowMp4Tests
{
    /// <summary>
    /// Matches private and other non-public instance fields; a static or public field would not be
    /// found.
    /// </summary>
    private const System.Reflection.BindingFlags Fields =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    /// <summary>
    /// Looks the field up on the runtime type of source; an unknown name makes the null-forgiving
    /// dereference throw, and a null value throws when T is a value type such as bool.
    /// </summary>
    private static T Field<T>(object source, string name) =>
        (T)source.GetType().GetField(name, Fields)!.GetValue(source)!;

    /// <summary>
    /// The callback throws on the first failed check, so the JSON file is written, with its literal
    /// passed flag set to true, just when every check passed.
    /// </summary>
    public static void RunReport(string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<object>();
        // Each recorded entry serializes as an object with name and passed properties, and the
        // list length serializes as Count.
        Run(output, (name, passed) =>
        {
            checks.Add(new { name, passed });
            if (!passed) throw new InvalidOperationException(name);
        });
        File.WriteAllText(Path.Combine(output, "slideshow-mp4.json"),
            System.Text.Json.JsonSerializer.Serialize(new { passed = true, checks.Count, checks }));
    }

    /// <summary>
    /// The fixture video is read from the parent directory of output, not from output itself.
    /// </summary>
    public static void Run(string output, Action<string, bool> check)
    {
        string folder = Path.Combine(output, "mixed-slides"); Directory.CreateDirectory(folder);
        // The uppercase .MP4 extension exercises case-insensitive matching, and the numeric
        // prefixes fix the folder order as clip, then still.
        string clip = Path.Combine(folder, "01-clip.MP4"), still = Path.Combine(folder, "02-still.png");
        File.Copy(Path.Combine(Path.GetDirectoryName(output)!, "fixture-video.mp4"), clip, true);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "a_main_logo_stacked.png"), still, true);
        // A non-slide file must be left out, since the listing check expects exactly the two slide
        // paths.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "Not a slide");
        // Settings are saved before the window is built so that it loads them; the one-second
        // still interval is shorter than the clip, which the later cut-off check relies on.
        string settingsPath = Path.Combine(output, "slideshow-settings"); var store = new Store(settingsPath);
        store.Save("settings", new Settings
        {
            SlideFolder = folder, SlideSeconds = 1, Monitor = 0, ClockBackground = "#102030", ClockForeground = "#FFE600"
        });
        var host = new MainWindow(settingsPath);
        try
        {
            var controls = host.LegacyPages["SlideShow"].Elements;
            var available = (System.Windows.Controls.ListBox)controls["SlideShowFolderListBox"];
            var selected = (System.Windows.Controls.ListBox)controls["SlideShowSelectedListBox"];
            var preview = (System.Windows.Controls.Image)controls["slideshow_preview_image"];
            var delay = (System.Windows.Controls.TextBox)controls["slideshow_inputtime"];
            // The still-slide timer; its IsEnabled tells whether a timed advance is pending.
            var timer = Field<System.Windows.Threading.DispatcherTimer>(host, "slideTimer");
            check("Slideshow folder lists uppercase MP4 alongside PNG",
                available.Items.Cast<string>().SequenceEqual([clip, still]));

            // The unchanged Add All command preserves the mixed playlist exactly in folder order.
            available.ContextMenu!
                .Items.OfType<System.Windows.Controls.MenuItem>().Single(item => Equals(item.Header, "Add All"))
                .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
            check("Existing Add All adds the mixed playlist in order",
                host.Settings.Slides.SequenceEqual([clip, still]));

            // Raising ClickEvent directly runs the button's handlers synchronously, with no real
            // input needed.
            void Click(string name) => ((System.Windows.Controls.Button)controls[name])
                .RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Polls every 0.06 s while pumping the dispatcher, then reports ready() once more, so
            // a timeout is reported as a failed check rather than thrown here.
            void Wait(string name, Func<bool> ready, int seconds = 12)
            {
                DateTime stop = DateTime.UtcNow.AddSeconds(seconds);
                while (!ready() && DateTime.UtcNow < stop) Pump(0.06);
                check(name, ready());
            }
            // Send returns a generation number; the snapshot counts as done once the acknowledged
            // generation reaches it and the file exists.
            string Snapshot(string name)
            {
                AudienceClient client = Field<AudienceClient>(host, "audience");
                string path = Path.Combine(output, name);
                long generation = client.Send(new AudienceMessage { Command = "snapshot", Path = path });
                Wait($"Audience rendered {name}", () => client.Acknowledged >= generation && File.Exists(path));
                return path;
            }

            Click("slideshow_start");
            Wait("The isolated decoder supplies an actual MP4 frame",
                () => Field<IsolatedSlideVideo>(host, "slideVideo")?.Image is System.Windows.Media.Imaging.WriteableBitmap
                    && preview.Source is System.Windows.Media.Imaging.WriteableBitmap);
            var player = Field<IsolatedSlideVideo>(host, "slideVideo");
            // A worker id that differs from this process id shows the decoder runs in another
            // process.
            check("Slideshow playback uses a separate silent decoder", player.WorkerId > 0 && player.WorkerId != Environment.ProcessId);
            // This wait also ends if the slide changed early; the following check tells the two
            // cases apart.
            Wait("MP4 outlasts the one-second still interval", () => player.Position > 1.05 || Field<string>(host, "activeSlidePath") != clip);
            check("MP4 is not cut off by still interval",
                Field<string>(host, "activeSlidePath") == clip && !timer.IsEnabled && Field<IsolatedSlideVideo>(host, "slideVideo") == player);

            // The first pump lets the pause take effect before the position is sampled; over the
            // next 0.3 s the position may drift by less than 0.15 s.
            Click("slideshow_pause");
            Pump(.25);
            double pausedAt = player.Position;
            Pump(.3);
            check("Pause holds the active MP4 position",
                Field<string>(host, "activeSlidePath") == clip && Math.Abs(player.Position - pausedAt) < 0.15);

            // The full-width clock stays beneath the MP4 on the audience screen.
            var clock = (System.Windows.Controls.TextBox)controls["slide_clock_DateTimePicker"];
            // A target two minutes ahead keeps the countdown running during the snapshot.
            clock.Text = DateTime.Now.AddMinutes(2).ToString("yyyy-MM-dd HH:mm:ss");
            ((System.Windows.Controls.TextBox)controls["slide_clock_game"]).Text = "Jukebox Bingo";
            Click("slide_clock_start");
            var clockFrame = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                Ui.Bitmap(Snapshot("mp4-with-clock.png")), System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var clockLowerEdge = new byte[4];
            // Reads one pixel at x = 2, two rows above the bottom; Bgra32 stores blue, green, red,
            // alpha, so the #102030 clock background reads as 0x30, 0x20, 0x10.
            clockFrame.CopyPixels(new System.Windows.Int32Rect(2, clockFrame.PixelHeight - 2, 1, 1), clockLowerEdge, 4, 0);
            check("Full-width clock remains beneath the MP4", clockLowerEdge[0] == 0x30 && clockLowerEdge[1] == 0x20 && clockLowerEdge[2] == 0x10);
            // Covers the top half of the frame at 4 bytes per pixel; a 1920×1080 frame gives 1920
            // × 540 × 4 = 4,147,200 bytes.
            var videoTop = new byte[clockFrame.PixelWidth * (clockFrame.PixelHeight / 2) * 4];
            clockFrame.CopyPixels(new System.Windows.Int32Rect(0, 0, clockFrame.PixelWidth, clockFrame.PixelHeight / 2),
                videoTop, clockFrame.PixelWidth * 4, 0);
            // Skips alpha bytes (index % 4 == 3) and counts colour bytes above 40; Take(1001)
            // stops the scan once enough bright values are found.
            check("Separate audience shows actual video pixels above the clock",
                videoTop.Where((value, index) => index % 4 != 3 && value > 40).Take(1001).Count() > 1000);

            // Pause/Resume must not restart or spawn another decoder for the existing item.
            Click("slideshow_start");
            // Reference equality with the decoder captured earlier proves no new decoder was
            // created.
            check("Start resumes the same decoder", Field<IsolatedSlideVideo>(host, "slideVideo") == player);
            Wait("Automatic slideshow advances to PNG at natural MP4 end",
                () => Field<string>(host, "activeSlidePath") == still && Field<IsolatedSlideVideo>(host, "slideVideo") == null
                    && preview.Source is System.Windows.Media.Imaging.BitmapImage);
            Click("slideshow_stop");
            // Stop must also hide the audience window, not just halt playback.
            check("Stop closes the slideshow and releases the decoder",
                !timer.IsEnabled && Field<IsolatedSlideVideo>(host, "slideVideo") == null
                    && !Field<AudienceClient>(host, "audience").IsVisible);

            // With a zero hold, the finished MP4's last frame stays until a manual advance.
            delay.Text = "0";
            // Starts from the clip, with a zero-second hold entered just above.
            selected.SelectedIndex = 0;
            Click("slideshow_start");
            Wait("Manual MP4 plays through to its end", () => Field<bool>(host, "slideVideoEnded"));
            // Keeping the same bitmap object for 0.45 s shows that no new frame arrived and no
            // timed advance happened.
            var finalFrame = preview.Source;
            Pump(.45);
            check("Zero seconds holds the final frame for manual advance",
                Field<string>(host, "activeSlidePath") == clip && finalFrame is System.Windows.Media.Imaging.WriteableBitmap
                    && finalFrame == preview.Source && !timer.IsEnabled);
            Click("slideshow_next");
            Wait("Next replaces a completed MP4 with the still",
                () => Field<string>(host, "activeSlidePath") == still && Field<IsolatedSlideVideo>(host, "slideVideo") == null
                    && preview.Source is System.Windows.Media.Imaging.BitmapImage);

            // Loop Slides wraps from the final PNG back to the leading MP4.
            var loop = (System.Windows.Controls.CheckBox)controls["loop_slides"];
            loop.IsChecked = true;
            Click("slideshow_next");
            Wait("Loop wraps from the last still to the first MP4",
                () => Field<string>(host, "activeSlidePath") == clip && Field<IsolatedSlideVideo>(host, "slideVideo") is not null);
            // Captured before Stop, because Stop clears the slideVideo field.
            string activeChannel = Field<IsolatedSlideVideo>(host, "slideVideo").Channel;
            Click("slideshow_stop");
            // Stop comes right after the wrap, while the decoder may still be starting, and the
            // named shared-memory channel must then disappear.
            Wait("Stopping during video startup releases the shared frame channel",
                () => !ChannelExists(activeChannel));
            check("Cancelled clip does not reopen after Stop",
                Field<IsolatedSlideVideo>(host, "slideVideo") == null && Field<string>(host, "activeSlidePath") == null
                    && !timer.IsEnabled);

            // Five-second bound on waits that include opening the clip.
            const int OpenHold = 5;
            loop.IsChecked = false;
            delay.Text = "1";
            // Index 1 is the last item, the still; Loop is checked only after Start to test a
            // change in the middle of a pass.
            selected.SelectedIndex = 1;
            Click("slideshow_start");
            loop.IsChecked = true;
            Wait("Checking Loop Slides during the final timed still automatically wraps to the first MP4",
                () => Field<string>(host, "activeSlidePath") == clip && Field<IsolatedSlideVideo>(host, "slideVideo") is not null, OpenHold);
            Wait("Looped MP4 advances back to the final still",
                () => Field<string>(host, "activeSlidePath") == still && timer.IsEnabled);
            Wait("The slideshow wraps again on the next pass",
                () => Field<string>(host, "activeSlidePath") == clip && Field<IsolatedSlideVideo>(host, "slideVideo") is not null, OpenHold);
            loop.IsChecked = false;
            // With Loop off during the clip, the pass ends on the still, with automatic advance
            // cleared and no timer running.
            Wait("Unchecking Loop Slides during playback finishes the current pass",
                () => Field<string>(host, "activeSlidePath") == still
                    && !Field<bool>(host, "slideAutoAdvance"), 12);
            check("The final still stays visible after looping is turned off",
                preview.Source is System.Windows.Media.Imaging.BitmapImage && !timer.IsEnabled);
            Click("slideshow_stop");

            // Reversing the playlist puts the MP4 last, so its natural end wraps back to the still.
            host.Settings.Slides.Reverse();
            selected.Items.Refresh();
            selected.SelectedIndex = 1;
            loop.IsChecked = true;
            Click("slideshow_start");
            // The timer is enabled again because the still it wraps to is timed.
            Wait("Loop Slides wraps a final MP4 at its natural end",
                () => Field<string>(host, "activeSlidePath") == still && Field<IsolatedSlideVideo>(host, "slideVideo") == null && timer.IsEnabled);
            Click("slideshow_stop");
        }
        finally
        {
            host.Close();
        }
    }

    /// <summary>
    /// Opens the mapping by name for reading; FileNotFoundException means no mapping has that name,
    /// while any other exception propagates.
    /// </summary>
    private static bool ChannelExists(string channel)
    {
        try
        {
            using var mapping = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(
                channel, System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
            return true;
        }
        catch (FileNotFoundException) { return false; }
    }

    /// <summary>
    /// Runs a nested dispatcher frame until a one-shot timer fires, so the UI thread keeps handling
    /// events while the caller blocks.
    /// </summary>
    private static void Pump(double seconds)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }
}
