/*
 * Builds the slide-making tab and runs the slideshow shown on the audience display. It also
 * restyles the host window and its dialogs with the modern theme. Slideshow calls share one state:
 * slideOpening holds the token of the open in flight, requestedSlideIndex holds its target, and
 * slideIndex with activeSlidePath describe the slide that was actually delivered.
 * OpenSlideshowItem stages a new item while the old one stays paused on screen, waits for the
 * audience to acknowledge it, and only then commits it. ScheduleSlideAdvance and AdvanceSlideshow
 * then drive timed advancing from the slideElapsed stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the tab with two generators that each render an offscreen 1920x1080 Border to a PNG
    /// through Rendering.Save. The back color input is shared by both generators.
    /// </summary>
    private void BuildSlideCreation()
    {
        TextBox text = Ui.Input("", 620), background = Ui.Input("Black", 140), foreground = Ui.Input("White", 140), size = Ui.Input("60", 80);
        text.AcceptsReturn = true; text.Height = 200;
        TextBox image = Ui.Input("", 500);
        Tab("Create Slide Content", Ui.Stack(
            Ui.Label("Make a Text Slide", 22), text,
            Ui.Row(Ui.Label("Back color", 14), background, Ui.Label("Text color", 14), foreground, Ui.Label("Font size", 14), size),
            Ui.Row(Ui.Button("Create", () =>
            {
                string? output = Ui.Save("PNG image|*.png", "message.png");
                if (output is null) return;
                // The Viewbox scales the fixed 1500-wide wrapped text to fit the area left inside
                // the 80 margin, which is 1760x920. Long text shrinks instead of being clipped.
                Border preview = new() { Width = 1920, Height = 1080, Background = Ui.Brush(background.Text), Child = new Viewbox { Margin = new Thickness(80), Child = new TextBlock { Text = text.Text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Width = 1500, FontSize = Ui.Number(size, 6, 400), Foreground = Ui.Brush(foreground.Text) } } };
                Rendering.Save(preview, output, 1920, 1080); status.Text = $"Slide created: {output}";
            })),
            Ui.Label("Make an Image Slide", 22),
            Ui.Row(image, Ui.Button("Browse", () => { string? source = Ui.Open("Images|*.png;*.jpg;*.gif"); if (source is not null) image.Text = source; })),
            Ui.Button("Create Image Slide", () =>
            {
                // The check runs before the save dialog, so the user is never asked for an output
                // path when no source image exists.
                if (!File.Exists(image.Text)) throw new FileNotFoundException("Select an image first.");
                string? output = Ui.Save("PNG image|*.png", "image-slide.png");
                if (output is null) return;
                // Uniform stretch keeps the image's aspect ratio, so the chosen back color shows
                // in the letterbox bars.
                Border preview = new() { Width = 1920, Height = 1080, Background = Ui.Brush(background.Text), Child = new System.Windows.Controls.Image { Source = Ui.Bitmap(image.Text), Stretch = System.Windows.Media.Stretch.Uniform } };
                Rendering.Save(preview, output, 1920, 1080);
            })));
    }
    private void PrintCards(bool numbered)
    {
        // Save runs only after the modal dialog has closed.
        new PrintCardsWindow(Settings, Store, numbered) { Owner = this }.ShowDialog();
        Save();
    }
    /// <summary>
    /// The preview panel is recolored only if it exists. The live audience is recolored only while
    /// it is visible in slides mode.
    /// </summary>
    private void ChangeSlideBackground(string color)
    {
        Settings.SlideBackground = color;
        if (slidePreviewBackground is not null) slidePreviewBackground.Background = Ui.Brush(color);
        if (audienceMode == "slides" && audience?.IsVisible == true) audience.SlideBackground(color);
    }
    /// <summary>
    /// The comparison ignores case, so "clip.MP4" counts as video. OpenSlideshowItem uses this test
    /// to choose between the video and image paths.
    /// </summary>
    private static bool IsMp4(string path) => string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase);
    private void LoadSlideLibrary()
    {
        try
        {
            // Lists only top-level files with the accepted extensions, matched without regard to
            // case, and sorts them by name ignoring case. A missing folder yields an empty list.
            slidePaths = Directory.Exists(Settings.SlideFolder)
                ? [.. Directory.EnumerateFiles(Settings.SlideFolder).Where(path =>
                    Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".mp4")
                    .Order(StringComparer.OrdinalIgnoreCase)]
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission errors are absorbed here. The list is emptied and the reason
            // is shown; any other exception propagates.
            slidePaths = [];
            status.Text = "Could not list slideshow files: " + exception.Message;
        }
        slideFolder.ItemsSource = slidePaths;
    }
    /// <summary>
    /// Re-aligns playback after Settings.Slides has changed. For example, if "b.png" is shown at
    /// index 1 and item 0 is removed, index 1 no longer matches, so IndexOf moves the index and
    /// selection to 0. A path that was removed entirely gives -1, and the audience is hidden. If
    /// the path appears twice, IndexOf picks the first copy.
    /// </summary>
    private void SyncSlideshowSelection()
    {
        if (activeSlidePath is null)
            return;
        // Any pending open is cancelled first, because its index may refer to the old order of the
        // list.
        CancelSlideOpen();
        if (slideIndex >= 0 && slideIndex < Settings.Slides.Count && Settings.Slides[slideIndex] == activeSlidePath)
            return;
        slideIndex = Settings.Slides.IndexOf(activeSlidePath);
        if (slideIndex < 0)
        {
            HideAudience();
            return;
        }
        slideSelected.SelectedIndex = slideIndex;
    }
    private void StartSlideshow()
    {
        if (Settings.Slides.Count == 0)
            throw new InvalidOperationException("Add slides to the selected list first.");
        slideAutoAdvance = true;
        // This is the resume path. If nothing is opening, the audience is visible in slides mode
        // and the current slide is still the selected or unselected active one, playback continues
        // in place without reloading.
        if (slideOpening is null && audienceMode == "slides" && audience?.IsVisible == true &&
            slideIndex >= 0 && slideIndex < Settings.Slides.Count &&
            (slideSelected.SelectedIndex < 0 || slideSelected.SelectedIndex == slideIndex) &&
            activeSlidePath == Settings.Slides[slideIndex])
        {
            audience.Place(Settings.Monitor);
            slidePaused = false;
            ResumeSlide();
            return;
        }
        // With no selection (-1) the show starts at item 0.
        int first = Math.Max(0, slideSelected.SelectedIndex);
        if (Settings.ShuffleSlides)
        {
            // Shuffles Settings.Slides in place through a span over the list's storage. The list
            // view is refreshed, the show starts from the new first item, and Save persists the
            // new order.
            Random.Shared.Shuffle(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(Settings.Slides));
            slideSelected.Items.Refresh(); first = 0;
            Save();
        }
        ShowSlideshowItem(first);
    }
    private void MoveSlideshow(int step)
    {
        if (Settings.Slides.Count == 0) return;
        // Manual navigation during an operator pause ends automatic advancing.
        if (slidePaused) slideAutoAdvance = false;
        // While an open is in flight, the step starts from its target. Repeated Next presses
        // therefore keep moving forward instead of reopening the slide after the one on screen. If
        // no slide was ever shown (index -1), the show goes to the selection instead of stepping.
        int current = requestedSlideIndex ?? slideIndex, next = current < 0 ? Math.Max(0, slideSelected.SelectedIndex) : current + step;
        // Example with 5 slides at index 4 and step 1: next is 5, which is past the end. It wraps
        // to 0 only when LoopSlides is on; otherwise nothing happens.
        if (next >= Settings.Slides.Count)
        {
            if (!Settings.LoopSlides) return;
            next = 0;
        }
        // Clamping means Previous on index 0 reopens item 0. There is no backward wrap.
        ShowSlideshowItem(Math.Max(0, next));
    }
    private void AdvanceSlideshow()
    {
        // The timer is stopped first, so each schedule produces at most one advance.
        slideTimer.Stop();
        if (!slideAutoAdvance || slidePaused || slideOpening is not null || Settings.SlideSeconds <= 0) return;
        if (audienceMode != "slides" || audience?.IsRequested != true)
        {
            // The operator closed the slideshow; the idle timer should not resume it.
            ResetSlideshowPlayback();
            return;
        }
        // Without looping, the show stops on the last slide and turns auto-advance off instead of
        // stepping past the end.
        if (!Settings.LoopSlides && slideIndex >= Settings.Slides.Count - 1)
        {
            slideAutoAdvance = false;
            return;
        }
        MoveSlideshow(1);
    }
    /// <summary>
    /// The task is discarded. The open reports its own failures through the status text.
    /// </summary>
    private void ShowSlideshowItem(int index) => _ = OpenSlideshowItem(index);
    /// <summary>
    /// Each call creates its own token source and stores it in slideOpening. A newer call cancels
    /// it through CancelSlideOpen, so only the latest request commits. The using statement disposes
    /// the token only after the finally block has run.
    /// </summary>
    private async Task OpenSlideshowItem(int index)
    {
        slideTimer.Stop();
        CancelSlideOpen();
        slidePaused = false; // A navigation must not inherit an explicit operator pause.
        using CancellationTokenSource opening = new();
        slideOpening = opening;
        requestedSlideIndex = index;
        slideElapsed.Stop();
        // The next item stays hidden until both decode and synchronized delivery finish.
        slideVideo?.Pause();
        slideImage?.Pause();
        if (audienceMode == "slides" && audience?.IsVisible == true) audience.PauseSlide(true);
        // These locals own staged items until commit. Setting them to null after handing them over
        // keeps the finally block from disposing anything committed.
        IsolatedSlideVideo? staged = null;
        SlideshowImage? stagedImage = null;
        string path = Settings.Slides[index];
        try
        {
            // A missing file is raised inside the try, so the general catch turns it into a status
            // message.
            if (!File.Exists(path)) throw new FileNotFoundException("Slide file is missing: " + path);
            System.Windows.Controls.Image? sharedImage = null;
            if (IsMp4(path))
            {
                staged = new(Store.Folder);
                // The staged player is published in stagedSlideVideo so that a newer navigation
                // can dispose it through CancelSlideOpen.
                stagedSlideVideo = staged;
                staged.Open(path);
                // Waits up to 6 seconds for the first frame, and can be cancelled. A timeout
                // raises TimeoutException, which the catch turns into the "did not produce a
                // frame" message.
                await staged.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6), opening.Token);
                staged.CheckReady();
                staged.UpdatePreview();
            }
            else
            {
                // Decode the complete image before exposing it.
                stagedImage = new(sharedImage = new());
                stagedImage.Open(path);
                stagedImage.Pause();
            }
            // Cancellation and window closing are checked again, because either can happen during
            // the await.
            opening.Token.ThrowIfCancellationRequested();
            if (closed) return;
            if (audienceMode != "slides" || audience?.IsRequested != true) ShowAudience("slides");
            AudienceClient client = Audience();
            // The client returns a sequence number for this delivery. The loop polls Acknowledged
            // every 20 ms for up to 6 seconds. For example, with sequence 12 and Acknowledged at
            // 11 it keeps waiting, and at 12 it proceeds.
            long sequence = staged is not null ? client.SlideVideo(staged.Channel, Settings) : client.Image(path, Settings);
            Stopwatch wait = Stopwatch.StartNew();
            while (client.Acknowledged < sequence)
            {
                opening.Token.ThrowIfCancellationRequested();
                if (wait.Elapsed >= TimeSpan.FromSeconds(6))
                    throw new IOException("The audience display did not accept this slide. Choose another slide or retry.");
                await Task.Delay(20, opening.Token);
            }
            opening.Token.ThrowIfCancellationRequested();
            // Readiness is checked again because the video may have changed state during the
            // acknowledgement wait.
            staged?.CheckReady();
            // This is the commit. The previous video and image are disposed, and the staged items
            // become the active ones.
            DisposeSlideVideo();
            slideImage?.Dispose();
            slideImage = stagedImage;
            stagedImage = null;
            slideVideo = staged;
            staged = null;
            stagedSlideVideo = null;
            slideVideoEnded = false;
            slideIndex = index;
            requestedSlideIndex = null;
            activeSlidePath = path;
            slideSelected.SelectedIndex = index;
            slidePreview.Source = slideVideo?.Image ?? sharedImage?.Source;
            // The handlers compare slideVideo against this player, so events from a player that
            // has since been replaced are ignored.
            if (slideVideo is IsolatedSlideVideo player)
            {
                player.Ended += () =>
                { if (slideVideo == player && !closed) { slideVideoEnded = true; ScheduleSlideAdvance(); } };
                player.Failed += error => FailSlideVideo(player, error);
            }
            // The timer starts only when the playback state reaches the audience.
            slideElapsed.Restart();
            // slidePaused can be true here because ToggleSlideshowPause is allowed while an open
            // is in flight. The new slide then arrives paused, with its stopwatch stopped.
            if (slidePaused)
            {
                slideElapsed.Stop();
                client.PauseSlide(true);
            }
            else
            {
                slideVideo?.Play();
                slideImage?.Resume();
                client.PauseSlide(false);
            }
            // Ownership is released before scheduling, because ScheduleSlideAdvance does nothing
            // while slideOpening is set.
            if (slideOpening == opening) slideOpening = null;
            ScheduleSlideAdvance();
            // Either refreshes the countdown through ClockTick or clears the audience countdown.
            if (clockTimer.IsEnabled) ClockTick(); else client.Countdown(null, Settings);
            status.Text = Path.GetFileName(path);
        }
        catch (OperationCanceledException) when (opening.IsCancellationRequested)
        {
            // A newer selection owns the slideshow state; older audience work may finish later.
        }
        catch (Exception exception)
        {
            // Only the call that still owns the open reports its error. Failures from a superseded
            // or closed open are dropped.
            if (slideOpening != opening || closed) return;
            slideAutoAdvance = false;
            // If an earlier slide is still shown, the show stays paused on it so that no timer
            // resumes it.
            slidePaused = activeSlidePath is not null;
            status.Text = $"Slideshow could not open {Path.GetFileName(path)}: " +
                (exception is TimeoutException ? "The video did not produce a frame in time." : exception.Message);
        }
        finally
        {
            // Disposes whatever was staged but never committed, such as after a cancel or failure.
            // Shared fields are cleared only if this call still owns them.
            staged?.Dispose();
            stagedImage?.Dispose();
            if (slideOpening == opening) { slideOpening = null; stagedSlideVideo = null; requestedSlideIndex = null; }
        }
    }
    /// <summary>
    /// Called from a player's Failed event. Auto-advance is stopped and the show is paused, so a
    /// broken video does not loop into the next slide unattended.
    /// </summary>
    private void FailSlideVideo(IsolatedSlideVideo player, string error)
    {
        if (slideVideo != player) return; // A delayed callback must not fail a newer item.
        slideAutoAdvance = false;
        slidePaused = true;
        slideTimer.Stop();
        slideElapsed.Stop();
        DisposeSlideVideo();
        status.Text = "Slideshow video failed: " + error;
    }
    /// <summary>
    /// Images advance after SlideSeconds. Videos wait until they end. For example, with 10 seconds
    /// and 3.5 elapsed, the timer is set to 6.5 seconds. A 40-second video that has ended gives
    /// -30, which becomes 0.02 seconds, so it advances right away.
    /// </summary>
    private void ScheduleSlideAdvance()
    {
        slideTimer.Stop();
        if (!slideAutoAdvance || slidePaused || slideOpening is not null || Settings.SlideSeconds <= 0 ||
            (slideVideo is not null && !slideVideoEnded)) return;
        // slideElapsed is stopped during pauses, so paused time does not count toward the
        // interval.
        double remaining = Settings.SlideSeconds - slideElapsed.Elapsed.TotalSeconds;
        slideTimer.Interval = TimeSpan.FromSeconds(Math.Max(0.02, remaining));
        slideTimer.Start();
    }
    private void ToggleSlideshowPause()
    {
        // Toggling is allowed while the first slide is still opening. OpenSlideshowItem then
        // honours the pause when it commits.
        if (activeSlidePath is null && slideOpening is null) return;
        slidePaused = !slidePaused;
        if (slidePaused)
        {
            slideTimer.Stop(); slideElapsed.Stop(); slideVideo?.Pause(); slideImage?.Pause();
            if (audience is not null) audience.PauseSlide(true);
        }
        else ResumeSlide();
    }
    private void ResumeSlide()
    {
        // Start continues the stopwatch rather than resetting it, so the time already spent on the
        // slide still counts.
        slideElapsed.Start();
        slideVideo?.Play();
        slideImage?.Resume();
        if (audience is not null) audience.PauseSlide(false);
        ScheduleSlideAdvance();
    }
    private void CancelSlideOpen()
    {
        // Shared fields are cleared before Cancel. As a result, the cancelled call's finally block
        // sees that it no longer owns slideOpening and leaves newer state alone.
        var opening = slideOpening; slideOpening = null; requestedSlideIndex = null; opening?.Cancel();
        var staged = stagedSlideVideo; stagedSlideVideo = null; staged?.Dispose();
    }
    private void DisposeSlideVideo()
    {
        IsolatedSlideVideo? old = slideVideo;
        // The field is cleared before Dispose, so a callback raised during disposal fails the
        // slideVideo == player checks and is ignored.
        slideVideo = null; slideVideoEnded = false; old?.Dispose();
    }
    private void ResetSlideshowPlayback()
    {
        slideTimer.Stop(); CancelSlideOpen(); slideElapsed.Reset();
        // An index of -1 with no active path makes MoveSlideshow start from the selection and
        // makes StartSlideshow skip its resume path.
        slideAutoAdvance = slidePaused = false; slideIndex = -1; activeSlidePath = null;
        slideImage?.Dispose(); slideImage = null; slidePreview.Source = null;
        DisposeSlideVideo();
    }
    private void SetAudienceMode(string mode)
    {
        // Leaving slides mode, or switching modes while an open is in flight, stops all slideshow
        // playback.
        if (mode != "slides" && (audienceMode == "slides" || slideOpening is not null))
            ResetSlideshowPlayback();
        audienceMode = mode;
    }
    private void HideAudience()
    {
        if (audienceMode == "slides" || slideOpening is not null) ResetSlideshowPlayback();
        audience?.Hide();
        jukeboxAudience = false;
        display.Content = "Display is Off";
    }
    public bool ModernDarkMode => modernDark;
    /// <summary>
    /// Merges the modern theme dictionary, restores the saved dark-mode choice (default dark), and
    /// sizes the window to at most 1280x740 within the work area. It then rebuilds parts of the
    /// legacy pages. The size control is wrapped with the progressive controls, plan controls and a
    /// verification button are added, and a header with theme and music transport buttons is
    /// inserted. The theme is applied last, once every element exists.
    /// </summary>
    private void RestoreModernLayouts()
    {
        modernTheme = new ResourceDictionary
        {
            Source = new Uri("/JukeboxBingo;component/Themes/DalveBexTheme.xaml", UriKind.Relative)
        };
        Resources.MergedDictionaries.Add(modernTheme);
        modernDark = Store.Load<bool?>("host-dark-mode") ?? true;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "Jukebox Bingo";
        MinWidth = 800;
        MinHeight = 480;
        Width = Math.Min(1280, SystemParameters.WorkArea.Width);
        Height = Math.Min(740, SystemParameters.WorkArea.Height);
        tabs.Style = (Style)modernTheme["LaptopTabs"];
        foreach (TabItem tab in tabs.Items) tab.Style = (Style)modernTheme["NavTab"];
        tabs.BorderThickness = new Thickness(0);
        tabs.Margin = new Thickness(0, 4, 0, 0);
        Panel sizePanel = (Panel)size.Parent;
        int column = Grid.GetColumn(size), row = Grid.GetRow(size);
        int columnSpan = Grid.GetColumnSpan(size), rowSpan = Grid.GetRowSpan(size);
        // The control is removed before being re-added elsewhere, because a WPF element can have
        // only one parent. The wrapper takes over its grid cell, its spans and its margin.
        sizePanel.Children.Remove(size);
        StackPanel controls = new() { Margin = size.Margin };
        Grid.SetColumn(controls, column); Grid.SetRow(controls, row);
        Grid.SetColumnSpan(controls, columnSpan); Grid.SetRowSpan(controls, rowSpan);
        var playTypeControl = CreateProgressiveControls();
        playTypeControl.Margin = new Thickness(0, 0, 0, 3);
        controls.Children.Add(playTypeControl);
        size.Margin = new Thickness(0);
        controls.Children.Add(size);
        sizePanel.Children.Add(controls);
        var jukeboxLayout = LegacyPages["Jukebox Bingo"];
        // The cast chain requires this element to be a Border whose child is a Grid. Any other
        // layout throws InvalidCastException.
        var setup = (Grid)((Border)jukeboxLayout.Elements["DoubleBufferedTableLayoutPanel7"]).Child;
        RestorePlaybackTimeControls(setup, jukeboxLayout);
        var planControls = CreateProgressivePlanControls();
        planControls.Margin = new Thickness(6);
        Grid.SetColumn(planControls, 1);
        Grid.SetRow(planControls, 2);
        Grid.SetRowSpan(planControls, 3);
        setup.Children.Add(planControls);
        AddSongNotes(setup, jukeboxLayout);
        var bingoTemplate = LegacyPages["Bingo"].Elements;
        var control = Ui.Button("Verification Game", () => BeginNumberGame());
        control.Content = new TextBlock
        {
            Text = "Verification\nGame", TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        control.Margin = new Thickness(3);
        control.Padding = new Thickness(2);
        control.FontSize = 19;
        control.FontWeight = FontWeights.Bold;
        Grid.SetColumn(control, 0);
        Grid.SetRow(control, 4);
        ((Grid)bingoTemplate["DoubleBufferedTableLayoutPanel40"]).Children.Add(control);
        // The new button is registered under this key so that code looking up page elements by
        // name can find it.
        bingoTemplate["RBingo_veri"] = control;
        gameLog.TextAlignment = TextAlignment.Left;
        gameLog.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
        gameLog.VerticalContentAlignment = VerticalAlignment.Top;
        numberedHistory.TextAlignment = TextAlignment.Left;
        numberedHistory.VerticalAlignment = VerticalAlignment.Top;
        if (Content is DockPanel shell)
        {
            shell.Margin = new Thickness(8);
            DockPanel header = new() { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
            modernThemeButton = Ui.Button("Light Mode", () => ApplyModernTheme(!modernDark));
            modernThemeButton.MinHeight = 28;
            modernThemeButton.Padding = new Thickness(10, 3, 10, 3);
            DockPanel.SetDock(modernThemeButton, Dock.Right);
            header.Children.Add(modernThemeButton);
            StackPanel music = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var musicElements = LegacyPages["Music"].Elements;
            (string glyph, string id, string tip)[] transports =
            [
                ("|◀", "PlayerPrevious", "Previous"), ("▶", "PlayerPlay", "Play"),
                ("▶|", "PlayerNext", "Next"), ("Ⅱ", "PlayerPause", "Pause"),
                ("■", "PlayerStop", "Stop")
            ];
            foreach (var item in transports)
            {
                var source = (System.Windows.Controls.Button)musicElements[item.id];
                // Each header button raises Click on the matching button of the Music page, so
                // both buttons run the same handlers.
                var transport = Ui.Button(item.glyph, () => source.RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)));
                transport.ToolTip = item.tip; transport.Width = 48; transport.MinHeight = 28; transport.Padding = new Thickness(3);
                music.Children.Add(transport);
            }
            header.Children.Add(music);
            DockPanel.SetDock(header, Dock.Top);
            shell.Children.Insert(0, header);
        }
        RestoreLaptopPages();
        Ui.DialogTheme = ThemeModernDialog;
        ApplyModernTheme(modernDark);
    }
    /// <summary>
    /// modernDark is recorded even when no theme is loaded yet. The brushes are replaced inside the
    /// merged dictionary, so elements bound to those keys pick up the new colors. The choice is
    /// stored under "host-dark-mode", which RestoreModernLayouts reads. The button label names the
    /// mode it would switch to.
    /// </summary>
    public void ApplyModernTheme(bool dark)
    {
        modernDark = dark;
        if (modernTheme is null) return;
        foreach ((string key, string value) in new[]
        {
            ("PageBrush", dark ? "#101A23" : "#EEF2F5"), ("HeaderBrush", "#0B2345"),
            ("PanelBrush", dark ? "#1B2834" : "#FFFFFF"), ("PanelAltBrush", dark ? "#243442" : "#F2F5F7"),
            ("BorderBrush", dark ? "#344757" : "#C7D0D8"), ("TextBrush", dark ? "#F4F7FA" : "#18212A"),
            ("MutedBrush", dark ? "#AAB6C1" : "#5D6B77"), ("ScriptBrush", dark ? "#2D2918" : "#FFF6D8"),
            ("ScriptBorderBrush", dark ? "#806A18" : "#B69C4B"), ("ScriptTextBrush", dark ? "#FFF1C0" : "#493D13"),
            ("BlueBrush", dark ? "#153450" : "#24313D"), ("BlueBorderBrush", dark ? "#3498DB" : "#087ED1"),
            ("BlueHoverBrush", dark ? "#214A6D" : "#1494EB"), ("HostTabStripBrush", dark ? "#2B2E32" : "#EEF2F5"),
            ("HostTabBrush", dark ? "#0D2748" : "#0B2345"), ("HostTabBorderBrush", dark ? "#8099AF" : "#344757"),
            ("HostTabTextBrush", dark ? "#F7F9FB" : "#C8D1D9")
        }) modernTheme[key] = Ui.Brush(value);
        Background = (Brush)modernTheme["PageBrush"];
        Foreground = (Brush)modernTheme["TextBrush"];
        tabs.Background = Background;
        tabs.BorderBrush = Background;
        if (Content is FrameworkElement shell) ThemeModernSurface(shell);
        if (modernThemeButton is not null) modernThemeButton.Content = dark ? "Light Mode" : "Dark Mode";
        Store.Save("host-dark-mode", dark);
    }
    /// <summary>
    /// Every dialog is fitted to the screen. The audience window, preview windows and card or
    /// verification windows keep their own look and are not themed.
    /// </summary>
    public void ThemeModernDialog(Window window)
    {
        FitLaptopDialog(window);
        if (modernTheme is null || window is AudienceWindow || window.Title.Contains("Preview", StringComparison.OrdinalIgnoreCase) ||
            window.Title.StartsWith("Bingo Card ", StringComparison.Ordinal) || window.Title.StartsWith("Card Verification", StringComparison.Ordinal)) return;
        // The Contains check stops the dictionary from being merged twice when the same window is
        // themed again.
        if (!window.Resources.MergedDictionaries.Contains(modernTheme)) window.Resources.MergedDictionaries.Add(modernTheme);
        window.Background = (Brush)modernTheme["PageBrush"];
        window.Foreground = (Brush)modernTheme["TextBrush"];
        window.FontFamily = new FontFamily("Segoe UI");
        if (window.Content is FrameworkElement surface) ThemeModernSurface(surface);
    }
    private void ThemeModernSurface(FrameworkElement surface)
    {
        if (modernTheme is null) return;
        Brush page = (Brush)modernTheme["PageBrush"], panel = (Brush)modernTheme["PanelBrush"], ink = (Brush)modernTheme["TextBrush"];
        // ApplyTheme is started on the surface with an empty seen set and the page, panel and text
        // brushes.
        var pass = new ThemePass { seen = [], page = page, panel = panel, ink = ink }; ApplyTheme(surface, false, false, ref pass);
    }
}
