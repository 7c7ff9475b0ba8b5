/*
 * Runs the audience display as a separate process driven over a named pipe. The controller sends
 * one JSON message per line; each is applied to the audience window on the UI thread and answered
 * with an ack or error that carries the same sequence number. A half-second timer re-places the
 * window whenever the monitor layout changes. An optional one-second watchdog ends the process
 * once the given parent process is gone. Shared video frames are polled about every 16 ms and
 * routed to the game-video view or the slide view, depending on whether videoState is set.
 */
using System.Diagnostics;
using System.IO.Pipes;
using JukeboxBingo.Core;
using JukeboxBingo.Wpf;

namespace JukeboxBingo.Audience;

public sealed class App : System.Windows.Application
{
    readonly AudienceWindow screen = new(null);
    readonly CancellationTokenSource cancellation = new();
    SharedVideoImage sharedVideo;
    System.Windows.Media.ImageSource sharedFrame;
    string videoChannel;
    Settings slideSettings;
    AudienceMessage videoState;
    /// <summary>
    /// A 16 ms interval polls the shared video roughly sixty times a second; it only runs while a
    /// video channel is open.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer videoFrames = new() { Interval = TimeSpan.FromMilliseconds(16) };
    /// <summary>
    /// Key of the last pattern pushed to the screen; empty means none, so the next video message
    /// always applies its pattern.
    /// </summary>
    string videoPattern = "";
    /// <summary>
    /// Stays null until a client connects and is reset to null when the pipe loop ends, so Send
    /// does nothing in standalone mode or after disconnect.
    /// </summary>
    StreamWriter writer;
    readonly System.Windows.Threading.DispatcherTimer monitorTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    int selectedMonitor = 1;
    System.Windows.Threading.DispatcherTimer parentTimer;
    bool displayRequested;
    bool jukeboxDisplay;
    bool slidePaused;
    /// <summary>
    /// Last seen monitor description; null forces the next RefreshPlacement to place the window
    /// even if the monitors did not change.
    /// </summary>
    string monitorLayout;

