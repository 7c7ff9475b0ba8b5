/*
 * Exercises the temporary clip-length adjustment end to end against real WPF media playback. It
 * writes a twenty-second silent WAV, then drives an Audio instance through pause, extend, resume
 * and shorten steps. It repeats the plus/minus checks through the buttons of a shown MainWindow.
 * Each outcome goes to the supplied check callback as a description and a pass flag. Waits pump
 * the dispatcher instead of sleeping, so media events and UI timers keep running on this thread
 * between steps.
 */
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
    /// <summary>
    /// Runs a nested dispatcher loop for about the given time; the timer stops itself and ends the
    /// frame, so queued WPF work executes during the wait.
    /// </summary>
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
        // Polls every 50 ms until Playing is true or five seconds pass; a timeout returns
        // silently, leaving the next check to report the failure.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!audio.Playing && DateTime.UtcNow < deadline) Pump(.05);
    }

    public static void Run(string output, Action<string, bool> check)
    {
        var path = Path.Combine(output, "adjustment-silence.wav");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The RIFF size is the data length plus 36 header bytes: 20 s × 44100 samples × 2
            // bytes = 1,764,000, giving 1,764,036.
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(20 * 44100 * 2 + 36);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            // PCM format 1, one channel, 44100 Hz; the byte rate is 44100*16/8 = 88200 and the
            // block align is 2 bytes.
            w.Write((short)1); w.Write((short)1); w.Write(44100);
            w.Write(44100 * 16 / 8); w.Write((short)(16 / 8)); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(20 * 44100 * 2);
            // Zero-filled 16-bit samples, so the track is silent.
            w.Write(new byte[20 * 44100 * 2]);
        }
        using (var audio = new Audio())
        {
            // The one-second ClipSeconds is the baseline that the later ClipDuration checks
            // compare against.
            var settings = new Core.Settings
            {
                ClipSeconds = 1,
                Volume = 0,
                FadeIn = false,
                FadeOut = true,
                FadeOutSeconds = .3,
                ReplayFromPause = false
            };
            int ends = 0;
            // Counts Ended raises so later checks can tell that a clip ended exactly once.
            audio.Ended += () => ends++;
            audio.Play(path, settings, true);
            Open(audio);
            Pump(.2);
            check("Timing controls open real media", audio.Playing);

            audio.Pause();
            var position = audio.Position;
            var remaining = audio.ClipRemaining;
            // Trace: paused with remaining r, +5 must move the duration from 1 to 6 and remaining
            // to r+5 within 1 ms.
            check("Plus adds exactly five seconds to the current clip",
                audio.AdjustClipSeconds(5) && audio.ClipDuration == 6 && Math.Abs(audio.ClipRemaining - remaining - 5) < .001);
            check("Adding time does not seek the track", Math.Abs(audio.Position - position) < .02);
            Pump(.15);
            check("Adjusted countdown remains frozen while paused", Math.Abs(audio.ClipRemaining - remaining - 5) < .001);
            check("Timing adjustment leaves saved clip duration unchanged", settings.ClipSeconds == 1);
            audio.TogglePause();
            // After resuming, 1.1 s passes the original one-second end but not the six-second one,
            // so Playing with no Ended shows the extension held.
            Pump(1.1);
            check("Extended track plays beyond its original end", audio.Playing && ends == 0);
            // About 1.1 s has elapsed, so cutting back to one second puts the clip past its end;
            // within the next 0.2 s pump it should stop and raise Ended once.
            check("Minus removes exactly five seconds", audio.AdjustClipSeconds(-5) && audio.ClipDuration == 1);
            Pump(.2);
            check("Shortening past elapsed time ends the clip once", !audio.Busy && ends == 1);
            check("Idle timing adjustment cannot start playback", !audio.AdjustClipSeconds(5) && !audio.Busy && ends == 1);

            audio.Play(path, settings, true);
            Open(audio);
            check("Next track resets temporary time adjustment", audio.ClipDuration == settings.ClipSeconds);
            audio.Stop();

            audio.Play(path, settings, false);
            Open(audio);
            check("Clip controls cannot change ordinary music playback", !audio.AdjustClipSeconds(5) && audio.Playing);
            audio.Stop();
        }

        var host = new MainWindow(Path.Combine(output, "adjustment-host-data"));
        host.Show();
        // The window is closed in finally even if a cast, lookup or reflection call throws.
        try
        {
            var controls = host.LegacyPages["Jukebox Bingo"].Elements;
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
            // Reads the window's private gameAudio field by reflection so the test drives the same
            // Audio instance the buttons act on.
            var audio = (Audio)typeof(MainWindow).GetField("gameAudio",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(host)!;
            host.Settings.ClipSeconds = 15; host.Settings.Volume = 0; host.Settings.StartPercent = 0;
            host.Settings.RandomStart = false;
            audio.Play(path, host.Settings, true);
            Open(audio);
            Pump(.1);
            check("Plus/minus enable for an active game clip", plus.IsEnabled && minus.IsEnabled);
            audio.Pause();
            var before = audio.ClipRemaining;
            var position = audio.Position;
            plus.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // With ClipSeconds set to 15, plus should raise the progress maximum to 20; minus then
            // returns it to 15.
            check("Plus button adds five seconds and updates progress immediately",
                Math.Abs(audio.ClipRemaining - before - 5) < .001 &&
                ((ProgressBar)controls["ProgressBar_Bingo"]).Maximum == 20);
            minus.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            check("Minus button restores five seconds without seeking",
                Math.Abs(audio.ClipRemaining - before) < .001 && Math.Abs(audio.Position - position) < .02 &&
                ((ProgressBar)controls["ProgressBar_Bingo"]).Maximum == 15);
            // Selects the Jukebox Bingo tab and forces layout so the 1280×700 snapshot shows the
            // timing controls.
            var tabs = ((DockPanel)host.Content).Children.OfType<TabControl>().Single();
            tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => t.Header.ToString() == "Jukebox Bingo");
            host.UpdateLayout();
            Rendering.Save((FrameworkElement)host.Content,
                Path.Combine(output, "jukebox-time-controls.png"), 1280, 700);
            audio.Stop();
            check("Stopping disables timing controls", !plus.IsEnabled && !minus.IsEnabled);
        }
        finally { host.Close(); }
    }
}
