/*
 * Runs three slideshow playlists through the main window: the supplied GIFs, the logo re-encoded
 * as PNG, JPEG and BMP, and a mix of a GIF, an MP4 and a still. For each playlist it writes
 * settings to a fresh store, opens the window on that store, clicks Start, and polls the private
 * activeSlidePath field to record the order of slides shown. It then checks that two loops played
 * in order, that clearing the loop checkbox is saved, and that Stop clears the preview. The first
 * failed check throws, so formats.json is written only after every check has passed.
 */
namespace JukeboxBingo.Wpf;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using JukeboxBingo.Core;

internal static class SlideshowFormatTests
{
    const BindingFlags Hidden = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    public static async Task RunReport(string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<object>();
        // Prints and records each result, then throws on failure. This is why the report can
        // hard-code ok = true.
        void ok(string name, bool pass)
        {
            Console.WriteLine((pass ? "PASS " : "FAIL ") + name);
            checks.Add(new { name, pass });
            if (!pass) throw new InvalidOperationException(name);
        }
        // Sorting the file list makes the expected playlist order deterministic. The next check
        // requires exactly six files.
        var gifs = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "pre-game_slides"), "*.gif", SearchOption.AllDirectories).Order().ToArray();
        ok("All six supplied GIFs are available", gifs.Length == 6);
        var source = Ui.Bitmap(Path.Combine(AppContext.BaseDirectory, "Assets", "a_main_logo_stacked.png"));
        var stills = new List<string>();
        // Each encoder receives one frame of the same logo bitmap and writes it to "still." plus
        // the tuple's extension.
        foreach (var encoding in new[] { ("png", (BitmapEncoder)new PngBitmapEncoder()), ("jpg", new JpegBitmapEncoder()), ("bmp", new BmpBitmapEncoder()) })
        {
            var path = Path.Combine(output, "still." + encoding.Item1);
            encoding.Item2.Frames.Add(BitmapFrame.Create(source));
            using (var stream = File.Create(path)) encoding.Item2.Save(stream);
            stills.Add(path);
        }
        // The MP4 fixture is read from the parent directory of output; this method does not create
        // it.
        var mp4 = Path.Combine(Path.GetDirectoryName(output)!, "fixture-video.mp4");
        foreach (var group in new[] { ("GIF", gifs), ("still", stills.ToArray()), ("mixed", new[] { gifs[0], mp4, stills[0] }) })
        {
            var data = Path.Combine(output, group.Item1 + "-data");
            // Each group gets its own data directory. A 0.4 second slide time with looping turned
            // on lets two full passes fit well inside the 30 second polling limit.
            new Store(data).Save("settings", new Settings { Slides = group.Item2.ToList(), SlideSeconds = .4, Monitor = 0, LoopSlides = true });
            var host = new MainWindow(data);
            try
            {
                var controls = host.LegacyPages["SlideShow"].Elements;
                var list = (System.Windows.Controls.ListBox)controls["SlideShowSelectedListBox"];
                var start = (System.Windows.Controls.Button)controls["slideshow_start"];
                var stop = (System.Windows.Controls.Button)controls["slideshow_stop"];
                var preview = (System.Windows.Controls.Image)controls["slideshow_preview_image"];
                var field = typeof(MainWindow).GetField("activeSlidePath", Hidden)!;
                var seen = new List<string>();
                string? last = null;
                list.SelectedIndex = 0;
                // Raising ClickEvent directly invokes the button's click handlers without any
                // input simulation.
                start.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Only changes of the active path are recorded. For the six GIFs the loop waits
                // for 13 changes: two full passes plus the first slide of a third, which shows
                // that playback wrapped around.
                while (seen.Count < group.Item2.Length * 2 + 1 && clock.Elapsed.TotalSeconds < 30)
                {
                    var value = (string?)field.GetValue(host);
                    if (value != null && value != last) { seen.Add(value); last = value; }
                    await Task.Delay(20);
                }
                // The first 2n recorded paths must equal the playlist repeated twice. For example,
                // [a, b, c] must produce a, b, c, a, b, c.
                ok($"{group.Item1} playlist completes two automatic loops in order", seen.Count >= group.Item2.Length * 2 + 1 && seen.Take(group.Item2.Length * 2).SequenceEqual(group.Item2.Concat(group.Item2)));
                ((System.Windows.Controls.CheckBox)controls["loop_slides"]).IsChecked = false;
                // A new Store reads the settings back from disk, so this passes only if unchecking
                // the box was saved.
                ok($"{group.Item1} loop change persists", !new Store(data).Load<Settings>("settings").LoopSlides);
                stop.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                ok($"{group.Item1} Stop clears its preview", preview.Source == null);
                last = null;
            }
            finally { host.Close(); }
        }
        File.WriteAllText(Path.Combine(output, "formats.json"), JsonSerializer.Serialize(new { ok = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
