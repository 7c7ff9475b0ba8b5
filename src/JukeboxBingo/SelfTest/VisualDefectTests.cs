/*
 * Runs a MainWindow and audience displays through a scripted sequence on the WPF dispatcher. Each
 * expectation goes to the caller's check callback, and PNG snapshots are written into an output
 * subfolder. Private fields are read by reflection, and Pump runs a nested dispatcher frame so
 * layout and bindings settle between steps. Stored settings are seeded before the window opens.
 * The run then checks the Bingo status text across tab switches, the TieBreaker controls and style
 * fallback, in-process winner shadow removal, and a snapshot from a separate audience process.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JukeboxBingo.Core;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace JukeboxBingo.Wpf;

internal static class VisualDefectTests
{
    /// <summary>
    /// Reaches private instance fields such as tabs, status and text; if a field name no longer
    /// matches, GetField returns null and the following ! dereference throws.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Blocks inside a nested message loop for the given time (default .05 = 50 ms) so queued
    /// layout, render and binding work runs before the next check; the tick stops its own timer and
    /// ends the frame.
    /// </summary>
    private static void Pump(double seconds = .05)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }
    /// <summary>
    /// Converting to Bgra32 makes every pixel four bytes in B, G, R, A order, so pixels[i + 2] is
    /// red; for example B=10, G=20, R=200 counts, while B=100, G=20, R=200 does not, and alpha is
    /// ignored.
    /// </summary>
    private static int RedPixels(string path)
    {
        var bitmap = new FormatConvertedBitmap(Ui.Bitmap(path), System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
        var red = 0;
        for (var i = 0; i < pixels.Length; i += 4)
            if (pixels[i + 2] > 120 && pixels[i + 1] < 70 && pixels[i] < 70) red++;
        return red;
    }

    public static void Run(string output, Action<string, bool> check)
    {
        var work = Path.Combine(output, "visual-fixes");
        Directory.CreateDirectory(work);
        // Seeds a TieStyle the TieBreaker page does not offer, so the check further down can see
        // it replaced by Dark once the window loads these settings.
        new Store(Path.Combine(work, "data")).Save("settings", new Settings { TieStyle = "Background 3" });
        var window = new MainWindow(Path.Combine(work, "data"));
        var tabs = (TabControl)typeof(MainWindow).GetField("tabs", Hidden)!.GetValue(window)!;
        var status = (TextBlock)typeof(MainWindow).GetField("status", Hidden)!.GetValue(window)!;
        // The fixed size matches the size passed to Rendering.Save below, so the snapshot shows
        // the layout as checked.
        window.Show(); window.Width = 1092; window.Height = 582;
        // Stubs answer the number-mode prompt with No and swallow notices, so BeginNumberGame
        // proceeds without user input.
        window.NumberModePrompt = () => MessageBoxResult.No;
        window.NumberNotice = _ => { };
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => Equals(t.Header, "Bingo"));
        Pump();
        window.BeginNumberGame();
        // Baseline instruction text, compared after the round trip through the other tabs.
        var setup = status.Text;
        check("Bingo setup instruction stays available on Bingo", setup.Contains("Select a bingo pattern"));
        foreach (TabItem tab in tabs.Items) if (!Equals(tab.Header, "Bingo")) {
            tabs.SelectedItem = tab; Pump();
            check("Bingo setup instruction does not leak to " + tab.Header, !status.Text.Contains("Select a bingo pattern"));
        }
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => Equals(t.Header, "Bingo"));
        Pump(); check("Returning to Bingo restores its own instruction", status.Text == setup);
        // With only Bingo in the list, prefix resolves to rbingo, giving keys such as
        // rbingo_music_play.
        foreach (var id in new[] { "Bingo" })
        {
            var elements = window.LegacyPages[id].Elements;
            var prefix = id == "Bingo" ? "rbingo" : "tb";
            foreach (var action in new[] { "play", "next", "pause", "stop" })
            {
                var button = (System.Windows.Controls.Button)elements[$"{prefix}_music_{action}"];
                check($"{id} small {action} control uses its recovered icon without wrapped text", button.Content is System.Windows.Controls.Image image && image.Source is not null && button.ToolTip is string);
            }
        }
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => Equals(t.Header, "TieBreaker")); Pump();
        var tie = window.LegacyPages["TieBreaker"].Elements;
        check("TieBreaker music toolbar and its time label are absent",
            !tie["tb_music_DoubleBufferedTableLayoutPanel59"].IsVisible && new[] { "play", "next", "pause", "stop" }.All(action => !tie["tb_music_" + action].IsVisible));
        check("TieBreaker Theme 1 through 6 are absent", Enumerable.Range(1, 6).All(n => !tie["tb_style_" + n].IsVisible));
        check("TieBreaker Light and Dark remain available", tie["tb_style_light"].IsVisible && tie["tb_style_dark"].IsVisible);
        // Expects the seeded TieStyle to have been replaced by Dark in both the settings and the
        // radio button state.
        check("Removed saved TieBreaker theme falls back to Dark", window.Settings.TieStyle == "Dark" && ((RadioButton)tie["tb_style_dark"]).IsChecked == true);
        ((RadioButton)tie["tb_style_light"]).IsChecked = true;
        check("TieBreaker Light selection remains connected", window.Settings.TieStyle == "Light");
        ((RadioButton)tie["tb_style_dark"]).IsChecked = true;
        check("TieBreaker Dark selection remains connected", window.Settings.TieStyle == "Dark");
        check("TieBreaker timer controls remain available", new[] { "tb_start", "tb_closedisplay", "tb_loop_combo", "tb_instant_stop_combo", "tb_slow_stop_combo", "tb_flash", "tb_stop_slowly", "tb_stop_instantly" }.All(id => tie[id].IsVisible));
        Rendering.Save((FrameworkElement)window.Content, Path.Combine(work, "tiebreaker-cleanup.png"), 1092, 582);
        window.Close();
        // Yellow text with a red shadow gives a visible baseline; audience.Text renders it with
        // the shadow before Result is compared against it.
        var settings = new Settings { TextForeground = "Yellow", TextBackground = "Black", TextShadow = true, TextShadowColor = "Red", TextSize = 48 };
        var audience = new AudienceWindow(null);
        audience.Text("We Have A Winner", settings);
        Rendering.Save((FrameworkElement)audience.Content, Path.Combine(work, "winner-shadow-before.png"), 1280, 720);
        var text = (TextBlock)typeof(AudienceWindow).GetField("text", Hidden)!.GetValue(audience)!;
        var before = text.FontSize;
        // Bounds relative to the content root, taken before and after Result; equality means the
        // text neither moved nor resized.
        var bounds = text.TransformToAncestor((System.Windows.Media.Visual)audience.Content).TransformBounds(new Rect(text.RenderSize));
        audience.Result("We Have A Winner", settings);
        Rendering.Save((FrameworkElement)audience.Content, Path.Combine(work, "winner-no-shadow.png"), 1280, 720);
        var boundsAfter = text.TransformToAncestor((System.Windows.Media.Visual)audience.Content).TransformBounds(new Rect(text.RenderSize));
        // "#FFFFFF00" is WPF's ARGB string for opaque yellow, the TextForeground from settings.
        check("Winner message removes red shadow without changing its color size or position",
            text.Effect is null && text.FontSize == before && text.Foreground.ToString() == "#FFFFFF00" && bounds == boundsAfter);
        // Requiring over 100 red pixels in the first image shows that the detector can see the
        // shadow, which makes the zero count after Result meaningful.
        check("Rendered winner message has no red shadow pixels", RedPixels(Path.Combine(work, "winner-shadow-before.png")) > 100 && RedPixels(Path.Combine(work, "winner-no-shadow.png")) == 0);
        var freeText = new TextMessageDisplay();
        freeText.Configure("Text shadow remains selectable", settings);
        // The free-text display keeps the shadow on the message's Border parent rather than on the
        // text itself.
        check("Result fix preserves the user's free-text shadow option", freeText.Message.Parent is System.Windows.Controls.Border border && border.Effect is System.Windows.Media.Effects.DropShadowEffect shadow && shadow.Color == System.Windows.Media.Colors.Red);
        audience.Close();

        var client = new AudienceClient(null);
        try
        {
            client.Show(1);
            client.Result("We Have A Winner", settings);
            var snapshot = Path.Combine(work, "winner-companion.png");
            // Send's return value is compared with Acknowledged, so the loop pumps in 100 ms steps
            // until the acknowledgement count reaches it or 15 seconds pass.
            var sent = client.Send(new AudienceMessage { Command = "snapshot", Path = snapshot });
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (client.Acknowledged < sent && DateTime.UtcNow < deadline) Pump(.1);
            check("Separate audience process receives shadow-free winner result", client.Acknowledged >= sent && File.Exists(snapshot) && RedPixels(snapshot) == 0);
            client.Close();
            // Gives the dispatcher 200 ms to handle the close before Dispose runs in finally.
            Pump(.2);
        }
        finally { client.Dispose(); }
    }
}
