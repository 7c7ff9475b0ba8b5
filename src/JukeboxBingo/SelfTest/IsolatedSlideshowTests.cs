/*
 * Runs an end-to-end self-test of video slides that are decoded in a separate worker process,
 * driving that worker both directly and through the main window, and records pass/fail checks with
 * memory and frame measurements. RunReport plays every clip twice while a silent looping MP3 runs.
 * It then tries pause and resume, a corrupt file, a missing helper, and killed or suspended
 * workers, before TestHost runs the windowed slideshow scenarios. The local Check helper records
 * each result and throws on the first failure, and the finally block always writes
 * isolated-slideshow.json with whatever was gathered. Each started worker is remembered by id and
 * start time so the end of the run can confirm none is still alive.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

static class IsolatedSlideshowTests
{
    /// <summary>
    /// Private instance members, used to reach MainWindow state that has no public accessor.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Suspends every thread of the target process without ending it, which is how a stalled
    /// decoder is simulated; the NTSTATUS result is zero on success.
    /// </summary>
    [DllImport("ntdll.dll")] static extern int NtSuspendProcess(nint process);

    /// <summary>
    /// A misspelled or renamed field makes GetField return null and the call fails with a
    /// NullReferenceException instead of yielding a default.
    /// </summary>
    static T Field<T>(object source, string name) =>
        (T)source.GetType().GetField(name, Hidden)!.GetValue(source)!;
    static void Invoke(object source, string method, params object[] args) =>
        source.GetType().GetMethod(method, Hidden)!.Invoke(source, args);

    /// <summary>
    /// The fixture MP3 is read from the parent of output, so output must have a parent directory.
    /// </summary>
    public static async Task RunReport(string output, string mediaFolder)
    {
        Directory.CreateDirectory(output);
        var checks = new List<object>();
        var measurements = new List<object>();
        // Start time is kept beside the id because an id can be reused once a process exits; both
        // must match for a process to count as the same worker.
        var owned = new List<(int Id, DateTime Started)>();
        long peakHost = 0, peakWorker = 0;
        double largestUiGap = 0;
        bool finished = false;
        var heartbeatWatch = Stopwatch.StartNew();
        // Each 25 ms tick stores the time since the previous tick, so a UI thread blocked for 400
        // ms shows up as a gap of about 400 ms.
        var heartbeat = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(25) };
        heartbeat.Tick += (_, _) =>
        {
            largestUiGap = Math.Max(largestUiGap, heartbeatWatch.Elapsed.TotalMilliseconds);
            heartbeatWatch.Restart();
        };

        // Throwing on failure stops the run at the first failed check, so finished stays false and
        // the report is still written by the finally block.
        void Check(string name, bool pass)
        {
            checks.Add(new { name, passed = pass });
            Console.WriteLine((pass ? "PASS " : "FAIL ") + name);
            if (!pass) throw new InvalidOperationException(name);
        }
        // Polls every 25 ms until the condition holds or the time runs out, then evaluates the
        // condition once more to decide the result.
        async Task Until(Func<bool> condition, double seconds, string name)
        {
            var time = Stopwatch.StartNew();
            while (!condition() && time.Elapsed.TotalSeconds < seconds) await Task.Delay(25);
            Check(name, condition());
        }
        // Workers that never reported a start time are not tracked, so the final retirement check
        // skips them.
        void Own(IsolatedSlideVideo video)
        {
            if (video.WorkerStartedUtc is { } started) owned.Add((video.WorkerId, started));
        }
        // Confirms the id still belongs to this worker, by start time and by executable path under
        // MediaRuntime, before the process is killed or suspended.
        Process Fault(IsolatedSlideVideo video)
        {
            var process = Process.GetProcessById(video.WorkerId);
            Check("Fault target is the owned production decoder",
                process.StartTime.ToUniversalTime() == video.WorkerStartedUtc &&
                Path.GetFullPath(process.MainModule!.FileName).Equals(
                    Path.Combine(AppContext.BaseDirectory, "MediaRuntime", "ffmpeg.exe"),
                    StringComparison.OrdinalIgnoreCase));
            return process;
        }

        // Sorting makes the playback order, and thus the measurement order, the same on every run.
        var clips = Directory.GetFiles(mediaFolder, "*.mp4").Order().ToArray();
        Check("All eleven field-test MP4 clips are available", clips.Length == 11);
        // Looping at volume zero keeps the audio player busy without sound, so the check after
        // each clip can see it is still playing.
        using var music = new Audio { Loop = true };
        music.Play(Path.Combine(Path.GetDirectoryName(output)!, "fixture-audio.mp3"),
            new Settings { Volume = 0 }, false);
        heartbeatWatch.Restart(); heartbeat.Start();
        try
        {
            for (var cycle = 0; cycle < 2; cycle++)
                foreach (var clip in clips)
                {
                    using var video = new IsolatedSlideVideo(output);
                    var ended = false;
                    string? error = null;
                    video.Ended += () => ended = true;
                    video.Failed += value => error = value;
                    var elapsed = Stopwatch.StartNew();
                    video.Open(clip); Own(video);
                    // A worker that shows no frame within 6 s throws TimeoutException here, which
                    // ends the run outside Check.
                    await video.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6));
                    video.UpdatePreview();
                    // Hash of the first frame; moving becomes true once any later sample differs
                    // from it.
                    int hash = PixelHash((BitmapSource)video.Image);
                    bool moving = false;
                    double firstFrameMs = elapsed.Elapsed.TotalMilliseconds;
                    video.Play();
                    using var decoder = Fault(video);
                    using var host = Process.GetCurrentProcess();
                    // Leaves the loop on natural end, on a reported error, or after 17 s,
                    // whichever comes first.
                    while (!ended && error == null && elapsed.Elapsed.TotalSeconds < 17)
                    {
                        await Task.Delay(150); video.UpdatePreview();
                        moving |= PixelHash((BitmapSource)video.Image) != hash;
                        // Refresh is needed because Process caches its counters from the previous
                        // read.
                        host.Refresh(); peakHost = Math.Max(peakHost, host.PrivateMemorySize64);
                        // The decoder may already have exited near the end of the clip, and its
                        // memory counters can't be read after that.
                        if (!decoder.HasExited)
                        {
                            decoder.Refresh();
                            peakWorker = Math.Max(peakWorker, decoder.PrivateMemorySize64);
                        }
                    }
                    // A pass needs a natural end, no error, a changing picture and at least 230
                    // presented frames.
                    Check($"Full MP4 pass {cycle + 1}: {Path.GetFileName(clip)}",
                        ended && error == null && moving && video.PresentedFrames >= 230);
                    // Bytes are divided by 1048576 to give MiB, e.g. 209715200 bytes becomes
                    // 200.0.
                    measurements.Add(new
                    {
                        pass = cycle + 1, media = Path.GetFileName(clip),
                        firstFrameMs, frames = video.PresentedFrames,
                        seconds = elapsed.Elapsed.TotalSeconds,
                        hostPrivateMb = host.PrivateMemorySize64 / 1048576.0
                    });
                    Check("Independent MP3 player continues through slide decoding", music.Busy);
                }

            // Pause and immediate resume using the exact production GUI/worker pair.
            {
                using var video = new IsolatedSlideVideo(output);
                string? error = null;
                video.Failed += value => error = value;
                video.Open(clips[0]); Own(video);
                await video.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6));
                video.Play(); await Task.Delay(300);
                video.Pause(); await Task.Delay(100);
                // The count is taken 100 ms after Pause so frames already in flight have landed
                // before the hold is measured.
                long held = video.PresentedFrames; int worker = video.WorkerId;
                await Task.Delay(4500);
                Check("Pause holds the video beyond the watchdog interval",
                    video.PresentedFrames == held && error == null);
                video.Play(); await Task.Delay(300);
                // An unchanged WorkerId shows that resume reused the existing process instead of
                // starting a new one.
                Check("Resume retains its worker and continues frames",
                    video.WorkerId == worker && video.PresentedFrames > held);
            }

            string broken = Path.Combine(output, "broken.mp4");
            // A plain text file with an MP4 extension, also reused later as the broken third slide
            // in TestHost.
            File.WriteAllText(broken, "not a media container");
            {
                using var video = new IsolatedSlideVideo(output);
                bool ioException = false;
                video.Open(broken); Own(video);
                // Only IOException counts as the expected failure; a timeout throws
                // TimeoutException, which isn't caught here.
                try { await video.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6)); }
                catch (IOException) { ioException = true; }
                Check("A corrupt MP4 fails without closing the host", ioException);
            }

            {
                // Pointing the helper path at a file that doesn't exist is expected to make Open
                // throw FileNotFoundException at once.
                using var video = new IsolatedSlideVideo(output,
                    Path.Combine(output, "missing-helper.exe"));
                bool missing = false;
                try { video.Open(clips[0]); }
                catch (FileNotFoundException) { missing = true; }
                Check("A missing runtime component produces a recoverable error", missing);
            }

            // Stalled and killed workers fail recoverably after the owned process
            // is faulted.
            foreach (bool stalled in new[] { false, true })
            {
                using var video = new IsolatedSlideVideo(output);
                string? error = null;
                video.Failed += value => error = value;
                video.Open(clips[0]); Own(video);
                await video.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6));
                video.Play(); await Task.Delay(250);
                using var process = Fault(video);
                if (stalled)
                    Check("The owned decoder can be deliberately stalled",
                        NtSuspendProcess(process.Handle) == 0);
                else process.Kill();
                // The killed case and the suspended case must each raise Failed within 7 s.
                await Until(() => error != null, 7,
                    stalled ? "A stalled decoder produces a bounded error"
                            : "A killed decoder produces a recoverable error");
                // For the suspended worker this means the video itself ended the process after
                // reporting the error.
                await Until(() => process.HasExited, 3, "The failed decoder is retired");
            }

            // The local helpers are passed as delegates so host checks go into the same list and
            // stop the run the same way.
            await TestHost(output, clips, broken, Check, Until, Own);
            Check("Every owned decoder was retired", owned.All(item => !Alive(item.Id, item.Started)));
            Check("The test host did not load VLC for its silent slideshow",
                !Process.GetCurrentProcess().Modules.Cast<ProcessModule>().Any(module =>
                    module.ModuleName.Equals("libvlc.dll", StringComparison.OrdinalIgnoreCase)));
            // Set only when every step above completed without throwing.
            finished = true;
        }
        finally
        {
            heartbeat.Stop(); music.Stop();

            // The checks are anonymous objects stored as object, so passed is read back through
            // reflection; with Check throwing, any failed entry is the last one.
            File.WriteAllText(Path.Combine(output, "isolated-slideshow.json"),
                JsonSerializer.Serialize(new
                {
                    passed = finished && checks.All(item => (bool)item.GetType().GetProperty("passed")!.GetValue(item)!),
                    checks = checks.Count,
                    peakHostPrivateMb = peakHost / 1048576.0,
                    peakWorkerPrivateMb = peakWorker / 1048576.0,
                    largestHostInputGapMs = largestUiGap,
                    measurements,
                    details = checks
                }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    static async Task TestHost(string output, string[] clips, string broken,
        Action<string, bool> check, Func<Func<bool>, double, string, Task> until,
        Action<IsolatedSlideVideo> own)
    {
        string data = Path.Combine(output, "host-data");
        // The broken file is the third slide, and the settings are saved before the window is
        // constructed so the window starts from them.
        var settings = new Settings
        {
            SlideSeconds = 0,
            Monitor = 0,
            Slides = new List<string>(3) { clips[0], clips[1], broken }
        };
        new Store(data).Save("settings", settings);
        MainWindow host = new(data);
        host.Show();
        try
        {
            var controls = host.LegacyPages["SlideShow"].Elements;
            var selected = (ListBox)controls["SlideShowSelectedListBox"];
            var preview = (System.Windows.Controls.Image)controls["slideshow_preview_image"];
            // Raising ClickEvent runs the button's handlers synchronously, without real input.
            void Click(string id) =>
                ((Button)controls[id]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // Selecting a row alone must neither open a video nor set an active path.
            selected.SelectedIndex = 1;
            check("Selecting a playlist row does not start a worker",
                Field<IsolatedSlideVideo?>(host, "slideVideo") == null &&
                Field<string?>(host, "activeSlidePath") == null);
            selected.SelectedIndex = 0;
            Click("slideshow_start");
            await until(() => Field<IsolatedSlideVideo?>(host, "slideVideo") != null, 6,
                "Host stages the first MP4 and opens the audience");
            IsolatedSlideVideo first = Field<IsolatedSlideVideo>(host, "slideVideo");
            own(first);
            selected.SelectedIndex = 1;
            check("Changing selection preserves the currently displayed video",
                ReferenceEquals(first, Field<IsolatedSlideVideo?>(host, "slideVideo")));
            selected.SelectedIndex = 0;
            await Task.Delay(400); // let the first host decoder advance its preview
            var audience = Field<AudienceClient>(host, "audience");
            string snapshot = Path.Combine(output, "moving-audience.png");
            int firstPixels = PixelHash((BitmapSource)preview.Source);
            // Send returns a sequence number, and Acknowledged reaching it means the audience has
            // handled this snapshot request.
            long sequence = audience.Send(new AudienceMessage
            { Command = "snapshot", Path = snapshot });
            await until(() => audience.Acknowledged >= sequence, 6,
                "Audience acknowledges its actual video render");
            check("Audience snapshot contains a decoded frame",
                File.Exists(snapshot) && Nonblank(Ui.Bitmap(snapshot)));
            await Task.Delay(300);
            check("Host preview displays changing frames",
                PixelHash((BitmapSource)preview.Source) != firstPixels);
            // Re-fit the retained host frame at 1280x768 and 1920x1080.
            foreach (var mode in new[] { (W: 1280, H: 768), (W: 1920, H: 1080) })
            {
                // Renders the retained host frame into a fresh audience window and saves it at
                // each mode's size.
                var scale = new AudienceWindow(null);
                scale.SlideImage(preview.Source, settings);
                Rendering.Save((FrameworkElement)scale.Content, Path.Combine(output, $"fit-{mode.W}x{mode.H}.png"),
                    mode.W, mode.H);
                scale.Close();
            }

            // Index 2 is the corrupt file, so this start must fail during staging.
            selected.SelectedIndex = 2;
            Click("slideshow_start");
            // slideOpening returns to null once staging has finished, whether it succeeded or
            // failed.
            await until(() => Field<CancellationTokenSource?>(host, "slideOpening") == null, 7,
                "A corrupt successor resolves within the staging bound");
            check("Failed staging preserves the last good host frame",
                ReferenceEquals(first, Field<IsolatedSlideVideo?>(host, "slideVideo")) &&
                Field<string?>(host, "activeSlidePath") == clips[0] && preview.Source != null);
            selected.SelectedIndex = 0;
            Click("slideshow_start");
            await Task.Delay(100);
            check("Retry resumes the same good worker",
                ReferenceEquals(first, Field<IsolatedSlideVideo?>(host, "slideVideo")));

            // Starting from index 0, next goes to 1, next to 2 (the broken file), previous back to
            // 1, so the expected active path is clips[1].
            Click("slideshow_next"); Click("slideshow_next"); Click("slideshow_previous");
            await until(() => Field<CancellationTokenSource?>(host, "slideOpening") == null, 7,
                "Rapid navigation cancels superseded opens");
            check("Rapid navigation finishes on its last requested item",
                Field<string?>(host, "activeSlidePath") == clips[1] &&
                Field<IsolatedSlideVideo?>(host, "slideVideo") != null);
            own(Field<IsolatedSlideVideo>(host, "slideVideo"));

            // Switching the audience to the text editor is expected to drop the slideshow video
            // and clear the preview.
            Invoke(host, "ShowAudience", "text-editor");
            Field<AudienceClient>(host, "audience").DisplayText("Text replaces video", settings);
            check("Text replacement retires the slideshow decoder",
                Field<IsolatedSlideVideo?>(host, "slideVideo") == null && preview.Source == null);
            selected.SelectedIndex = 0;
            Click("slideshow_start");
            // Stop right after start lands while the first frame is still being staged, which must
            // discard the staged video too.
            Click("slideshow_stop");
            await Task.Delay(300);
            check("Stop during first-frame staging leaves no pending video",
                Field<IsolatedSlideVideo?>(host, "slideVideo") == null &&
                Field<IsolatedSlideVideo?>(host, "stagedSlideVideo") == null);

            selected.SelectedIndex = 0;
            ((System.Windows.Controls.TextBox)controls["slideshow_inputtime"]).Text = "12";
            // With a 12 s interval the test expects the clip to end naturally while the slide
            // timer is still running.
            Click("slideshow_start");
            await until(() => Field<IsolatedSlideVideo?>(host, "slideVideo") != null, 6,
                "Timed MP4 opens");
            IsolatedSlideVideo timed = Field<IsolatedSlideVideo>(host, "slideVideo");
            own(timed);
            await until(() => Field<bool>(host, "slideVideoEnded"), 15,
                "Timed MP4 reaches its natural end");
            check("A longer slide interval retains the final MP4 frame",
                Field<string?>(host, "activeSlidePath") == clips[0] &&
                Field<System.Windows.Threading.DispatcherTimer>(host, "slideTimer").IsEnabled &&
                !Field<bool>(host, "slidePaused"));
            // A held slide is not a new play command: resuming after its worker
            // has ended must not restart it.
            Click("slideshow_pause");
            // Pausing and starting again must keep the ended worker instead of replaying the clip.
            int heldWorker = timed.WorkerId;
            Click("slideshow_start");
            check("Resuming an ended held frame does not restart its worker",
                Field<IsolatedSlideVideo?>(host, "slideVideo")?.WorkerId == heldWorker);
            Click("slideshow_stop");

            check("Loop changes persist for the next program launch",
                SaveLoop(host, controls, data));
        }
        finally { host.Close(); }
    }

    /// <summary>
    /// Ticking the box is expected to save straight away, since a fresh Store reads the value back
    /// from disk.
    /// </summary>
    static bool SaveLoop(MainWindow host, IReadOnlyDictionary<string, FrameworkElement> controls, string data)
    {
        ((CheckBox)controls["loop_slides"]).IsChecked = true;
        return new Store(data).Load<Settings>("settings").LoopSlides;
    }

    /// <summary>
    /// Converting to Bgr32 gives a fixed 4 bytes per pixel so the stride is width times 4.
    /// </summary>
    static int PixelHash(BitmapSource image)
    {
        var converted = new FormatConvertedBitmap(image,
            System.Windows.Media.PixelFormats.Bgr32, null, 0);
        int stride = converted.PixelWidth * 4;
        byte[] pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        HashCode hash = new();
        // Sample bytes spread through the whole frame.
        for (int index = 0; index < pixels.Length; index += 4093) hash.Add(pixels[index]);
        return hash.ToHashCode();
    }
    static bool Nonblank(BitmapSource image)
    {
        var converted = new FormatConvertedBitmap(image,
            System.Windows.Media.PixelFormats.Bgr32, null, 0);
        byte[] pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
        // Skips the fourth byte of each pixel and needs more than 1000 channel bytes above 30;
        // Take(1001) stops scanning once that is reached.
        return pixels.Where((value, index) => index % 4 != 3 && value > 30).Take(1001).Count() > 1000;
    }
    static bool Alive(int id, DateTime started)
    {
        try
        {
            using var process = Process.GetProcessById(id);
            // A start time that differs means the id now belongs to another process, which counts
            // as retired.
            return !process.HasExited && process.StartTime.ToUniversalTime() == started;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
