/*
 * Builds and drives a borderless audience-facing WPF window that shows one mode at a time: plain
 * or styled text, a game song caption with an animated bingo pattern, logos and slideshow images,
 * game video frames with a caption overlay, a number-bingo board, or a claim screen. Everything is
 * stacked in a two-row canvas: the background image and a layers grid share the top row, and a
 * countdown bar sits in the bottom row. Most public display methods first call Countdown(null),
 * Configure and often RestoreLayers, which reset the shared overlays before the method turns its
 * own mode on. Numbers and ShowClaim replace the layers' children outright, and RestoreLayers
 * rebuilds them later.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.IO;
using JukeboxBingo.Core;
using JukeboxBingo.Presentation;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;

namespace JukeboxBingo.Wpf;

public class AudienceWindow : Window
{
    /// <summary>
    /// Caption overlay for game video; it starts collapsed and is shown only by SetVideoCaption.
    /// </summary>
    private readonly Grid videoCaptionLayer = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly FittedSongText videoCaptionText = new();
    /// <summary>
    /// Alpha 51 of 255 gives a black backing at about 20% opacity behind the caption text.
    /// </summary>
    private readonly Border videoCaptionBacking = new()
    {
        ClipToBounds = true,
        Background = new SolidColorBrush(Color.FromArgb(51, 0, 0, 0))
    };
    private readonly Grid canvas = new(), layers = new();
    private readonly Image background = new() { Stretch = Stretch.Fill };
    private readonly TextBlock text = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 80 };
    private readonly FittedSongText songText = new() { Visibility = Visibility.Collapsed };
    private readonly Border songArea = new() { ClipToBounds = true, IsHitTestVisible = false };
    private readonly TextMessageDisplay messageText = new();
    /// <summary>
    /// messageView hosts the full-screen message from DisplayText, and textView scales the plain
    /// text block uniformly inside a 30-pixel margin.
    /// </summary>
    private readonly Viewbox messageView = new() { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed }, textView = new() { Margin = new Thickness(30), Stretch = Stretch.Uniform };
    private readonly TextBlock countdown = new()
    {
        FontFamily = new FontFamily("Arial"),
        FontSize = 28,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(20, 8, 20, 8),
        Foreground = Brushes.White
    };
    /// <summary>
    /// Starts at zero height so the canvas's 88-star row takes the whole window until Countdown
    /// shows a value.
    /// </summary>
    private readonly RowDefinition countdownRow = new() { Height = new GridLength(0) };
    private readonly Border countdownBar = new() { Background = Brushes.Black, Visibility = Visibility.Collapsed };
    private readonly SlideshowImage slideshow;
    private readonly Image picture = new() { Stretch = Stretch.Uniform };
    /// <summary>
    /// These fixed 5x5, 220-pixel values hold only until SetPattern first runs, which switches the
    /// grid to stretch and resizes it to the game's size.
    /// </summary>
    private readonly UniformGrid pattern = new() { Rows = 5, Columns = 5, Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly Image footerLogo = new() { Stretch = Stretch.Uniform };
    private readonly Grid footer = new();
    /// <summary>
    /// Each tick advances to the next pattern mask, so a multi-frame pattern cycles about once
    /// every 0.9 seconds per frame.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer patternTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
    /// <summary>
    /// Keeps counting up across ticks, and DrawPattern takes it modulo masks.Length to pick the
    /// frame.
    /// </summary>
    private int patternFrame;
    /// <summary>
    /// Empty until SetPattern runs, and DrawPattern then draws every cell unmarked.
    /// </summary>
    private HashSet<int>[] masks = Array.Empty<HashSet<int>>();
    /// <summary>
    /// Chosen once in the constructor and used to find the bundled logo and passed to
    /// NumberedBingoDisplay.
    /// </summary>
    private readonly string assetsDirectory;

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    // Win32: moves the window onto a selected display
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Lays out the caption overlay as a grid with rows in a 1:3 ratio and columns in a 15:85
    /// ratio, matching the footer's columns so the pattern keeps its left-hand slot when moved
    /// here. The caption backing goes in the top row, right column.
    /// </summary>
    private void InitializeVideoCaption()
    {
        videoCaptionLayer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        videoCaptionLayer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        videoCaptionLayer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15, GridUnitType.Star) });
        videoCaptionLayer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85, GridUnitType.Star) });
        // Spans both rows of the layers grid, so the overlay covers the whole picture area.
        Grid.SetRowSpan(videoCaptionLayer, 2);
        Grid.SetColumn(videoCaptionBacking, 1);
        // Overrides the field initializer: the layer must take hits so that pattern buttons moved
        // into it stay clickable, while the caption backing itself lets clicks through.
        videoCaptionLayer.IsHitTestVisible = true;
        videoCaptionBacking.IsHitTestVisible = false;
        videoCaptionBacking.Child = videoCaptionText;
        videoCaptionLayer.Children.Add(videoCaptionBacking);
    }

    /// <summary>
    /// Resets to a black, empty stage before video frames arrive. Configure is called after
    /// RestoreLayers, so the overlays are hidden and the settings' background image is loaded, and
    /// then the background image and colour are cleared again.
    /// </summary>
    public void PrepareGameVideo(Settings settings)
    {
        Countdown(null);
        RestoreLayers();
        Configure(settings);
        picture.Source = null;
        text.Text = "";
        background.Source = null;
        Background = Brushes.Black;
    }

    /// <summary>
    /// Called per frame. The pattern is moved from the footer into the caption overlay only on the
    /// first frame, because the Contains check fails once it has moved. The caption is then
    /// refreshed.
    /// </summary>
    public void ShowGameVideoFrame(System.Windows.Media.ImageSource frame, AudienceMessage message)
    {
        picture.Source = frame;
        if (footer.Children.Contains(pattern))
        {
            footer.Children.Remove(pattern);
            videoCaptionLayer.Children.Add(pattern);
            Grid.SetColumn(pattern, 0);
            Grid.SetRow(pattern, 0);
        }
        SetVideoCaption(message);
    }

    /// <summary>
    /// Chooses the caption from GameDisplayText: "Artist", "Title" or "None" pick that text or an
    /// empty string, and any other value joins artist and title with a newline. Artist and Title
    /// are filled separately only for "Artist &amp; Title". For example, "Title" with title "Song"
    /// shows just "Song" in the general foreground colour.
    /// </summary>
    public void SetVideoCaption(AudienceMessage message)
    {
        var displayText = message.Settings.GameDisplayText;
        var artist = message.Artist ?? "";
        var title = message.Title ?? "";
        videoCaptionText.Value = displayText == "Artist" ? artist : displayText == "Title" ? title : displayText == "None" ? "" : artist + "\n" + title;
        videoCaptionText.Artist = displayText == "Artist & Title" ? artist : null;
        videoCaptionText.Title = displayText == "Artist & Title" ? title : null;
        // Only in "Artist" mode does the main text take GameArtistColor, and it falls back to
        // Foreground when that colour is null.
        videoCaptionText.Foreground = Ui.Brush(displayText == "Artist" ? message.Settings.GameArtistColor ?? message.Settings.Foreground : message.Settings.Foreground);
        videoCaptionText.ArtistForeground = Ui.Brush(message.Settings.GameArtistColor ?? message.Settings.Foreground);
        // The cast assumes Ui.Brush returns a SolidColorBrush for the shadow colour.
        videoCaptionText.Effect = message.Settings.GameTextShadow ? new System.Windows.Media.Effects.DropShadowEffect { Color = ((SolidColorBrush)Ui.Brush(message.Settings.GameShadowColor)).Color, BlurRadius = 6, ShadowDepth = 8 } : null;
        // The semi-transparent backing is hidden when the caption is blank, so the "None" mode
        // leaves no dark band over the video.
        videoCaptionBacking.Visibility = string.IsNullOrWhiteSpace(videoCaptionText.Value) ? Visibility.Collapsed : Visibility.Visible;
        videoCaptionLayer.Visibility = Visibility.Visible;
        // When the pattern is shown, the caption keeps to the 85% column beside it. Otherwise it
        // spans both columns to use the full width.
        Grid.SetColumn(videoCaptionBacking, message.ShowPattern ? 1 : 0);
        Grid.SetColumnSpan(videoCaptionBacking, message.ShowPattern ? 1 : 2);
    }

    /// <summary>
    /// Reverses the move in ShowGameVideoFrame. Inserting at index 0 puts the pattern back before
    /// the footer logo, matching the constructor's child order.
    /// </summary>
    private void RestoreVideoLayout()
    {
        if (videoCaptionLayer.Children.Contains(pattern))
        {
            videoCaptionLayer.Children.Remove(pattern);
            footer.Children.Insert(0, pattern);
            Grid.SetColumn(pattern, 0);
            Grid.SetRow(pattern, 0);
        }
    }

    public TextMessageDisplay MessageDisplay => messageText;

    public FittedSongText SongDisplay => songText;

    /// <summary>
    /// Raised with a cell index from 0 to Rows*Columns-1 when a pattern button is clicked.
    /// </summary>
    public event Action<int>? CustomCell;

    /// <summary>
    /// Uses the shared assets folder only if it is given and exists on disk. Otherwise it falls
    /// back to the Assets folder next to the executable.
    /// </summary>
    public AudienceWindow(string? sharedAssetsDirectory = null)
    {
        var bundledAssets = Path.Combine(AppContext.BaseDirectory, "Assets");
        assetsDirectory = sharedAssetsDirectory is not null && Directory.Exists(sharedAssetsDirectory) ? sharedAssetsDirectory : bundledAssets;
        Title = "Jukebox Bingo Audience";
        Width = 1280;
        Height = 720;
        Background = Brushes.Black;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        slideshow = new SlideshowImage(picture);
        InitializeVideoCaption();
        songArea.Child = songText;
        Grid.SetRow(songArea, 0);
        textView.Child = text;
        canvas.Children.Add(background);
        canvas.Children.Add(layers);
        // The countdown row uses a 12-star height when visible, so against this 88-star row the
        // bar takes 12% of the window.
        canvas.RowDefinitions.Add(new RowDefinition { Height = new GridLength(88, GridUnitType.Star) });
        canvas.RowDefinitions.Add(countdownRow);
        countdownBar.Child = new Viewbox { Stretch = Stretch.Uniform, Child = countdown };
        Grid.SetRow(countdownBar, 1);
        canvas.Children.Add(countdownBar);
        Content = canvas;
        // Picture, text, message view and the caption overlay span both rows. The song text uses
        // the 75% top row and the footer the 25% bottom row.
        layers.RowDefinitions.Add(new RowDefinition { Height = new GridLength(75, GridUnitType.Star) });
        layers.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25, GridUnitType.Star) });
        // The footer puts the pattern in the narrow left column and the logo in the wide right
        // column.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85, GridUnitType.Star) });
        Grid.SetColumn(footerLogo, 1);
        footer.Children.Add(pattern);
        footer.Children.Add(footerLogo);
        Grid.SetRow(footer, 1);
        // Child order sets stacking: later children draw on top, so the message view and footer
        // cover the picture. RestoreLayers rebuilds this same order.
        layers.Children.Add(picture);
        layers.Children.Add(textView);
        layers.Children.Add(songArea);
        layers.Children.Add(videoCaptionLayer);
        layers.Children.Add(footer);
        Grid.SetRowSpan(picture, 2);
        Grid.SetRowSpan(textView, 2);
        messageView.Child = messageText;
        Grid.SetRowSpan(messageView, 2);
        layers.Children.Add(messageView);
        // Escape only hides the window, so it can be shown again without being rebuilt.
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Hide(); };
        // Pauses the slideshow whenever the window becomes hidden, whether through Escape, Place
        // or ShowJukebox.
        IsVisibleChanged += (_, _) => { if (!IsVisible) slideshow.Pause(); };
        patternTimer.Tick += (_, _) => DrawPattern();
    }

    /// <summary>
    /// Moves the window over the bounds of the given monitor. If Monitors finds no monitor for that
    /// index, the window is hidden instead.
    /// </summary>
    public void Place(int index)
    {
        var bounds = Monitors.ForNumber(Monitors.List(), index);
        if (bounds is null)
        {
            Hide();
            return;
        }
        // Width and height come from the edge differences. For example, left 1920 and right 3840
        // give a width of 1920.
        SetWindowPos(new WindowInteropHelper(this).EnsureHandle(), 0, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, 0x0040);
    }

    /// <summary>
    /// Fills the second screen and shows the window. It returns false and hides the window when
    /// there is no second screen or SetWindowPos reports failure, so callers can react.
    /// </summary>
    public bool ShowJukebox()
    {
        var bounds = Monitors.SecondScreen(Monitors.List());
        if (bounds is null || !SetWindowPos(new WindowInteropHelper(this).EnsureHandle(), 0, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, 0x0014))
        {
            Hide();
            return false;
        }
        Show();
        return true;
    }

    /// <summary>
    /// Shared reset used by most modes. It hides the caption, message and song overlays, shows the
    /// plain text view, applies colours, clears the margin, and loads the background image only if
    /// its file exists.
    /// </summary>
    public void Configure(Settings settings)
    {
        videoCaptionLayer.Visibility = Visibility.Collapsed;
        messageView.Visibility = Visibility.Collapsed;
        songText.Visibility = Visibility.Collapsed;
        textView.Visibility = Visibility.Visible;
        Background = Ui.Brush(settings.Background);
        text.Foreground = Ui.Brush(settings.Foreground);
        layers.Margin = new Thickness(0);
        background.Source = File.Exists(settings.BackgroundImage) ? Ui.Bitmap(settings.BackgroundImage) : null;
    }

    /// <summary>
    /// Shows a full-screen message. Everything else is cleared or collapsed first, and the
    /// background is set last so TextBackground overrides the colour Configure applied.
    /// </summary>
    public void DisplayText(string value, Settings settings)
    {
        RestoreLayers();
        Configure(settings);
        background.Source = null;
        picture.Source = null;
        text.Text = "";
        textView.Visibility = Visibility.Collapsed;
        patternTimer.Stop();
        pattern.Visibility = Visibility.Collapsed;
        Countdown(null);
        footer.Visibility = Visibility.Collapsed;
        messageText.Configure(value, settings);
        messageView.Visibility = Visibility.Visible;
        Background = Ui.Brush(settings.TextBackground);
    }

    /// <summary>
    /// Same as Text, but the shadow effect is removed afterwards.
    /// </summary>
    public void Result(string value, Settings settings) { Text(value, settings); text.Effect = null; }

    public void Text(string value, Settings settings)
    {
        Countdown(null);
        Configure(settings);
        pattern.Visibility = Visibility.Collapsed;
        patternTimer.Stop();
        picture.Source = null;
        text.Text = value;
        text.FontFamily = new FontFamily(settings.TextFont);
        text.FontSize = settings.TextSize;
        text.Foreground = Ui.Brush(settings.TextForeground);
        Background = Ui.Brush(settings.TextBackground);
        text.Effect = settings.TextShadow ? new System.Windows.Media.Effects.DropShadowEffect { Color = ((SolidColorBrush)Ui.Brush(settings.TextShadowColor)).Color, BlurRadius = 6, ShadowDepth = 8 } : null;
        // Matches on the end of the setting: a value ending in "Left" or "Right" aligns that way,
        // and anything else is centred.
        text.TextAlignment = settings.TextAlignment.EndsWith("Left") ? TextAlignment.Left : settings.TextAlignment.EndsWith("Right") ? TextAlignment.Right : TextAlignment.Center;
    }

    /// <summary>
    /// Shows a game song in the top row with the footer and pattern below. The plain text block is
    /// also filled but stays collapsed behind the song text.
    /// </summary>
    public void Song(string value, Settings settings, int size, string selected, HashSet<int>? custom, bool showPattern, string? artist = null, string? title = null)
    {
        Countdown(null);
        Configure(settings);
        textView.Visibility = Visibility.Collapsed;
        songText.Visibility = Visibility.Visible;
        songText.Value = value;
        songText.Foreground = Ui.Brush(settings.GameDisplayText == "Artist" ? settings.GameArtistColor ?? settings.Foreground : settings.Foreground);
        songText.ArtistForeground = Ui.Brush(settings.GameArtistColor ?? settings.Foreground);
        songText.Artist = null;
        songText.Title = null;
        // In "Artist & Title" mode, explicit artist and title win. Otherwise the value is split at
        // its first newline, so "A\nB\nC" gives artist "A" and title "B\nC". Without a newline,
        // both stay null.
        if (settings.GameDisplayText == "Artist & Title")
            if (artist is not null && title is not null)
            {
                songText.Artist = artist;
                songText.Title = title;
            }
            else if (value.Contains('\n'))
            {
                var parts = value.Split('\n', 2);
                songText.Artist = parts[0];
                songText.Title = parts[1];
            }
        songText.Effect = settings.GameTextShadow ? new System.Windows.Media.Effects.DropShadowEffect { Color = ((SolidColorBrush)Ui.Brush(settings.GameShadowColor)).Color, BlurRadius = 6, ShadowDepth = 8 } : null;
        // Limits the hidden text view to the top row so it would not run under the footer.
        Grid.SetRowSpan(textView, 1);
        footer.Visibility = Visibility.Visible;
        var footerLogoPath = Path.Combine(assetsDirectory, "a_2nd_screen_logo.png");
        // The footer logo is left empty when the bundled file is missing.
        footerLogo.Source = File.Exists(footerLogoPath) ? Ui.Bitmap(footerLogoPath) : null;
        text.Text = value;
        text.FontFamily = new FontFamily("Arial");
        text.FontSize = 80;
        text.Foreground = Ui.Brush(settings.Foreground);
        text.Effect = settings.GameTextShadow ? new System.Windows.Media.Effects.DropShadowEffect { Color = ((SolidColorBrush)Ui.Brush(settings.GameShadowColor)).Color, BlurRadius = 6, ShadowDepth = 8 } : null;
        picture.Source = null;
        text.TextAlignment = TextAlignment.Center;
        SetPattern(size, selected, custom, showPattern);
    }

    /// <summary>
    /// Shows the custom logo if its file exists, then the bundled logo. If neither exists, the
    /// picture is empty.
    /// </summary>
    public void Logo(Settings settings)
    {
        Countdown(null);
        Configure(settings);
        patternTimer.Stop();
        pattern.Visibility = Visibility.Collapsed;
        text.Text = "";
        var configuredLogo = File.Exists(settings.CustomLogo) ? settings.CustomLogo : Path.Combine(assetsDirectory, "a_2nd_screen_logo.png");
        picture.Source = File.Exists(configuredLogo) ? Ui.Bitmap(configuredLogo) : null;
    }

    /// <summary>
    /// Clears to the slide stage first, then lets the slideshow load the path into the shared
    /// picture element.
    /// </summary>
    public void Image(string path, Settings settings)
    {
        SlideImage(null, settings);
        slideshow.Open(path);
    }

    public void PauseSlide(bool paused)
    {
        if (paused) slideshow.Pause();
        else slideshow.Resume();
    }

    public void SetSlideBackground(string color)
    {
        Background = Ui.Brush(color);
    }

    /// <summary>
    /// Stops any running slideshow before replacing the picture, so a later slide tick cannot
    /// overwrite the new source.
    /// </summary>
    public void SlideImage(System.Windows.Media.ImageSource? source, Settings settings)
    {
        slideshow.Stop();
        Configure(settings);
        background.Source = null;
        SetSlideBackground(settings.SlideBackground);
        text.Text = "";
        pattern.Visibility = Visibility.Collapsed;
        patternTimer.Stop();
        picture.Source = source;
    }

    /// <summary>
    /// A null or empty value hides the bar and collapses its row to zero height. Colours change
    /// only when settings are passed, so calls with null keep the last clock colours.
    /// </summary>
    public void Countdown(string? value, Settings? settings = null)
    {
        countdown.Text = value ?? "";
        var visible = !string.IsNullOrEmpty(value);
        if (settings is not null)
        {
            countdownBar.Background = Ui.Brush(settings.ClockBackground);
            countdown.Foreground = Ui.Brush(settings.ClockForeground);
        }
        countdownBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        countdownRow.Height = visible ? new GridLength(12, GridUnitType.Star) : new GridLength(0);
    }

    /// <summary>
    /// Switches the grid from its initial fixed size to stretching over the footer cell, sets a
    /// size-by-size grid, and restarts at frame 0. The timer runs only when the pattern is visible
    /// and has more than one mask to cycle.
    /// </summary>
    public void SetPattern(int size, string selected, HashSet<int>? custom, bool visible)
    {
        pattern.Width = pattern.Height = double.NaN;
        pattern.HorizontalAlignment = HorizontalAlignment.Stretch;
        pattern.VerticalAlignment = VerticalAlignment.Stretch;
        pattern.Rows = pattern.Columns = size;
        pattern.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        masks = Patterns.Masks(size, selected, custom);
        patternFrame = 0;
        DrawPattern();
        if (visible && masks.Length > 1) patternTimer.Start();
        else patternTimer.Stop();
    }

    /// <summary>
    /// Rebuilds all buttons on each call. With 3 masks, successive calls draw masks 0, 1, 2, 0 and
    /// so on.
    /// </summary>
    private void DrawPattern()
    {
        pattern.Children.Clear();
        var marked = masks.Length == 0 ? new HashSet<int>() : masks[patternFrame++ % masks.Length];
        for (var i = 0; i < pattern.Rows * pattern.Columns; i++)
        {
            // Copies the loop variable so each click handler reports its own cell index.
            var cell = i;
            var button = new Button
            {
                Margin = new Thickness(2),
                Padding = new Thickness(0),
                Background = marked.Contains(i) ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.LightGray,
                MinHeight = 0
            };
            button.Click += (_, _) => CustomCell?.Invoke(cell);
            pattern.Children.Add(button);
        }
    }

    /// <summary>
    /// Clears every layer and shows only the claim screen. The next RestoreLayers call rebuilds the
    /// normal layers because the picture is then missing.
    /// </summary>
    public void ShowClaim(string state)
    {
        RestoreLayers();
        patternTimer.Stop();
        Countdown(null);
        (background.Source, picture.Source, layers.Margin) = (null, null, new Thickness(0));
        layers.Children.Clear();
        var screen = new BingoClaimScreen(state);
        Grid.SetRowSpan(screen, 2);
        layers.Children.Add(screen);
    }

    /// <summary>
    /// Acts only while the layers hold just the number display that Numbers created, so calls in
    /// other modes are ignored. The duration is clamped to 0 to 30000 ms.
    /// </summary>
    public void RollNumber(int number, int milliseconds)
    {
        if (layers.Children.Count == 1 && layers.Children[0] is NumberedBingoDisplay display)
            display.Roll(number, TimeSpan.FromMilliseconds(Math.Clamp(milliseconds, 0, 30000)));
    }

    /// <summary>
    /// Replaces all layers with a fresh number-bingo display. A null settings value uses a default
    /// Settings, and a missing background colour key falls back to LightGray.
    /// </summary>
    public void Numbers(IReadOnlyList<int> calls, int? animated = null, Settings? settings = null)
    {
        slideshow.Stop();
        patternTimer.Stop();
        pattern.Visibility = Visibility.Collapsed;
        text.Text = "";
        picture.Source = null;
        background.Source = null;
        Countdown(null);
        layers.Margin = new Thickness(0);
        layers.Children.Clear();
        settings ??= new();
        Background = Ui.Brush(settings.NumberColors.GetValueOrDefault("rbingo_screen_background", "LightGray"));
        var display = new NumberedBingoDisplay(calls, animated, settings, assetsDirectory);
        Grid.SetRowSpan(display, 2);
        layers.Children.Add(display);
    }

    /// <summary>
    /// Like RollNumber, this does nothing unless the number display is the only layer.
    /// </summary>
    public void AnimateNumber(int? value)
    {
        if (layers.Children.Count == 1 && layers.Children[0] is NumberedBingoDisplay display)
            display.Animate(value);
    }

    /// <summary>
    /// Builds a preview of the selected number pattern as a 5x5 grid. An unknown pattern name
    /// yields 25 '0' characters, so every cell is drawn unselected. A '0' cell uses the
    /// not-selected colour, and any other character uses the selected colour.
    /// </summary>
    public static FrameworkElement NumberPatternView(Settings settings)
    {
        var value = NumberPatterns.Values.GetValueOrDefault(settings.NumberPattern, new string('0', 25));
        var stack = new StackPanel { Width = 170, Margin = new Thickness(12) };
        stack.Children.Add(Ui.Label(settings.NumberPattern, 18));
        var grid = new UniformGrid { Rows = 5, Columns = 5, Width = 160, Height = 160 };
        foreach (var cell in value)
            grid.Children.Add(new Border { Margin = new Thickness(2), Background = Ui.Brush(settings.NumberColors.GetValueOrDefault(cell == '0' ? "rbingo_pattern_not_selected" : "rbingo_pattern_selected", cell == '0' ? "Gainsboro" : "Lime")) });
        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Cancels slideshow and video layout changes, hides the overlays, and rebuilds the layer stack
    /// in constructor order if Numbers or ShowClaim replaced it. It also resets row spans that Song
    /// narrows and hides the footer.
    /// </summary>
    public void RestoreLayers()
    {
        slideshow.Stop();
        RestoreVideoLayout();
        videoCaptionLayer.Visibility = Visibility.Collapsed;
        messageView.Visibility = Visibility.Collapsed;
        songText.Visibility = Visibility.Collapsed;
        textView.Visibility = Visibility.Visible;
        if (!layers.Children.Contains(picture))
        {
            layers.Children.Clear();
            layers.Children.Add(picture);
            layers.Children.Add(textView);
            layers.Children.Add(songArea);
            layers.Children.Add(videoCaptionLayer);
            layers.Children.Add(footer);
            layers.Children.Add(messageView);
        }
        Grid.SetRowSpan(textView, 2);
        Grid.SetRowSpan(picture, 2);
        footer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Valid for 1 to 75: the letter index is (number-1)/15, so 16 gives "I16" and 75 gives "O75".
    /// Numbers of 76 and above index past "BINGO" and throw.
    /// </summary>
    public static string NumberName(int number) => $"{"BINGO"[(number - 1) / 15]}{number}";

    /// <summary>
    /// Disposes the slideshow and stops the pattern timer so neither keeps running against a
    /// closing window.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    { slideshow.Dispose(); patternTimer.Stop(); base.OnClosing(e); }
}
