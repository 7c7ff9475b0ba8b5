/*
 * Builds the Bingo Options and Music Fade Options dialogs by creating WPF controls, storing each
 * one in a name-keyed map, and passing the map to LegacyLayout, which builds the window content
 * from a JSON layout file. Every control handler writes its value straight into Settings and calls
 * Save, so changes take effect at once and there is no OK or Cancel step. After building the bingo
 * dialog, the code looks up elements by name to hide some, shift margins and add extra controls.
 * Small helpers wrap the save-on-change pattern, and Flatten and Detach walk or empty an element
 * tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JukeboxBingo.Core;
using WinForms = System.Windows.Forms;

namespace JukeboxBingo.Wpf;

public partial class MainWindow
{
    public Window CreateLegacyBingoOptions()
    {
        // A null artist color takes the text color, so the artist swatch and later saves always
        // have a value.
        Settings.GameArtistColor ??= Settings.Foreground;
        var map = new Dictionary<string, FrameworkElement>();
        // Owner is set only while the main window is visible, because WPF rejects an owner window
        // that has not been shown.
        var dialog = new Window { Title = "Bingo Options", Width = 1061, Height = 644, Owner = IsVisible ? this : null, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        LegacyLayout layout = null!;
        // The folder text is saved when the box loses focus, not on each keystroke.
        var folder = Ui.Input(Settings.BingoFolder, 180); folder.LostKeyboardFocus += (_, _) => Guard(() => { Settings.BingoFolder = folder.Text; Save(); }); map["TextBox1"] = folder;
        // The browser opens at the folder currently typed. The text and setting change only when
        // the user accepts the dialog.
        map["Button2"] = Ui.Button("...", () => Guard(() => new WinForms.FolderBrowserDialog { Description = "Select Bingo Music Folder", ShowNewFolderButton = true, SelectedPath = folder.Text }.UseIfAccepted(d => { folder.Text = d.SelectedPath; Settings.BingoFolder = d.SelectedPath; Save(); })));
        // Sliders snap to whole steps in their range. For example, start percent runs from 0 to 80
        // and is saved on each change.
        LegacySlider(map, "TrackBar_startsongpercent", Settings.StartPercent, 0, 80, "Label_startsongpercent", " %", v => Settings.StartPercent = v);
        LegacySlider(map, "TrackBar_playsongforseconds", Settings.ClipSeconds, 5, 60, "Label_playsongforseconds", " seconds", v => Settings.ClipSeconds = v);
        LegacySlider(map, "TrackBar_fadein", Settings.FadeInSeconds, 1, 5, "Label_fadeinseconds", " seconds", v => Settings.FadeInSeconds = v);
        LegacySlider(map, "TrackBar_fadeout", Settings.FadeOutSeconds, 1, 5, "Label_fadeoutseconds", " seconds", v => Settings.FadeOutSeconds = v);
        CheckBox random = Option("", Settings.RandomStart, v => Settings.RandomStart = v);
        CheckBox fadeIn = Option("", Settings.FadeIn, v => Settings.FadeIn = v), fadeOut = Option("", Settings.FadeOut, v => Settings.FadeOut = v);
        map["CheckBox_randomstartposition"] = random; map["CheckBox_autofadeinenabled"] = fadeIn; map["CheckBox_autofadeoutenabled"] = fadeOut;
        // Both radios share a group, so checking one unchecks the other. Each radio sets
        // ReplayFromPause only when it becomes checked.
        map["continuefrompause"] = Radio("Continue Song", "bingo-resume", !Settings.ReplayFromPause, () => Settings.ReplayFromPause = false); map["replayfrompause"] = Radio("Replay Song", "bingo-resume", Settings.ReplayFromPause, () => Settings.ReplayFromPause = true);
        // The preview stacks the image over the border's color. The "Use Color" message shows only
        // when no image is loaded.
        var imagePreview = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(4) }; var previewMessage = new TextBlock { Text = "Use Color", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var imageStack = new Grid(); imageStack.Children.Add(imagePreview); imageStack.Children.Add(previewMessage);
        var preview = new Border { Name = "BackgroundPreview", Width = 239, Height = 118, Margin = new Thickness(796, 390, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = imageStack };
        // This reads the current Settings each time it runs. It is called after every appearance
        // change and once before the dialog is returned.
        void RenderBingoPreview()
        {
            preview.Background = Ui.Brush(Settings.Background);
            // An empty or missing path fails File.Exists, so the "Use Color" choice, stored as "",
            // shows only the color.
            imagePreview.Source = File.Exists(Settings.BackgroundImage) ? Ui.Bitmap(Settings.BackgroundImage) : null;
            previewMessage.Foreground = Ui.Brush(Settings.Foreground); previewMessage.Visibility = imagePreview.Source == null ? Visibility.Visible : Visibility.Collapsed;
        }
        map["screen_back"] = ColorButton(Settings.Background, v => { Settings.Background = v; RenderBingoPreview(); });
        map["screen_text_forecolor"] = ColorButton(Settings.Foreground, v => { Settings.Foreground = v; RenderBingoPreview(); });
        map["djbingo_text_shadow_color"] = ColorButton(Settings.GameShadowColor, v => { Settings.GameShadowColor = v; RenderBingoPreview(); });
        map["djbingo_text_shadow_onoff"] = Option("Text Shadow", Settings.GameTextShadow, v => { Settings.GameTextShadow = v; RenderBingoPreview(); });
        var text = Ui.Combo(["Artist", "Title", "Artist & Title", "None"], Settings.GameDisplayText, 180); text.SelectionChanged += (_, _) => Guard(() => { Settings.GameDisplayText = Ui.Text(text); Save(); RenderBingoPreview(); }); map["screen_text"] = text;
        // Lists files next to the executable whose extension, compared in lower case, is jpg, png
        // or gif. The list is empty when the folder does not exist.
        var images = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "background_images")) ? Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "background_images")).Where(p => new[] { ".jpg", ".png", ".gif" }.Contains(Path.GetExtension(p).ToLowerInvariant())).ToList() : [];
        // The combo shows file names, but the setting stores the full path. A selected name is
        // matched back to its path, and no match stores "", the same as "Use Color".
        var background = Ui.Combo(new[] { "Use Color" }.Concat(images.Select(p => Path.GetFileName(p))), string.IsNullOrEmpty(Settings.BackgroundImage) ? "Use Color" : Path.GetFileName(Settings.BackgroundImage), 180); background.SelectionChanged += (_, _) => Guard(() => { var selected = Ui.Text(background); Settings.BackgroundImage = selected == "Use Color" ? "" : images.FirstOrDefault(p => Path.GetFileName(p) == selected) ?? ""; Save(); RenderBingoPreview(); }); map["bingo_bg_image"] = background;
        var soundFiles = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "program_sounds")) ? Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "program_sounds"), "*.wav").Select(Path.GetFileNameWithoutExtension).ToArray()! : Array.Empty<string>();
        // Built-in sound names come first, then .wav names. Distinct drops a file whose name
        // equals a built-in entry.
        var sounds = new[] { "None", "Ta-Da!", "Computer No", "Ball Game", "Harp", "Harpsichord", "Winner" }.Concat(soundFiles).Distinct().ToArray();
        var winner = Ui.Combo(sounds, Settings.WinnerSound, 180); var loser = Ui.Combo(sounds, Settings.LoserSound, 180); winner.SelectionChanged += (_, _) => Guard(() => { Settings.WinnerSound = Ui.Text(winner); Save(); }); loser.SelectionChanged += (_, _) => Guard(() => { Settings.LoserSound = Ui.Text(loser); Save(); }); map["winning_sound"] = winner; map["losing_sound"] = loser;
        // The play buttons sound whatever is currently selected in each combo.
        map["play_winning"] = Ui.Button(">", () => Sound(Ui.Text(winner))); map["play_losing"] = Ui.Button(">", () => Sound(Ui.Text(loser)));
        var invalid = Ui.Combo(["No Limit", "1 Call", "2 Calls"], Settings.InvalidCalls, 180); invalid.SelectionChanged += (_, _) => Guard(() => { Settings.InvalidCalls = Ui.Text(invalid); Save(); }); map["allowed_invalid_calls_bingo"] = invalid;
        // The using statement disposes the dialog. The cards folder is saved only on OK.
        map["cards_button"] = Ui.Button("Cards", () => Guard(() => { using var d = new WinForms.FolderBrowserDialog { Description = "Select Card Folder", ShowNewFolderButton = true, SelectedPath = Settings.BingoCardsFolder }; if (d.ShowDialog() == WinForms.DialogResult.OK) { Settings.BingoCardsFolder = d.SelectedPath; Save(); } }));
        var trackList = new Button { Content = "List" }; var scanProgress = new ProgressBar();
        // The report is written to Songlist.txt in Store.Folder. The scan callback sets Maximum
        // before Value, so item 3 of 10 shows the bar at 30 percent.
        map["List"] = trackList; map["ProgressBar1"] = scanProgress; trackList.Click += (_, _) => Guard(() => { var list = Path.Combine(Store.Folder, "Songlist.txt"); File.WriteAllText(list, MediaCatalog.TrackReport(Settings.BingoFolder, MediaCatalog.InspectCards(Settings.BingoFolder, Settings.Subfolders, (i, n) => { scanProgress.Maximum = n; scanProgress.Value = i; }))); status.Text = $"Wrote {list}."; });
        // Only the color and fade/clip timing fields are copied from a fresh Settings; other
        // settings, such as start percent, are kept. The dialog closes, and BingoOptions is queued
        // so a new dialog is built from the reset values.
        map["ResetEffects"] = Ui.Button("Reset", () => Guard(() => { var defaults = new Settings(); Settings.GameArtistColor = defaults.GameArtistColor; Settings.Foreground = defaults.Foreground; Settings.Background = defaults.Background; Settings.GameShadowColor = defaults.GameShadowColor; Settings.MusicFadeInSeconds = defaults.MusicFadeInSeconds; Settings.MusicFadeOutSeconds = defaults.MusicFadeOutSeconds; Settings.ClipSeconds = defaults.ClipSeconds; Settings.FadeInSeconds = defaults.FadeInSeconds; Settings.FadeOutSeconds = defaults.FadeOutSeconds; Save(); answer.Foreground = Ui.Brush(Settings.Foreground); RefreshSong(); dialog.Close(); Dispatcher.BeginInvoke(new Action(BingoOptions)); }));
        map["CloseOptions"] = Ui.Button("Close", () => dialog.Close());
        layout = new LegacyLayout(map, "legacy-bingooptions-layout.json");
        // Every name the layout file places must already be in the map before Build runs.
        dialog.Content = layout.Build("bingooptions");
        foreach (var hidden in new[] { "screen_margin_left", "screen_margin_top", "screen_margin_right", "screen_margin_footer", "Label14", "Label13", "Label20", "Label12" }) layout.Elements[hidden].Visibility = Visibility.Collapsed;
        // GroupBox8 is assumed to be a Grid, because controls are added to its Children below.
        var appearance = (Grid)layout.Elements["GroupBox8"];
        appearance.Height = 295;
        // Moves the listed appearance controls up by 156 so they fit inside the shortened group.
        // For example, a top margin of 400 becomes 244.
        foreach (var name in new[] { "bingo_bg_image", "Label10", "djbingo_text_shadow_onoff", "Label17", "djbingo_text_shadow_color", "screen_text", "Label16", "screen_text_forecolor", "Label15", "screen_back" })
        {
            var element = layout.Elements[name];
            element.Margin = new Thickness(element.Margin.Left, element.Margin.Top - 156, element.Margin.Right, element.Margin.Bottom);
        }
        ((TextBlock)layout.Elements["Label16"]).Text = "Title Color";
        layout.Elements["Label16"].Margin = new Thickness(17, layout.Elements["Label16"].Margin.Top, 0, 0);
        layout.Elements["Label16"].Width = 133;
        // These controls move back down by 35 to make room for the artist row. Their net shift is
        // 121 upward.
        foreach (var name in new[] { "djbingo_text_shadow_onoff", "djbingo_text_shadow_color", "Label17", "screen_text" })
        {
            var element = layout.Elements[name];
            element.Margin = new Thickness(element.Margin.Left, element.Margin.Top + 35, element.Margin.Right, element.Margin.Bottom);
        }
        var artistLabel = new TextBlock { Text = "Artist Color", FontFamily = new FontFamily("Arial"), FontSize = 16, FontWeight = FontWeights.Bold, Width = 133, Height = 24, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(17, 130, 0, 0) };
        // This swatch is added directly to the appearance grid at a fixed position, just below the
        // artist label's top.
        var artistColor = ColorButton(Settings.GameArtistColor ?? Settings.Foreground, v => { Settings.GameArtistColor = v; RenderBingoPreview(); }); artistColor.Name = "ArtistColor"; artistColor.Width = 53; artistColor.Height = 29; artistColor.HorizontalAlignment = HorizontalAlignment.Left; artistColor.VerticalAlignment = VerticalAlignment.Top; artistColor.Margin = new Thickness(166, 129, 0, 0);
        appearance.Children.Add(artistLabel); appearance.Children.Add(artistColor);
        // The content built by LegacyLayout is assumed to be a Grid, so extra controls can be
        // placed on it by margin.
        var root = (Grid)dialog.Content;
        var subfolders = Option("Include subfolders", Settings.Subfolders, v => Settings.Subfolders = v); subfolders.HorizontalAlignment = HorizontalAlignment.Left; subfolders.VerticalAlignment = VerticalAlignment.Top; subfolders.Margin = new Thickness(140, 82, 0, 0);
        root.Children.Add(subfolders); root.Children.Add(preview);
        RenderBingoPreview();
        return dialog;
    }

    /// <summary>
    /// Uses the same map-and-layout pattern, but with a different layout file. Some keys match the
    /// bingo dialog, yet here they bind to the music fade settings.
    /// </summary>
    public Window CreateLegacyFadeOptions()
    {
        var map = new Dictionary<string, FrameworkElement>();
        var dialog = new Window { Title = "Music Fade Options", Width = 563, Height = 275, Owner = IsVisible ? this : null, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        LegacyLayout layout = null!;
        map["CheckBox_nofadein_on_start"] = Option("", Settings.MusicFadeStart, v => Settings.MusicFadeStart = v);
        map["CheckBox_autofadeinenabled"] = Option("", Settings.MusicFadePause, v => Settings.MusicFadePause = v);
        map["CheckBox_autofadeoutenabled"] = Option("", Settings.MusicFadeOut, v => Settings.MusicFadeOut = v);
        LegacySlider(map, "TrackBar_fadein", Settings.MusicFadeInSeconds, 1, 5, "Label_fadeinseconds", " seconds", v => Settings.MusicFadeInSeconds = v);
        LegacySlider(map, "TrackBar_fadeout", Settings.MusicFadeOutSeconds, 1, 5, "Label_fadeoutseconds", " seconds", v => Settings.MusicFadeOutSeconds = v);
        layout = new LegacyLayout(map, "legacy-options_fade-layout.json");
        dialog.Content = layout.Build("options_fade");
        return dialog;
    }

    /// <summary>
    /// Returns the root and its descendants depth-first, parent before children. It follows panel
    /// children, element content and decorator children; any other element adds only itself.
    /// </summary>
    private static List<FrameworkElement> Flatten(FrameworkElement root)
    {
        var all = new List<FrameworkElement> { root };
        if (root is Panel panel)
        {
            foreach (var child in panel.Children.OfType<FrameworkElement>()) all.AddRange(Flatten(child));
        }
        else if (root is ContentControl { Content: FrameworkElement content })
        {
            all.AddRange(Flatten(content));
        }
        else if (root is Decorator { Child: FrameworkElement inner })
        {
            all.AddRange(Flatten(inner));
        }
        return all;
    }

    /// <summary>
    /// Clears each element's child links so the children can be given a new parent, since a WPF
    /// element can have only one. Content that is not an element, such as text, is left in place.
    /// </summary>
    private static void Detach(List<FrameworkElement> elements)
    {
        foreach (var element in elements)
        {
            if (element is Panel panel) panel.Children.Clear();
            else if (element is ContentControl { Content: FrameworkElement } control) control.Content = null;
            else if (element is Decorator decorator) decorator.Child = null;
        }
    }

    /// <summary>
    /// The captured color is updated on each pick, so the swatch getter returns the latest choice.
    /// The picker uses the active window as its owner, or this window if none is active.
    /// </summary>
    private Button ColorButton(string color, Action<string> changed)
    {
        return LegacyColorPicker.Swatch(
            () => color,
            value =>
            {
                color = value;
                changed(value);
                Save();
            },
            () => Application.Current.Windows.OfType<Window>().FirstOrDefault(static w => w.IsActive) ?? this);
    }

    /// <summary>
    /// Registers both the slider and its value label in the map. The label shows the value plus the
    /// suffix, such as "15 seconds". The handler is attached after Value is set, so the starting
    /// value does not trigger a save.
    /// </summary>
    private Slider LegacySlider(Dictionary<string, FrameworkElement> map, string track, double value, double minimum, double maximum, string label, string suffix, Action<double> changed)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, TickFrequency = 1, IsSnapToTickEnabled = true };
        var text = Ui.Label(slider.Value + suffix);
        slider.ValueChanged += (_, _) => { text.Text = slider.Value + suffix; changed(slider.Value); Save(); };
        map[track] = slider; map[label] = text;
        return slider;
    }

    /// <summary>
    /// Uses Click rather than Checked, so only user clicks save; setting IsChecked in code does
    /// not.
    /// </summary>
    private CheckBox Option(string text, bool value, Action<bool> changed)
    {
        var check = Ui.Check(text, value);
        check.Click += (_, _) => { changed(check.IsChecked == true); Save(); };
        return check;
    }

    /// <summary>
    /// The handler is attached after IsChecked is set, so building the radio does not save.
    /// Unchecking it does not call changed.
    /// </summary>
    private RadioButton Radio(string text, string group, bool value, Action changed)
    {
        var radio = new RadioButton { Content = text, GroupName = group, IsChecked = value };
        radio.Checked += (_, _) => { changed(); Save(); };
        return radio;
    }

    /// <summary>
    /// On focus loss, the text is turned into a number by Ui.Number within minimum and maximum (0
    /// to 500 by default), then saved. Guard wraps the whole step.
    /// </summary>
    private TextBox NumberOption(double value, Action<double> changed, double minimum = 0, double maximum = 500)
    {
        var input = Ui.Input(value.ToString(), 180);
        input.LostKeyboardFocus += (_, _) => Guard(() => { changed(Ui.Number(input, minimum, maximum)); Save(); });
        return input;
    }
}

internal static class LegacyDialogExtensions
{
    /// <summary>
    /// Always disposes the value. A folder browser is shown, and the action runs only on OK; any
    /// other disposable runs the action right away.
    /// </summary>
    internal static void UseIfAccepted<T>(this T value, Action<T> action) where T : IDisposable
    {
        using (value)
        {
            if (value is WinForms.FolderBrowserDialog dialog)
            {
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    action(value);
                }
            }
            else
            {
                action(value);
            }
        }
    }
}
