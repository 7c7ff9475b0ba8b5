using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JukeboxBingo.Wpf;

internal static class PlaybackAdjustmentTests
{
    static void Pump(double seconds)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    static void Open(Audio audio)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!audio.Playing && DateTime.UtcNow < deadline) Pump(.05);
    }

    public static void Run(string output, Action<string, bool> check)
    {
        var path = Path.Combine(output, "adjustment-silence.wav");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(20 * 44100 * 2 + 36);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(44100);
            w.Write(44100 * 16 / 8); w.Write((short)(16 / 8)); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(20 * 44100 * 2);
            w.Write(new byte[20 * 44100 * 2]);
        }
        using (var a = new Audio())
        {
            var s = new Core.Settings
            {
                ClipSeconds = 1,
                Volume = 0,
                FadeIn = false,
                FadeOut = true,
                FadeOutSeconds = .3,
                ReplayFromPause = false
            };
            int ends = 0;
            a.Ended += () => ends++;
            a.Play(path, s, true);
            Open(a);
            Pump(.2);
            check("Timing controls open real media", a.Playing);

            a.Pause();
            var position = a.Position;
            var remaining = a.ClipRemaining;
            check("Plus adds exactly five seconds to the current clip",
                a.AdjustClipSeconds(5) && a.ClipDuration == 6 && Math.Abs(a.ClipRemaining - remaining - 5) < .001);
            check("Adding time does not seek the track", Math.Abs(a.Position - position) < .02);
            Pump(.15);
            check("Adjusted countdown remains frozen while paused", Math.Abs(a.ClipRemaining - remaining - 5) < .001);
            check("Timing adjustment leaves saved clip duration unchanged", s.ClipSeconds == 1);
            a.TogglePause();
            Pump(1.1);
            check("Extended track plays beyond its original end", a.Playing && ends == 0);
            check("Minus removes exactly five seconds", a.AdjustClipSeconds(-5) && a.ClipDuration == 1);
            Pump(.2);
            check("Shortening past elapsed time ends the clip once", !a.Busy && ends == 1);
            check("Idle timing adjustment cannot start playback", !a.AdjustClipSeconds(5) && !a.Busy && ends == 1);

            a.Play(path, s, true);
            Open(a);
            check("Next track resets temporary time adjustment", a.ClipDuration == s.ClipSeconds);
            a.Stop();

            a.Play(path, s, false);
            Open(a);
            check("Clip controls cannot change ordinary music playback", !a.AdjustClipSeconds(5) && a.Playing);
            a.Stop();
        }

        var w2 = new MainWindow(Path.Combine(output, "adjustment-host-data"));
        w2.Show();
        try
        {
            var controls = w2.LegacyPages["Jukebox Bingo"].Elements;
            var plus = (Button)controls["jb_bingo_increase_play_time"];
            var minus = (Button)controls["jb_bingo_reduce_play_time"];
            check("Idle plus/minus controls are disabled", !plus.IsEnabled && !minus.IsEnabled);
            var side = (UniformGrid)controls["PlaybackTimeControls"];
            var commentsSection = (Grid)((Border)controls["DoubleBufferedTableLayoutPanel7"]).Child;
            var underComments = side.Parent as Grid;
            check("Adjustment controls sit directly below comments",
                underComments != null && underComments.Parent == commentsSection &&
                Grid.GetRow(underComments) == 5 && Grid.GetColumn(side) == 1);
            check("Minus and plus sit side by side without a countdown",
                side.Rows == 1 && side.Children.Count == 2 && side.Children[0] == minus &&
                side.Children[1] == plus && !controls.ContainsKey("JBBingo_timer"));
            var audio = (Audio)typeof(MainWindow).GetField("gameAudio",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(w2)!;
            w2.Settings.ClipSeconds = 15; w2.Settings.Volume = 0; w2.Settings.StartPercent = 0;
            w2.Settings.RandomStart = false;
            audio.Play(path, w2.Settings, true);
            Open(audio);
            Pump(.1);
            check("Plus/minus enable for an active game clip", plus.IsEnabled && minus.IsEnabled);
            audio.Pause();
            var before = audio.ClipRemaining;
            var position = audio.Position;
            plus.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            check("Plus button adds five seconds and updates progress immediately",
                Math.Abs(audio.ClipRemaining - before - 5) < .001 &&
                ((ProgressBar)controls["ProgressBar_Bingo"]).Maximum == 20);
            minus.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            check("Minus button restores five seconds without seeking",
                Math.Abs(audio.ClipRemaining - before) < .001 && Math.Abs(audio.Position - position) < .02 &&
                ((ProgressBar)controls["ProgressBar_Bingo"]).Maximum == 15);
            var tabs = ((DockPanel)w2.Content).Children.OfType<TabControl>().Single();
            tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => t.Header.ToString() == "Jukebox Bingo");
            w2.UpdateLayout();
            Rendering.Save((FrameworkElement)w2.Content,
                Path.Combine(output, "jukebox-time-controls.png"), 1280, 700);
            audio.Stop();
            check("Stopping disables timing controls", !plus.IsEnabled && !minus.IsEnabled);
        }
        finally { w2.Close(); }
    }
}

public static class Rendering
{
    public static void Save(FrameworkElement element, string path, int width, int height)
    {
        element.Measure(new Size(width, height)); element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(element);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var stream = File.Create(path); encoder.Save(stream);
    }
}
