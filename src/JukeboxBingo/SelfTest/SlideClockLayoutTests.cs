/*
 * Puts the audience window through slide, countdown and text states, lays it out at fixed screen
 * sizes, and checks that a running countdown takes a strip of 12 percent of the height across the
 * bottom while the slide area keeps the rest. It reads the window's private controls through
 * reflection and reports each result through the check callback as a name and a pass flag. The
 * window is closed in a finally block. The same slide and countdown are then sent to a separate
 * audience through AudienceClient, and one pixel of the returned snapshot is checked for the clock
 * background colour.
 */
namespace JukeboxBingo.Wpf;

using System;
using System.IO;
using System.Windows;
using JukeboxBingo.Core;

internal static class SlideClockLayoutTests
{
    /// <summary>
    /// Reads a private instance field of the window by name. If no field has that name, GetField
    /// returns null and the GetValue call throws.
    /// </summary>
    static T Field<T>(AudienceWindow screen, string name) =>
        (T)typeof(AudienceWindow).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(screen)!;

    /// <summary>
    /// Measure, Arrange and UpdateLayout run in that order so that layout completes synchronously
    /// without showing the window. After this, ActualHeight, RenderSize and transforms hold values
    /// for the given size.
    /// </summary>
    static void Arrange(FrameworkElement root, int width, int height)
    {
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
    }

    /// <summary>
    /// Maps the element's rendered rectangle into root coordinates, so that strip, slide and text
    /// can be compared in one coordinate space.
    /// </summary>
    static System.Windows.Rect Bounds(FrameworkElement element, FrameworkElement root) =>
        element.TransformToAncestor(root).TransformBounds(new Rect(element.RenderSize));

