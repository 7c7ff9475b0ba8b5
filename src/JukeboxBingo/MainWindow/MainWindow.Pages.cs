/*
 * Builds and refreshes the host-side pages of the main window: the number-calling board, the music
 * player and playlist, the text message editor, the slideshow with its countdown clock, a
 * tie-break spinner tick and a music tag validator. Each Build method creates controls, wires
 * handlers that write into Settings and usually call Save, and registers the page through Tab.
 * Shared state lives in fields such as numbers, remainingNumbers, catalog, musicIndex and the
 * clock fields. The audience window is pushed new content only when it is visible and audienceMode
 * matches the page, so pages never overwrite one another's audience display.
 */
#nullable enable
using System;
#pragma warning disable CS1591
using JukeboxBingo;
using JukeboxBingo.Core;
using JukeboxBingo.Presentation;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JukeboxBingo.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// The Viewbox with Uniform stretch scales the fixed 120-wide, size-100 text to fit whatever
    /// space the cell is given, so numbers and letters stay centred and in proportion at any board
    /// size.
    /// </summary>
    static Border HostNumberCell(string value, Brush background, Brush foreground) => new()
    {
        Margin = new(2),
        Background = background,
        Child = new Viewbox
        {
            Margin = new(3),
            Stretch = Stretch.Uniform,
            Child = new TextBlock
            {
                Text = value,
                Width = 120,
                FontFamily = new("Arial"),
                FontSize = 100,
                FontWeight = FontWeights.Bold,
                Foreground = foreground,
                TextAlignment = TextAlignment.Center
            }
        }
    };
    void RefillRemainingNumbers()
    {
        // The pool holds every number the current settings allow minus those already called;
        // Except also drops duplicates.
        remainingNumbers = NumberRules.Allowed(Settings).Except(numbers).ToList();
        // Shuffles the list's own backing storage in place, leaving the remaining numbers in
        // random order without allocating a new list.
        Random.Shared.Shuffle(CollectionsMarshal.AsSpan(remainingNumbers));
    }
    void DrawNumbers()
    {
        // With no numbers called, the pool is rebuilt, so a fresh game picks up any change in the
        // allowed numbers.
        if (numbers.Count == 0) RefillRemainingNumbers();
        // Shows "0" before the first call, otherwise the display name of the most recent number.
        numberLast.Text = numbers.Count == 0 ? "0" : AudienceWindow.NumberName(numbers[^1]);
        numberedCount.Text = numbers.Count.ToString();
        // Each colour is looked up by key in NumberColors, and the named fallback is used when the
        // key is absent.
        numberedCount.Foreground = Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_callcount_fore", "Black"));
        numberedCount.Background = Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_callcount_background", "White"));
        numberLast.Foreground = Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_lastcalledbox_fore", "Black"));
        numberLast.Background = Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_lastcalledbox_background", "White"));
        numberPattern.Background = Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_pattern_background", "White"));
        hostBoard.Background = Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_background", "White"));
        // The history lists every called number in call order, separated by spaces.
        numberedHistory.Text = string.Join(" ", numbers.Select(AudienceWindow.NumberName));
        numberPattern.Children.Clear();
        // An unknown pattern name falls back to 25 zeros, a 5×5 grid with nothing selected; each
        // '0' cell gets the not-selected colour and any other character the selected colour.
        string pattern = NumberPatterns.Values.GetValueOrDefault(Settings.NumberPattern, new string('0', 25));
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            numberPattern.Children.Add(new Border { Margin = new(1), Background = Ui.Brush(Settings.NumberColors.GetValueOrDefault(c == '0' ? "rbingo_pattern_not_selected" : "rbingo_pattern_selected", c == '0' ? "Gainsboro" : "Lime")) });
        }
        // The board is rebuilt from scratch on every call: per column one letter cell followed by
        // its 15 number cells, giving 80 children in total.
        hostBoard.Children.Clear();
        for (int column = 0; column < 5; column++)
        {
            hostBoard.Children.Add(HostNumberCell("BINGO"[column].ToString(),
                Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_letters_background", "Azure")),
                Ui.Brush(Settings.NumberColors.GetValueOrDefault("rbingo_letters_fore", "Black"))));
            for (int row = 1; row <= 15; row++)
            {
                // Column 0 (B) row 1 gives 1, and column 4 (O) row 15 gives 75, so each letter
                // covers a block of 15.
                int number = column * 15 + row;
                // Priority is last called, then called or in an inactive column (both shown as
                // previously called), then not called; numbers in disabled columns therefore look
                // already used.
                string part = numbers.Count > 0 && numbers[^1] == number ? "rbingo_lastcalled_background" :
                    numbers.Contains(number) || !NumberRules.ActiveColumn(Settings, column) ? "rbingo_prev_called_background" : "rbingo_not_called_background";
                // The foreground key is matched to the chosen background key, defaulting to Black.
                hostBoard.Children.Add(HostNumberCell(number.ToString(),
                    Ui.Brush(Settings.NumberColors.GetValueOrDefault(part, "White")),
                    Ui.Brush(Settings.NumberColors.GetValueOrDefault(part == "rbingo_lastcalled_background" ? "rbingo_last_called_fore" :
                        part == "rbingo_prev_called_background" ? "rbingo_prev_called_fore" : "rbingo_not_called_fore", "Black"))));
            }
        }
        // The audience board is refreshed only when it is visible and showing numbers.
        if (audience?.IsVisible == true && audienceMode == "numbers") audience.Numbers(numbers, null, Settings);
    }
    /// <summary>
    /// Subscribes handlers on shared controls such as musicSearch and folderTracks, so calling this
    /// more than once would attach duplicate handlers.
    /// </summary>
    void BuildMusic()
    {
        folderTracks.ItemsSource = catalog;
        playlist.ItemsSource = Settings.Playlist;
        playlistCount.Text = $"{Settings.Playlist.Count} Tracks";
        musicSearch.TextChanged += (_, _) => RefreshMusicSearch();
        musicSearchField.SelectionChanged += (_, _) => RefreshMusicSearch();
        var buttons = Ui.Row(Ui.Button("Folder", () =>
        {
            // Cancelling the folder dialog leaves the folder and catalog unchanged.
            if (Ui.Folder(Settings.MusicFolder) is not { } folder) return;
            Settings.MusicFolder = folder;
            // The rescan replaces the whole catalog; issues collects the files that could not be
            // read, reported as unreadable.
            catalog = MediaCatalog.Scan(folder, Settings.MusicSubfolders, false, out var issues);
            RefreshMusicSearch();
            status.Text = $"{catalog.Count} tracks, {issues.Count} unreadable.";
            Save();
        }), Ui.Button("Previous", () => { musicIndex = Math.Max(-1, musicIndex - 2); MusicNext(); }), Ui.Button("Play", () => { if (playlist.SelectedIndex >= 0) musicIndex = playlist.SelectedIndex - 1; MusicNext(); }), Ui.Button("Next", MusicNext), Ui.Button("Pause", musicAudio.TogglePause), Ui.Button("Stop", musicAudio.StopWithFade), Ui.Button("Fade Options", MusicFadeOptions), shuffleMusic, Ui.Label("Search"), musicSearch);
        // Add All takes the whole catalog, not just the current search matches, and duplicates are
        // allowed. Remove Selected snapshots the selection first, because removing entries changes
        // it; Remove drops the first matching path each time.
        var playlistButtons = Ui.Row(Ui.Button("Add All", () => { Settings.Playlist.AddRange(catalog.Select(t => t.Path)); RefreshPlaylist(); }), Ui.Button("Add Selected", () => { Settings.Playlist.AddRange(folderTracks.SelectedItems.Cast<Track>().Select(t => t.Path)); RefreshPlaylist(); }), Ui.Button("Remove Selected", () => { foreach (string path in playlist.SelectedItems.Cast<string>().ToArray()) Settings.Playlist.Remove(path); RefreshPlaylist(); }), Ui.Button("Remove All", () => { Settings.Playlist.Clear(); RefreshPlaylist(); }), Ui.Button("Save Playlist", () =>
        {
            // Writes one path per line with no M3U header.
            if (Ui.Save("Playlist|*.m3u", "playlist.m3u") is { } file) File.WriteAllLines(file, Settings.Playlist);
        }), Ui.Button("Open Playlist", () =>
        {
            if (Ui.Open("Playlists|*.m3u;*.txt") is not { } file) return;
            // Blank lines and '#' comment lines are skipped, and relative entries are resolved
            // against the playlist file's own folder. The list is replaced, not merged.
            Settings.Playlist = File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith('#')).Select(l => Path.IsPathRooted(l) ? l : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, l))).ToList();
            RefreshPlaylist();
        }));
        // Catalog on the left, playlist on the right.
        var lists = new Grid { ColumnDefinitions = { new(), new() } };
        lists.Children.Add(folderTracks);
        Grid.SetColumn(playlist, 1);
        lists.Children.Add(playlist);
        var panel = new DockPanel { Margin = new(8) };
        // Top-docked rows stack in the order they are added, and the last child, lists, fills the
        // remaining space.
        DockPanel.SetDock(buttons, Dock.Top);
        DockPanel.SetDock(playlistButtons, Dock.Top);
        DockPanel.SetDock(musicNow, Dock.Top);
        panel.Children.Add(buttons);
        panel.Children.Add(playlistButtons);
        panel.Children.Add(musicNow);
        panel.Children.Add(lists);
        Tab("Music", panel);
        // Double-clicking a catalog track appends it to the playlist.
        folderTracks.MouseDoubleClick += (_, _) => { if (folderTracks.SelectedItem is Track track) { Settings.Playlist.Add(track.Path); RefreshPlaylist(); } };
    }
    /// <summary>
    /// The whole catalog is filtered again on each keystroke or field change. An empty query
    /// matches every track, because Contains with an empty string is true.
    /// </summary>
    void RefreshMusicSearch()
    {
        string query = musicSearch.Text.Trim();
        var matches = catalog.Where(track =>
        {
            // With no field chosen, the default is "Artist & Title", which searches artist and
            // title joined by a space.
            string field = musicSearchField.SelectedItem as string ?? "Artist & Title";
            string value = field == "Artist" ? track.Artist : field == "Title" ? track.Title : track.Artist + " " + track.Title;
            return value.Contains(query, StringComparison.OrdinalIgnoreCase);
        }).ToList();
        folderTracks.ItemsSource = matches;
        musicSearchCount.Text = query.Length == 0 ? "" : $"{matches.Count} matches";
    }
    /// <summary>
    /// Resetting ItemsSource to null forces the list to re-read Settings.Playlist, which raises no
    /// change notifications; every playlist edit is also saved here.
    /// </summary>
    void RefreshPlaylist() { playlist.ItemsSource = null; playlist.ItemsSource = Settings.Playlist; playlistCount.Text = $"{Settings.Playlist.Count} Tracks"; Save(); }
    /// <summary>
    /// Shuffle picks any index and may replay the current track. Moving past the end in order stops
    /// playback and resets to -1, so the next call starts from the top. A missing file stops
    /// playback but keeps the index, so the following Next moves past it.
    /// </summary>
    void MusicNext()
    {
        if (Settings.Playlist.Count == 0) return;
        if (shuffleMusic.IsChecked == true) musicIndex = Random.Shared.Next(Settings.Playlist.Count);
        else musicIndex++;
        if (musicIndex >= Settings.Playlist.Count) { musicAudio.Stop(); musicIndex = -1; return; }
        string path = Settings.Playlist[musicIndex];
        if (!File.Exists(path)) { status.Text = "Playlist track is missing: " + path; musicAudio.Stop(); return; }
        playlist.SelectedIndex = musicIndex;
        musicNow.Text = Path.GetFileName(path);
        musicAudio.Play(path, MusicSettings(), false);
    }
    void RefreshTextDisplay()
    {
        // The preview is found by element name in the Text page layout; if it is absent, only the
        // audience is updated.
        if (LegacyPages.TryGetValue("Text", out var layout) && layout.Elements.GetValueOrDefault("gww_text_preview2") is Viewbox viewbox && viewbox.Child is TextMessageDisplay display) display.Configure(Settings.Text, Settings);
        if (audience?.IsVisible == true && audienceMode == "text-editor") audience.DisplayText(Settings.Text, Settings);
    }
    void TextSettingsChanged()
    {
        // Every text setting change is saved first, then both the preview and the audience display
        // are redrawn.
        Save();
        RefreshTextDisplay();
    }
    void BuildText()
    {
        text.Text = Settings.Text;
        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.Height = double.NaN;
        var family = Ui.Combo(System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).Order(), Settings.TextFont, 240);
        // The current size is appended so the combo can select it even when it is not a standard
        // size; invariant formatting keeps, for example, 12.5 as "12.5" for the parse in the size
        // handler.
        var fontSizes = TextMessageDisplay.FontSizes.Append(Settings.TextSize).Distinct().Order().Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray();
        var size = Ui.Combo(fontSizes, Settings.TextSize.ToString(CultureInfo.InvariantCulture), 75);
        var fg = Ui.Input(Settings.TextForeground, 120); var bg = Ui.Input(Settings.TextBackground, 120);
        var align = Ui.Combo(["Top Left", "Top Center", "Top Right", "Middle Left", "Middle Center", "Middle Right", "Bottom Left", "Bottom Center", "Bottom Right"], Settings.TextAlignment, 180);
        var shadow = Ui.Check("Shadow", Settings.TextShadow);
        // Handlers are attached after the controls hold their initial values, so filling them does
        // not trigger saves.
        text.TextChanged += (_, _) => { Settings.Text = text.Text; TextSettingsChanged(); };
        family.SelectionChanged += (_, _) => { Settings.TextFont = (string)family.SelectedItem; TextSettingsChanged(); };
        // An unparsable size is ignored and leaves the setting unchanged.
        size.SelectionChanged += (_, _) => { if (double.TryParse((string)size.SelectedItem, CultureInfo.InvariantCulture, out double value)) { Settings.TextSize = value; TextSettingsChanged(); } };
        align.SelectionChanged += (_, _) => { Settings.TextAlignment = (string)align.SelectedItem; TextSettingsChanged(); };
        shadow.Checked += (_, _) => { Settings.TextShadow = true; TextSettingsChanged(); };
        shadow.Unchecked += (_, _) => { Settings.TextShadow = false; TextSettingsChanged(); };
        fg.TextChanged += (_, _) => { Settings.TextForeground = fg.Text; TextSettingsChanged(); };
        bg.TextChanged += (_, _) => { Settings.TextBackground = bg.Text; TextSettingsChanged(); };
        // Show switches the audience to text-editor mode before pushing the current text to it.
        Tab("Text", Ui.Stack(Ui.Row(Ui.Button("Open", () => { if (Ui.Open("Text files|*.txt") is {} file) { text.Text = File.ReadAllText(file); Settings.Text = text.Text; TextSettingsChanged(); } }), Ui.Button("Show", () => { ShowAudience("text-editor"); RefreshTextDisplay(); }), Ui.Button("Stop", HideAudience), Ui.Button("Save Edits", () => { if (Ui.Save("Text files|*.txt") is {} file) File.WriteAllText(file, text.Text); })), text, Ui.Row(family, size, Ui.Label("Text"), fg, Ui.Label("Back"), bg), Ui.Row(align, shadow)));
    }
    void BuildSlides()
    {
        // The delay is shown and parsed with the current culture, unlike the invariant text sizes.
        var delay = Ui.Input(Settings.SlideSeconds.ToString(), 70);
        var loop = Ui.Check("Loop Slides", Settings.LoopSlides);
        var shuffle = Ui.Check("Shuffle Slide Order", Settings.ShuffleSlides);
        slideSelected.ItemsSource = Settings.Slides;
        slideFolder.SelectionMode = slideSelected.SelectionMode = SelectionMode.Extended;
        LoadSlideLibrary();
        delay.ToolTip = "Seconds per image; 0 advances manually. Videos play to the end.";
        loop.Checked += (_, _) => { Settings.LoopSlides = true; Save(); };
        loop.Unchecked += (_, _) => { Settings.LoopSlides = false; Save(); };
        shuffle.Checked += (_, _) => { Settings.ShuffleSlides = true; Save(); };
        shuffle.Unchecked += (_, _) => { Settings.ShuffleSlides = false; Save(); };
        // Negative or unparsable delays are ignored; a valid value is saved and the pending slide
        // advance is rescheduled.
        delay.TextChanged += (_, _) => { if (double.TryParse(delay.Text, out double seconds) && seconds >= 0) { Settings.SlideSeconds = seconds; Save(); ScheduleSlideAdvance(); } };
        var buttons = Ui.Row(Ui.Button("Folder", () => { if (Ui.Folder(Settings.SlideFolder) is {} folder) { Settings.SlideFolder = folder; LoadSlideLibrary(); } }), Ui.Button("Previous", () => MoveSlideshow(-1)), Ui.Button("Start", () => Guard(StartSlideshow)), Ui.Button("Next", () => MoveSlideshow(1)), Ui.Button("Pause", ToggleSlideshowPause), Ui.Button("Stop", HideAudience), loop, shuffle, Ui.Label("Seconds"), delay);
        // Same add and remove rules as the playlist; Items.Refresh is needed because the list is
        // bound directly to Settings.Slides.
        var lists = Ui.Row(Ui.Button("Add All", () => { Settings.Slides.AddRange(slideFolder.Items.Cast<string>()); RefreshSlideSelection(); }), Ui.Button("Add Selected", () => { Settings.Slides.AddRange(slideFolder.SelectedItems.Cast<string>()); RefreshSlideSelection(); }), Ui.Button("Remove Selected", () => { foreach (var item in slideSelected.SelectedItems.Cast<string>().ToArray()) Settings.Slides.Remove(item); RefreshSlideSelection(); }), Ui.Button("Remove All", () => { Settings.Slides.Clear(); RefreshSlideSelection(); }));
        var folders = new Grid { Height = 200, ColumnDefinitions = { new(), new() } };
        folders.Children.Add(slideFolder);
        Grid.SetColumn(slideSelected, 1);
        folders.Children.Add(slideSelected);
        // Defaults to ten minutes from now in a sortable format; Start Clock parses it with the
        // invariant culture, and an unparsable entry throws from DateTime.Parse.
        var finish = Ui.Input(DateTime.Now.AddMinutes(10).ToString("yyyy-MM-dd HH:mm:ss"), 190);
        var game = Ui.Input("Game", 170); var end = Ui.Input("", 190);
        // The timer is stopped, one tick runs at once and the timer restarts, so the audience
        // shows the countdown immediately instead of after the first interval.
        var start = Ui.Button("Start Clock", () => { clockTarget = DateTime.Parse(finish.Text, CultureInfo.InvariantCulture); clockGame = game.Text; clockEnd = end.Text; clockTimer.Stop(); ShowAudience("slides"); ClockTick(); clockTimer.Start(); });
        // Right-click ends the countdown: the target is moved into the past so the tick shows
        // "starts Now!" and clears the audience countdown.
        start.MouseRightButtonUp += (_, _) => { clockTarget = DateTime.Now.AddSeconds(-1); ClockTick(); clockTimer.Stop(); };
        // Stop Clock clears the audience countdown but leaves the last status message.
        Tab("SlideShow", Ui.Stack(buttons, lists, folders, slidePreview, Ui.Row(Ui.Label("Countdown finish time"), finish, game, end, start, Ui.Button("Stop Clock", () => { clockTimer.Stop(); if (audience?.IsVisible == true && audienceMode == "slides") audience.Countdown(null, Settings); }))));
    }
    void RefreshSlideSelection() { slideSelected.Items.Refresh(); SyncSlideshowSelection(); Save(); }
    void ClockTick()
    {
        var remaining = clockTarget - DateTime.Now;
        // Minutes are truncated total minutes and seconds are the remainder, so 10 min 30 s gives
        // "starts in 10 minutes & 30 seconds."
        string message = remaining.TotalSeconds <= 0 ? "starts Now!" : $"starts in {(int)remaining.TotalMinutes} minutes & {remaining.Seconds} seconds.";
        status.Text = message;
        // Once time is up, null clears the audience countdown instead of showing the message.
        if (audience?.IsVisible == true && audienceMode == "slides") audience.Countdown(remaining.TotalSeconds <= 0 ? null : clockGame.Trim() + " " + message + " " + clockEnd.Trim(), Settings);
        if (remaining.TotalSeconds <= 0) clockTimer.Stop();
    }
    void TieTick()
    {
        int next;
        // Next(1, 100) yields 1 to 99, and the draw repeats until it differs from the value on
        // show, so each tick visibly changes.
        do next = Random.Shared.Next(1, 100); while (next.ToString() == tieValue.Text);
        tieValue.Text = next.ToString();
        UpdateTie();
        // While slowing, every tick lengthens the interval by 60 ms; from 410 ms it reaches 650 ms
        // after four ticks, and FinishTie is called.
        if (tieSlowing && (tieTimer.Interval += TimeSpan.FromMilliseconds(60)).TotalMilliseconds >= 650) FinishTie();
    }
    void BuildValidate()
    {
        var path = Ui.Input(Settings.BingoFolder, 520);
        var sub = Ui.Check("Incl Sub Folders", false);
        var results = new ListBox { Height = 300 };
        var artist = Ui.Input("", 260);
        var title = Ui.Input("", 260);
        // The scan results live in this local list, shared by the Validate and Save Tags handlers
        // through their closures.
        List<Track> tracks = [];
        results.SelectionChanged += (_, _) => { if (results.SelectedItem is Track selected) { artist.Text = selected.Artist; title.Text = selected.Title; } };
        // Validate writes music-validation.txt in Store.Folder, listing unreadable files first,
        // then tracks whose tags are unsuitable for cards. Save Tags refuses files inside a
        // protected folder, rewrites the tags, re-reads the track into the same list slot and
        // rebinds the list.
        Tab("Music Validate", Ui.Stack(Ui.Row(Ui.Label("Music Folder"), path, Ui.Button("Browse", () => { if (Ui.Folder(path.Text) is { } folder) path.Text = folder; }), sub), Ui.Row(Ui.Button("Validate", () => { tracks = MediaCatalog.Scan(path.Text, sub.IsChecked == true, false, out var issues); results.ItemsSource = tracks; status.Text = $"{tracks.Count} media files; {tracks.Count(t => !MediaCatalog.SuitableForCards(t))} unsuitable for printed music cards; {issues.Count} unreadable."; File.WriteAllLines(Path.Combine(Store.Folder, "music-validation.txt"), issues.Concat(tracks.Where(t => !MediaCatalog.SuitableForCards(t)).Select(t => t.Path + ": invalid artist/title tags."))); }), Ui.Button("Play Selected", () => { if (results.SelectedItem is Track selected) musicAudio.Play(selected.Path, new() { Volume = Settings.Volume }, false); }), Ui.Button("Stop", musicAudio.Stop)), results, Ui.Row(Ui.Label("Artist"), artist, Ui.Label("Title"), title), Ui.Button("Save Tags", () => { if (results.SelectedItem is not Track selected) return; if (IsProtected(selected.Path)) throw new InvalidOperationException("Copy media out of the supplied legacy folder before editing its tags."); MediaCatalog.SaveTags(selected.Path, artist.Text, title.Text); int index = tracks.IndexOf(selected); tracks[index] = MediaCatalog.Read(selected.Path, true); results.ItemsSource = null; results.ItemsSource = tracks; status.Text = "Tag Updated"; })));
    }
    /// <summary>
    /// Walks from the application folder up to the drive root and reports true if the path lies
    /// inside a "Jukebox Bingo" folder at any of those levels. The appended separator stops a
    /// sibling such as "Jukebox Bingo2" from matching, and the comparison ignores case.
    /// </summary>
    static bool IsProtected(string path)
    {
        string full = Path.GetFullPath(path);
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            string protectedFolder = Path.Combine(directory.FullName, "Jukebox Bingo");
            if (full.StartsWith(protectedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