    [STAThread]
    public static void Main()
    {
        App app = new();

        app.Run();
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hiding the window must not end the process; shutdown happens only through Shutdown calls
        // such as close, pipe end, parent exit or the window closing.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        MainWindow = screen;
        // Do not take focus while visible.
        screen.ShowActivated = false;
        string[] args = e.Args;
        screen.CustomCell += (cell) => Send(new AudienceMessage
        {
            Command = "custom-cell",
            Cell = cell
        });
        screen.IsVisibleChanged += (_, _) => Send(new AudienceMessage { Command = "visibility", Playing = screen.IsVisible });
        screen.Closed += (_, _) => Shutdown();
        videoFrames.Tick += (_, _) => UpdateVideoFrame();
        // Escape stops the timer-driven re-placement, drops any video and tells the controller; it
        // does not hide the window itself.
        screen.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                displayRequested = false;
                StopSharedVideo();
                Send(new AudienceMessage { Command = "dismissed" });
            }
        };
        monitorTimer.Tick += (_, _) => RefreshPlacement();
        monitorTimer.Start();

        // Returns the argument after the key, e.g. args "--pipe abc" gives "abc"; a missing key,
        // or a key given as the last argument, gives null.
        string Read(string key)
        {
            int offset = Array.IndexOf(args, key);

            return offset >= 0 && offset + 1 < args.Length ? args[offset + 1] : null;
        }

        int parent = 0;
        if (int.TryParse(Read("--parent"), out parent))
        {
            parentTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // GetProcessById throws ArgumentException when no process with that id is running,
            // which is treated the same as the parent having exited.
            parentTimer.Tick += (_, _) =>
            {
                try
                {
                    using Process process = Process.GetProcessById(parent);
                    if (process.HasExited)
                    {
                        Shutdown();
                    }
                }
                catch (ArgumentException)
                {
                    Shutdown();
                }
            };
            parentTimer.Start();
        }

        string pipe = Read("--pipe");
        // Without a pipe name there is no controller, so the window shows the default logo on
        // monitor 1 by itself.
        if (pipe is null)
        {
            screen.Logo(new Settings());
            RequestDisplay(false, 1);
        }
        else
        {
            // The task is not awaited; Listen catches its own errors and shuts the app down when
            // it ends.
            _ = Listen(pipe);
        }
    }

    void RequestDisplay(bool jukebox, int monitor)
    {
        displayRequested = true;
        jukeboxDisplay = jukebox;
        selectedMonitor = monitor;
        monitorLayout = null;
        // Because monitorLayout was just cleared, this call always re-places the window, even with
        // an unchanged monitor set.
        RefreshPlacement();
    }

    /// <summary>
    /// Called from the 500 ms timer and from RequestDisplay. The joined monitor description is
    /// compared with the last one, so placement only reruns when screens are added, removed or
    /// changed. Jukebox mode targets the second screen and shows only if one exists; otherwise the
    /// numbered monitor is used. With no target, the window is hidden until the layout changes
    /// again.
    /// </summary>
    void RefreshPlacement()
    {
        if (!displayRequested)
        {
            return;
        }

        List<MonitorBounds> monitors = Monitors.List();
        string layout = string.Join('|', monitors.Select(m => m.ToString()));
        if (layout == monitorLayout)
        {
            return;
        }

        monitorLayout = layout;
        MonitorBounds target = jukeboxDisplay ? Monitors.SecondScreen(monitors) : Monitors.ForNumber(monitors, selectedMonitor);
        if (target is null)
        {
            screen.Hide();
            return;
        }

        if (jukeboxDisplay)
        {
            screen.ShowJukebox();
        }
        else
        {
            screen.Place(selectedMonitor);
            screen.Show();
        }

        // Showing or re-placing the window reapplies the last slide pause state.
        screen.PauseSlide(slidePaused);
    }

    async Task Listen(string name)
    {
        try
        {
            // One client at a time, limited to the current user, opened for asynchronous reads so
            // the cancellation token can stop a pending read.
            await using NamedPipeServerStream pipe = new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            await pipe.WaitForConnectionAsync(cancellation.Token);
            using StreamReader reader = new(pipe);
            // AutoFlush makes each reply line reach the controller as soon as it is written.
            writer = new StreamWriter(pipe) { AutoFlush = true };

            while (!cancellation.IsCancellationRequested)
            {
                string line = await reader.ReadLineAsync(cancellation.Token);
                // A null line means the client closed its end, which ends the loop and, through
                // finally, the process.
                if (line is null)
                {
                    break;
                }

                // A line of invalid JSON throws here; the outer catch logs it and the process
                // shuts down. A line deserializing to null is skipped without reply.
                AudienceMessage message = System.Text.Json.JsonSerializer.Deserialize<AudienceMessage>(line);
                if (message is not null)
                {
                    // Awaiting the dispatcher call applies messages one at a time in arrival
                    // order, and the reply is written only after Apply has finished.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            Apply(message);
                            Send(new AudienceMessage
                            {
                                Command = "ack",
                                Sequence = message.Sequence,
                                ProcessId = Environment.ProcessId
                            });
                        }
                        catch (Exception error)
                        {
                            Send(new AudienceMessage
                            {
                                Command = "error",
                                Sequence = message.Sequence,
                                Value = error.Message
                            });
                        }
                    });
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Unexpected failures are appended to a log file in the temp folder, since no window
            // or pipe is available to report them.
            string log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "JukeboxBingo-Audience-errors.log");
            System.IO.File.AppendAllText(log, error + Environment.NewLine);
        }
        finally
        {
            // Whatever ended the loop, later Sends become no-ops and the app shuts down on the UI
            // thread.
            writer = null;
            await Dispatcher.InvokeAsync(Shutdown);
        }
    }

    void Send(AudienceMessage value)
    {
        try
        {
            // Each message is one JSON line. A broken pipe raises IOException, which shuts the
            // process down.
            writer?.WriteLine(value.ToWireJson());
        }
        catch (System.IO.IOException)
        {
            Shutdown();
        }
    }

    /// <summary>
    /// Resets every piece of video state, including the pattern key and slide settings, so the next
    /// video or slide starts fresh.
    /// </summary>
    void StopSharedVideo()
    {
        videoFrames.Stop();
        sharedVideo?.Dispose();
        sharedVideo = null;
        sharedFrame = null;
        videoChannel = null;
        videoPattern = "";
        slideSettings = null;
        videoState = null;
    }

    /// <summary>
    /// The new channel is opened before the current one is torn down, so a channel that does not
    /// exist (FileNotFoundException) returns false and leaves the current video running.
    /// </summary>
    bool OpenSharedVideo(string channel)
    {
        SharedVideoImage opened;
        try
        {
            opened = new(channel);
        }
        catch (System.IO.FileNotFoundException)
        {
            return false;
        }

        StopSharedVideo();
        sharedVideo = opened;
        videoChannel = channel;
        return true;
    }

    void ShowGameVideo(AudienceMessage message)
    {
        if (string.IsNullOrEmpty(message.VideoChannel))
        {
            return;
        }

        // A new channel is opened and the game view prepared; if it cannot be opened, the message
        // is ignored. The same channel falls through to just update state and pattern.
        if (videoChannel != message.VideoChannel && OpenSharedVideo(message.VideoChannel))
        {
            screen.PrepareGameVideo(message.Settings);
        }
        else if (videoChannel != message.VideoChannel)
        {
            return;
        }

        // A non-null videoState makes UpdateVideoFrame send frames to the game-video view instead
        // of the slide view.
        videoState = message;
        videoFrames.Start();
        UpdateVideoFrame();
        // The caption is only set once at least one frame has arrived.
        if (sharedFrame is not null)
        {
            screen.SetVideoCaption(message);
        }

        // The custom cells are sorted before joining, so the same set in a different order does
        // not count as a pattern change and the screen is not redrawn.
        string pattern = $"{message.Size}|{message.Pattern}|{message.ShowPattern}|{string.Join(',', message.Custom.Order())}";
        if (pattern == videoPattern)
        {
            return;
        }

        videoPattern = pattern;
        screen.SetPattern(message.Size, message.Pattern, message.Custom, message.ShowPattern);
    }

    void UpdateVideoFrame()
    {
        // Update returning true signals fresh data; the reference check skips pushing the same
        // image object again.
        if (sharedVideo?.Update() == true && !ReferenceEquals(sharedFrame, sharedVideo.Image))
        {
            sharedFrame = sharedVideo.Image;
            if (videoState is not null)
            {
                screen.ShowGameVideoFrame(sharedFrame, videoState);
            }
            else
            {
                // Slide frames use the settings stored by the slide-video command, which may be
                // null.
                screen.SlideImage(sharedFrame, slideSettings);
            }
        }
    }

    void Apply(AudienceMessage m)
    {
        // Drop the published-video receiver and its timer before showing other
        // content so a stale frame cannot arrive after it.
        if (m.Command is "show-jukebox" or "display-text" or "hide" or "text" or "song"
            or "logo" or "close" or "image" or "restore" or "numbers" or "result"
            or "bingo-claim-graphic" or "slide-video-clear")
        {
            StopSharedVideo();
        }

        switch (m.Command)
        {
            case "show":
                RequestDisplay(false, m.Monitor);
                break;
            case "show-jukebox":
                RequestDisplay(true, 1);
                // RefreshPlacement hides the window when there is no second screen, so the
                // controller gets both the visibility state and a readable error.
                if (!screen.IsVisible)
                {
                    Send(new AudienceMessage { Command = "visibility", Playing = false });
                    Send(new AudienceMessage
                    {
                        Command = "error",
                        Value = "Connect a second screen and extend the Windows desktop to show Jukebox Bingo."
                    });
                }
                break;
            case "place":
                // Place only moves a window that is currently requested, and keeps the current
                // jukebox or monitor mode.
                if (displayRequested)
                {
                    RequestDisplay(jukeboxDisplay, m.Monitor);
                }
                break;
            case "hide":
                displayRequested = false;
                screen.Hide();
                break;
            case "close":
                Shutdown();
                break;
            case "restore":
                screen.RestoreLayers();
                break;
            case "result":
                screen.RestoreLayers();
                screen.Result(m.Value, m.Settings);
                break;
            case "text":
                screen.RestoreLayers();
                screen.Text(m.Value, m.Settings);
                break;
            case "display-text":
                screen.DisplayText(m.Value, m.Settings);
                break;
            case "song":
                screen.RestoreLayers();
                screen.Song(m.Value, m.Settings, m.Size, m.Pattern, m.Custom, m.ShowPattern, m.Artist, m.Title);
                break;
            case "logo":
                screen.RestoreLayers();
                screen.Logo(m.Settings);
                break;
            case "image":
                screen.RestoreLayers();
                screen.Image(m.Path, m.Settings);
                break;
            case "slide-pause":
                slidePaused = m.Playing;
                screen.PauseSlide(slidePaused);
                break;
            case "slide-background":
                screen.SetSlideBackground(m.Value);
                // The stored slide settings are kept in step so later frames are drawn with the
                // new background.
                if (slideSettings is not null) slideSettings.SlideBackground = m.Value;
                break;
            case "slide-video":
                // OpenSharedVideo cleared videoState, so frames from this channel go to the slide
                // view. The first frame is pushed at once, before the timer's first tick.
                if (OpenSharedVideo(m.Value))
                {
                    screen.RestoreLayers();
                    screen.SlideImage(null, m.Settings);
                    slideSettings = m.Settings;
                    UpdateVideoFrame();
                    videoFrames.Start();
                }
                break;
            case "slide-video-clear":
                // Any shared video was already stopped at the top of Apply, so this only clears
                // the slide image.
                screen.SlideImage(null, m.Settings);
                break;
            case "bingo-claim-graphic":
                screen.ShowClaim(m.Value);
                break;
            case "bingo-roll":
                // The roll is drawn only when the message carries a number.
                if (m.Animated is int rolled)
                {
                    screen.RollNumber(rolled, m.RollMilliseconds);
                }
                break;
            case "numbers":
                screen.Numbers(m.Calls, m.Animated, m.Settings);
                break;
            case "number-animation":
                screen.AnimateNumber(m.Animated);
                break;
            case "countdown":
                screen.Countdown(m.Value, m.Settings);
                break;
            case "video":
                ShowGameVideo(m);
                break;
            case "snapshot":
            {
                    // Renders the current window content to a PNG file at m.Path. An element that
                    // has not been laid out (actual size 0) is rendered at 1280 by 720. Measure
                    // and Arrange force a layout at that size before rendering, and 96 DPI makes
                    // one pixel equal one layout unit.
                    System.Windows.FrameworkElement element = (System.Windows.FrameworkElement)screen.Content;
                    element.UpdateLayout();
                    int width = Math.Max(1, (int)Math.Ceiling(element.ActualWidth > 0 ? element.ActualWidth : 1280));
                    int height = Math.Max(1, (int)Math.Ceiling(element.ActualHeight > 0 ? element.ActualHeight : 720));
                    element.Measure(new System.Windows.Size(width, height));
                    element.Arrange(new System.Windows.Rect(0, 0, width, height));
                    element.UpdateLayout();
                    System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(element);
                    System.Windows.Media.Imaging.PngBitmapEncoder encoder = new();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    using System.IO.FileStream output = System.IO.File.Create(m.Path);
                    encoder.Save(output);
                    break;
                }
        }
    }

    /// <summary>
    /// Stops both timers, releases the shared video, and cancels the pipe wait or read so Listen
    /// can leave its loop.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        monitorTimer.Stop();
        parentTimer?.Stop();
        StopSharedVideo();
        cancellation.Cancel();
        base.OnExit(e);
    }
}