    /// <summary>
    /// Runs a nested dispatcher frame for about 80 ms. The timer stops itself and ends the frame,
    /// so queued dispatcher work can run while a polling loop waits.
    /// </summary>
    static void Pump()
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    public static void Run(string output, Action<string, bool> check)
    {
        var image = Path.Combine(AppContext.BaseDirectory, "Assets", "a_main_logo_stacked.png");
        // These colours give exact expected values: brushes print as #AARRGGBB ("#FF102030"), and
        // the Bgra32 pixel check expects the bytes 0x30, 0x20, 0x10, which are blue, green and red
        // of #102030.
        var settings = new Settings() { ClockBackground = "#102030", ClockForeground = "#FFE600" };
        var screen = new AudienceWindow(null);
        var root = (FrameworkElement)screen.Content;
        var strip = Field<System.Windows.Controls.Border>(screen, "countdownBar");
        var slides = Field<System.Windows.Controls.Grid>(screen, "layers");
        var clockText = Field<System.Windows.Controls.TextBlock>(screen, "countdown");
        var picture = Field<System.Windows.Controls.Image>(screen, "picture");
        try
        {
            screen.Image(image, settings);
            Arrange(root, 1280, 720);
            check("Slide uses full height without clock",
                Math.Abs(slides.ActualHeight - 720) < 1 && strip.Visibility == Visibility.Collapsed);
            foreach (var size in new[] { (1280, 720), (1366, 768), (1920, 1080) })
            {
                screen.Countdown("Jukebox Bingo starts in 8 minutes & 52 seconds. Get your cards ready!", settings);
                Arrange(root, size.Item1, size.Item2);
                var actualStrip = Bounds(strip, root);
                var actualSlide = Bounds(slides, root);
                var actualClock = Bounds(clockText, root);
                check($"Clock spans the full screen width at {size.Item1}x{size.Item2}", Math.Abs(actualStrip.Left) < 1 && Math.Abs(actualStrip.Width - size.Item1) < 1 && Math.Abs(actualStrip.Bottom - size.Item2) < 1);
                // The strip must be 12 percent of the height and the slide 88 percent, with the
                // slide ending above the strip. At 1080 that is 129.6 and 950.4; at 720 it is 86.4
                // and 633.6, the constants used further down.
                check($"Slide reserves the reference 12 percent clock strip at {size.Item1}x{size.Item2}", Math.Abs(actualStrip.Height - size.Item2 * .12) < 1 && Math.Abs(actualSlide.Height - size.Item2 * .88) < 1 && actualSlide.Bottom <= actualStrip.Top + 1);
                check($"Clock text fits inside the strip at {size.Item1}x{size.Item2}", actualClock.Left >= actualStrip.Left - 1 && actualClock.Right <= actualStrip.Right + 1 && actualClock.Top >= actualStrip.Top - 1 && actualClock.Bottom <= actualStrip.Bottom + 1);
                // This checks only the Stretch mode of the image, not its measured bounds.
                check($"Slide retains its aspect ratio at {size.Item1}x{size.Item2}", picture.Stretch == System.Windows.Media.Stretch.Uniform);
                Rendering.Save(root, Path.Combine(output, $"slide-clock-{size.Item1}.png"), size.Item1, size.Item2);
            }
            check("Clock uses the selected background and foreground colors", strip.Background.ToString() == "#FF102030" && clockText.Foreground.ToString() == "#FFFFE600");
            screen.Image(image, settings);
            Arrange(root, 1280, 720);
            // Showing a new image while the countdown runs keeps the strip, so the slide stays at
            // 720 × 0.88 = 633.6.
            check("Changing slides preserves the clock strip", strip.Visibility == Visibility.Visible && Math.Abs(slides.ActualHeight - 633.6) < 1);
            screen.Countdown("Starts soon", settings);
            Arrange(root, 1280, 720);
            // A shorter countdown text still leaves the strip at 720 × 0.12 = 86.4, so the strip
            // height does not follow the text length.
            check("Clock updates do not resize the reserved strip", Math.Abs(strip.ActualHeight - 86.4) < 1);
            // Passing null text and null settings stops the clock. The following check also
            // requires that the picture still has a source.
            screen.Countdown(null, null);
            Arrange(root, 1280, 720);
            check("Stopping the clock restores full slide height", strip.Visibility == Visibility.Collapsed && Math.Abs(slides.ActualHeight - 720) < 1 && picture.Source != null);
            screen.Countdown("Jukebox Bingo starts in 8 minutes & 52 seconds. Get your cards ready!", settings);
            // Switching to a text screen collapses the strip even though a countdown was just
            // started.
            screen.Text("TieBreaker", new Settings());
            Arrange(root, 1280, 720);
            check("Leaving slideshow removes the clock strip", strip.Visibility == Visibility.Collapsed && Math.Abs(slides.ActualHeight - 720) < 1);
        }
        finally
        {
            screen.Close();
        }
        using var remote = new AudienceClient(null);
        string? error = null;
        remote.Failed += value => error = value;
        remote.Show(1);
        remote.Image(image, settings);
        remote.Countdown("Jukebox Bingo starts in 8 minutes & 52 seconds. Get your cards ready!", settings);
        var snapshot = Path.Combine(output, "slide-clock-companion.png");
        // Send returns a sequence number. The loop below waits until Acknowledged reaches it, the
        // Failed event records an error, or 12 seconds pass.
        var sequence = remote.Send(new AudienceMessage { Command = "snapshot", Path = snapshot });
        var deadline = DateTime.UtcNow.AddSeconds(12);
        while (remote.Acknowledged < sequence && error == null && DateTime.UtcNow < deadline)
        {
            Pump();
        }
        check("Separate audience receives the slideshow clock", error == null && remote.Acknowledged >= sequence && File.Exists(snapshot));
        // Converting to Bgra32 fixes the byte order of each pixel as blue, green, red, alpha,
        // whatever format the snapshot was saved in.
        var pixels = new System.Windows.Media.Imaging.FormatConvertedBitmap(Ui.Bitmap(snapshot), System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var sampled = new byte[4];
        // Samples the pixel at x = 2, two rows above the bottom edge, which lies inside the
        // full-width strip rather than the slide.
        pixels.CopyPixels(new Int32Rect(2, pixels.PixelHeight - 2, 1, 1), sampled, 4, 0);
        check("Clock colors reach the full-width strip through IPC", sampled[0] == 0x30 && sampled[1] == 0x20 && sampled[2] == 0x10);
        remote.Close();
    }
}
