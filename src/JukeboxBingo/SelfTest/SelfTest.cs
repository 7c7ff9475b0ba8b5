/*
 * Runs an end-to-end verification of the card generator, the file formats, the host and audience
 * windows, printing and media playback, and writes every artifact into the folder named by the
 * last command-line argument. Each assertion goes through the local Check helper, which records
 * the name and result and throws on the first failure, so a run either stops at the failing check
 * or ends by writing self-test.json. Later sections reuse state built by earlier ones: the 40
 * synthetic tracks, the numbered set, the host window, the tagged-music folder and the printed set
 * numbers. Some checks read or set private MainWindow members through reflection. Pump runs a
 * nested dispatcher frame so that timers, media events and audience acknowledgements can progress
 * while the test waits. Media fixtures and the reference DAT are read from the parent of the
 * output folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using JukeboxBingo.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

#nullable disable

namespace JukeboxBingo.Wpf;

/// <summary>
/// Holds the Run entry point plus two helpers that the checks use: Descendants walks a logical
/// element tree, and MeasureTextPixels finds the bright text area in a rendered PNG.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Everything runs in one pass on the calling thread, which has to be able to create WPF
    /// windows and run a dispatcher. Only the last element of args is used; an empty array makes
    /// Last throw before any check runs.
    /// </summary>
    public static void Run(string[] args)
    {
        // Resolved to a full path, and every artifact path below is combined from it.
        var output = Path.GetFullPath(args.Last());
        // CreateDirectory does nothing when the folder already exists, so a rerun writes into the
        // same folder and overwrites most artifacts in place.
        Directory.CreateDirectory(output);
        // Anonymous { name, passed } records. Because Check throws on the first failure, this list
        // only ever holds passing entries plus at most one failing one, and the JSON report at the
        // end is written only when nothing threw.
        var checks = new List<object>();
        void Check(string name, bool passed)
        {
            checks.Add(new { name, passed });
            // The exception message is the check name, so whoever starts the self-test can read
            // the failing check straight from the exception.
            if (!passed) throw new InvalidOperationException(name);
        }

        // Builds tracks 1 to 40 with paths song1.mp3 to song40.mp3 in the output folder. This
        // method never creates those files, so the card checks below rely only on paths and
        // captions.
        var tracks = Enumerable.Range(1, 40).Select(TestTrack).ToList();
        // This is a local function, so the Select above can use it even though it is declared
        // after that line.
        JukeboxBingo.Core.Track TestTrack(int n) => new JukeboxBingo.Core.Track(Path.Combine(output, $"song{n}.mp3"),
            "Artist " + n, "Title " + n, 180);
        // For each grid size (3, 4 and 5), creates a set, saves and reloads it, and then checks
        // the layout and pattern rules on the reloaded copy. The Random seeded with 19 makes the
        // generated layout the same on every run.
        foreach (var n in new[] { 3, 4, 5 })
        {
            var created = CardSet.Create(tracks, n, 3, 17, true,
                "Artist + Title", new Random(19));
            var datFile = Path.Combine(output, $"cards-{n}.dat");
            created.Save(datFile);
            var loaded = CardSet.Load(datFile);
            // Compares the cells read back from the file with the cells created in memory, element
            // by element with SequenceEqual, so the DAT must keep every cell and the order of
            // cells.
            Check($"{n}×{n} DAT round trip",
                loaded.Cells.SequenceEqual(created.Cells));
            // Expects exactly one free cell on card 1, and it must be in row 1 for a 3×3 card and
            // row 2 for 4×4 and 5×5. For example, n = 4 gives the expected row 2. Single throws if
            // there are zero or several free cells.
            Check($"{n}×{n} free space placement", loaded.Card(1)
                .Single(c => c.Free).Row == (n == 3 ? 1 : 2));
            // The cells that are not free must carry distinct paths, n*n−1 of them: 8 for 3×3, 15
            // for 4×4 and 24 for 5×5. This means no track appears twice on a card.
            Check($"{n}×{n} track uniqueness", loaded.Card(1)
                .Where(c => !c.Free).Select(c => c.Path).Distinct().Count()
                == n * n - 1);
            // Marks the first n of the n*n positions as played; Patterns.Names[1] must treat that
            // marking as a win.
            var row = new bool[n * n];
            for (int i = 0; i < n; i++) row[i] = true;
            Check($"{n}×{n} one-line winner",
                Patterns.Winner(n, Patterns.Names[1], row));
            // Asking for the masks of the retired "2 Lines (H,V,D)" name must return an empty
            // array. Even a fully marked board must not win under that name, so an unknown pattern
            // name never matches by default.
            Check($"{n}×{n} removed two-line pattern has no masks",
                Patterns.Masks(n, "2 Lines (H,V,D)").Length == 0);
            Check($"{n}×{n} no implicit winner for removed pattern",
                !Patterns.Winner(n, "2 Lines (H,V,D)",
                    Enumerable.Repeat(true, n * n).ToArray()));
            // Renders card 1 to a 720×480 PNG for visual inspection only; no check reads the
            // image.
            Rendering.Save(Cards.Visual(loaded, 1, new Settings
            {
                CardHeader = "Jukebox Bingo", CardFooter = "Legacy format verification",
                CardCellFont = 14
            }), Path.Combine(output, $"card-{n}.png"), 720, 480);
        }

        // Builds a one-card 3×3 set and then puts a pipe into the first path and double quotes
        // into the first caption. These are the characters that a pipe-delimited file must escape
        // or quote to survive a save and load.
        var quoted = new CardSet
        {
            Size = 3,
            Cells = CardSet.Create(tracks, 3, 1, 1, false, "Title")
                .Cells
        };
        // The with expression makes a modified copy of the cell record, and the copy replaces the
        // first list entry.
        quoted.Cells[0] = quoted.Cells[0] with
        {
            Path = @"C:\music\artist|title.mp3",
            Caption = "Title \"quoted\""
        };
        quoted.Save(Path.Combine(output, "quoted.dat"));
        Check("Quoted pipe-delimited DAT",
            CardSet.Load(Path.Combine(output, "quoted.dat")).Cells
                .SequenceEqual(quoted.Cells));
        // Writes a single three-field line. Load must reject it with InvalidDataException. Any
        // other exception type is not caught and ends the whole run; if Load does not throw at
        // all, rejected stays false and Check fails.
        var malformed = Path.Combine(output, "malformed.dat");
        File.WriteAllText(malformed, "1|1|missing");
        bool rejected = false;
        try { CardSet.Load(malformed); } catch (InvalidDataException) { rejected = true; }
        Check("Malformed DAT rejected", rejected);

        // Each helper suite receives the output folder and the same Check delegate. Their results
        // land in the same list, and a failure inside them stops the run as well.
        HandoffTests.Run(output, Check);
        SongNotesTests.Run(output, Check);
        EmbeddedCallTests.Run(output, Check);
        SlideClockLayoutTests.Run(output, Check);
        SlideshowMp4Tests.Run(output, Check);
        PlaybackAdjustmentTests.Run(output, Check);
        // A game with three tracks and the Blackout pattern. Next must hand out the tracks in
        // order and record each path in Played.
        var game = new GameState { Tracks = tracks.Take(3).ToList(),
            Pattern = "Blackout" };
        Check("First track transition", game.Next() == tracks[0]);
        Check("Played-track recording", game.Played.Contains(tracks[0].Path));
        // The second and third calls use up the list. The fourth call must return null and leave
        // Current at 2, the last valid index, rather than moving past the end.
        game.Next(); game.Next();
        Check("End-of-list safe boundary", game.Next() == null && game.Current == 2);
        // A state saved with the retired two-line pattern must come back from Normalize as "Select
        // Pattern", so the user has to choose a pattern again.
        var retired = new GameState { Pattern = "2 Lines (H,V,D)" };
        retired.Normalize();
        Check("Retired pattern recovery requires reselection",
            retired.Pattern == "Select Pattern");
        Check("Two-line pattern absent from menu",
            !Patterns.Names.Any(n => n.Contains("2 Lines")));
        // Saves the game into a fresh Store, loads it back and normalizes it. Tracks are compared
        // in order, while Played is compared as a set, so order within Played does not matter.
        var store = new Store(Path.Combine(output, "test-data"));
        store.Save("game", game);
        var recovered = store.Load<GameState>("game");
        recovered.Normalize();
        Check("Modern SQLite recovery round trip",
            recovered.Current == 2 &&
            recovered.Tracks.SequenceEqual(game.Tracks) &&
            recovered.Played.SetEquals(game.Played));
        // Integrity must return the exact string "ok".
        Check("Modern SQLite integrity", store.Integrity() == "ok");

        // Generates 10 numbered cards for set 3; the true argument asks for the centre free space,
        // and later checks rely on all three values. Column c must hold numbers from 15c+1 to
        // 15(c+1): column 0 holds 1–15 and column 4 holds 61–75.
        var numbered = Cards.Numbered(10, 3, true);
        Check("Numbered bingo per-column ranges",
            numbered.Cells.Where(c => !c.Free).All(c =>
                int.Parse(c.Path) >= c.Column * 15 + 1 &&
                int.Parse(c.Path) <= (c.Column + 1) * 15));
        // Each of the five columns on every card must have five distinct Path values, and the free
        // cell in the middle column counts among them.
        foreach (var card in numbered.CardNumbers)
            for (int col = 0; col < 5; col++)
                Check($"Number card {card} column {col} uniqueness",
                    numbered.Card(card).Where(c => c.Column == col)
                        .Select(c => c.Path).Distinct().Count() == 5);
        // Renders card 1 of the numbered set with the trailing true, for visual inspection only.
        Rendering.Save(Cards.Visual(numbered, 1, new Settings
        {
            CardHeader = "Bingo", CardCellFont = 22
        }, true), Path.Combine(output, "numbered-card.png"), 720, 480);

        // The host gets its own data folder so that its settings do not mix with the other stores.
        // NumberModePrompt is replaced with a function that answers No, so reaching that prompt
        // never opens a dialog and blocks the run.
        var host = new MainWindow(Path.Combine(output, "host-test-data"));
        host.NumberModePrompt = () => MessageBoxResult.No;
        Check("WPF host constructed", host.Content is not null);
        Rendering.Save((FrameworkElement)host.Content,
            Path.Combine(output, "host.png"), 1180, 780);
        // Writes the layout audit JSON beside the screenshots; no check reads it.
        host.WriteLayoutAudit(Path.Combine(output,
            "legacy-layout-connections.json"));
        // LegacyPages is keyed by tab title. The game tab must use the full title, the Options
        // page must be gone, and exactly nine pages must remain.
        Check("Jukebox Bingo tab uses complete title",
            host.LegacyPages.ContainsKey("Jukebox Bingo") &&
            !host.LegacyPages.ContainsKey("JB Bingo"));
        Check("Obsolete Options tab removed",
            !host.LegacyPages.ContainsKey("Options") && host.LegacyPages.Count == 9);
        // The BingoSettings element must sit in column 5 of its parent grid.
        Check("Bingo settings button occupies unused toolbar space",
            Grid.GetColumn(host.LegacyPages["Bingo"].Elements["BingoSettings"]) == 5);
        // The settings window's Content is expected to be a Border that wraps a Grid. The casts
        // throw if that shape changes, and that grid must hold exactly two ComboBoxes and exactly
        // one CheckBox.
        var bingoSettings = host.CreateNumberSettings();
        Rendering.Save((FrameworkElement)bingoSettings.Content,
            Path.Combine(output, "bingo-settings.png"), 360, 185);
        Check("Bingo settings popup has no screen adjustment controls",
            ((Grid)((Border)bingoSettings.Content).Child).Children.OfType<ComboBox>().Count() == 2);
        var voiceCheck = ((Grid)((Border)bingoSettings.Content).Child).Children.OfType<CheckBox>().Single();
        bool voiceBefore = host.Settings.VoiceCalls;
        // Setting IsChecked in code does not raise Click, so the event is raised by hand. The
        // saved value is then read back from the store rather than from host.Settings, which
        // proves that the handler persisted it.
        voiceCheck.IsChecked = !voiceBefore;
        voiceCheck.RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Check("Bingo settings voice choice persists",
            host.Store.Load<Settings>("settings").VoiceCalls == !voiceBefore);
        bingoSettings.Close();
        // Converts a colour to the native colour value and back. The three channel values are all
        // different, so a mix-up of red and blue would change the result.
        Check("Native color picker preserves RGB channels",
            LegacyColorPicker.FromColorRef(LegacyColorPicker.ToColorRef(
                Color.FromRgb(12, 173, 241))) ==
            Color.FromRgb(12, 173, 241));
        // Swatch receives a getter and a setter over chosenColor plus a provider for the owner
        // window. It must show no text content and paint the current choice as a solid brush.
        string chosenColor = "Black";
        var swatch = LegacyColorPicker.Swatch(() => chosenColor,
            value => chosenColor = value, () => host);
        Check("Color selection presents a swatch without text entry",
            swatch.Content is null && swatch.Background is SolidColorBrush);
        // Builds the options layout from its JSON file with the swatch registered as
        // "screen_back". Afterwards the swatch must still show black, the chosen value, so
        // building the layout must not replace the background with a layout default.
        new LegacyLayout(new Dictionary<string, FrameworkElement>
            { ["screen_back"] = swatch }, "legacy-bingooptions-layout.json").Build("bingooptions");
        Check("Recovered layout retains chosen swatch color",
            ((SolidColorBrush)swatch.Background).Color == System.Windows.Media.Colors.Black);
        // The game toolbar panel must hold six children and all six must be Buttons. The next
        // check then pins each named button to its grid column from 0 to 5.
        var gameElements = host.LegacyPages["Jukebox Bingo"].Elements;
        var gameToolbar = (Panel)gameElements["DoubleBufferedTableLayoutPanel8"];
        Check("Legacy six-button game toolbar",
            gameToolbar.Children.Count == 6 &&
            gameToolbar.Children.OfType<Button>().Count() == 6);
        Check("Legacy game toolbar connection order",
            Grid.GetColumn(gameElements["Start_Next_Bingo"]) == 0 &&
            Grid.GetColumn(gameElements["display_onoff_Bingo"]) == 1 &&
            Grid.GetColumn(gameElements["veri_bingo"]) == 2 &&
            Grid.GetColumn(gameElements["BingoOptions_button"]) == 3 &&
            Grid.GetColumn(gameElements["Invert_Bingo"]) == 4 &&
            Grid.GetColumn(gameElements["Quit_Bingo"]) == 5);
        // The cast throws if TrackBar_Bingo stops being a Slider; the slider must be vertical.
        Check("Legacy central vertical game volume",
            ((Slider)gameElements["TrackBar_Bingo"]).Orientation == Orientation.Vertical);
        // Both list boxes must carry a context menu with two items. The ?. operator turns a
        // missing menu into null, which is not equal to 2, so a missing menu fails the check
        // instead of throwing.
        Check("Legacy text and slide context menus",
            host.LegacyPages["Music"].Elements["PlayerFolderListBox"].ContextMenu?.Items.Count == 2 &&
            host.LegacyPages["SlideShow"].Elements["SlideShowSelectedListBox"].ContextMenu?.Items.Count == 2);
        // With GameArtistColor cleared, opening the Bingo options must copy the existing
        // Foreground colour into it.
        host.Settings.GameArtistColor = null;
        var initializedOptions = host.CreateLegacyBingoOptions();
        Check("Existing text color initializes the separate artist choice",
            host.Settings.GameArtistColor == host.Settings.Foreground);
        initializedOptions.Close();
        // An explicit artist colour is then saved and reloaded from the store to prove that it
        // persists as its own setting.
        host.Settings.GameArtistColor = "#00FF00";
        host.Store.Save("settings", host.Settings);
        Check("Separate artist color persists in modern settings",
            host.Store.Load<Settings>("settings").GameArtistColor == "#00FF00");
        // The options window must be laid out as a Grid, and its ArtistColor and
        // screen_text_forecolor buttons must be swatches with no Content.
        var options = host.CreateLegacyBingoOptions();
        Rendering.Save((FrameworkElement)options.Content,
            Path.Combine(output, "legacy-bingo-options.png"), 1045, 605);
        Check("Jukebox options uses recovered form layout",
            options.Content is Grid);
        Check("Artist and title color choices use swatch buttons",
            Descendants((DependencyObject)options.Content).OfType<Button>().Any(b => b.Name == "ArtistColor" && b.Content == null) &&
            Descendants((DependencyObject)options.Content).OfType<Button>().Any(b => b.Name == "screen_text_forecolor" && b.Content == null));
        // Finds the artwork selector and the preview Image inside the BackgroundPreview border.
        // Single throws if the named control is missing or appears twice, and the checks below
        // need at least two artwork entries.
        var artwork = Descendants((DependencyObject)options.Content).OfType<ComboBox>()
            .Single(c => c.Name == "bingo_bg_image");
        var backgroundPreview = ((Grid)options.Content).Children.OfType<Border>()
            .Single(b => b.Name == "BackgroundPreview");
        var previewImage = ((Grid)backgroundPreview.Child).Children
            .OfType<System.Windows.Controls.Image>().Single();
        // Index 0 stands for "Use Color" and must clear the preview. Index 1 must load an image at
        // once, and the file name of the saved BackgroundImage must match the selected item text.
        artwork.SelectedIndex = 0;
        Check("Background preview clears for Use Color", previewImage.Source == null);
        artwork.SelectedIndex = 1;
        Check("Background selection immediately loads its preview",
            previewImage.Source != null &&
            Path.GetFileName(host.Settings.BackgroundImage) == artwork.SelectedItem?.ToString());
        Rendering.Save((FrameworkElement)options.Content,
            Path.Combine(output, "background-options-preview.png"), 1045, 605);
        // A second options window is opened while the first is still open; its preview must be
        // filled from the saved setting as it opens.
        var reopenedOptions = host.CreateLegacyBingoOptions();
        var reopenedPreview = ((Grid)reopenedOptions.Content).Children.OfType<Border>()
            .Single(b => b.Name == "BackgroundPreview");
        var reopenedImage = ((Grid)reopenedPreview.Child).Children
            .OfType<System.Windows.Controls.Image>().Single();
        Check("Background preview loads the saved choice on opening",
            reopenedImage.Source != null);
        reopenedOptions.Close();
        // Switching the first window back to index 0 must clear both its preview and the saved
        // BackgroundImage, which becomes an empty string.
        artwork.SelectedIndex = 0;
        Check("Changing back to Use Color removes the previous image",
            previewImage.Source == null && host.Settings.BackgroundImage == "");
        options.Close();
        // The fade options window must also be laid out as a Grid; it is rendered and then closed.
        var fade = host.CreateLegacyFadeOptions();
        Rendering.Save((FrameworkElement)fade.Content,
            Path.Combine(output, "legacy-fade-options.png"), 547, 236);
        Check("Music fades use recovered form layout", fade.Content is Grid);
        fade.Close();

        // Opens the print window once for music cards (false) and once for numbered cards (true),
        // each rendered at its own size. In both modes the content must be a Grid.
        foreach (bool number in new[] { false, true })
        {
            var printWindow = new PrintCardsWindow(new Settings(), store, number);
            Rendering.Save((FrameworkElement)printWindow.Content, Path.Combine(output,
                number ? "legacy-number-print.png" : "legacy-jukebox-print.png"),
                number ? 718 : 784, number ? 315 : 504);
            Check($"Recovered print layout: {number}",
                printWindow.Content is Grid);
            printWindow.Close();
        }

        // Ten numbered cards at six per page fill two pages, ceil(10 / 6) = 2, with six cards on
        // the first. The third card must sit to the right of the first, which means the first row
        // runs across the page.
        var sixNumbered = Cards.Document(numbered, new Settings
        {
            NumberCards = new NumberCardSettings { PerPage = 6 }
        }, true, 816, 1056);
        Check("Legacy six numbered cards per page",
            sixNumbered.Pages.Count == 2 &&
            sixNumbered.Pages[0].Child.Children.Count == 6);
        Check("Legacy six-card print columns",
            FixedPage.GetLeft(sixNumbered.Pages[0].Child
                .Children[2]) > FixedPage.GetLeft(
                    sixNumbered.Pages[0].Child.Children[0]));
        // The paper size is given as 816 wide by 1056 tall, yet six cards per page must produce a
        // landscape page. That is why the render uses 1056×816.
        var sixSettings = new NumberCardSettings { PerPage = 6 };
        var sixCards = Cards.NumberedDocument(numbered, sixSettings, 816, 1056)
            .Pages[0].Child;
        Rendering.Save(sixCards, Path.Combine(output,
            "numbered-six-legacy-layout.png"), 1056, 816);
        Check("Six-card legacy landscape paper", sixCards.Width > sixCards.Height);
        // Cards 0 and 2 share the same top, and card 3 starts lower: three cards across, then the
        // next row.
        Check("Six-card legacy three across then next row",
            FixedPage.GetTop(sixCards.Children[2]) ==
                FixedPage.GetTop(sixCards.Children[0]) &&
            FixedPage.GetTop(sixCards.Children[3]) >
                FixedPage.GetTop(sixCards.Children[0]));
        // Each printed card is a Grid holding one StackPanel that holds one Grid. That grid must
        // have six rows, the BINGO header plus five number rows, with 30 Borders in all, 6 × 5.
        var legacyStack = ((Grid)sixCards.Children[0]).Children
            .OfType<StackPanel>().Single();
        var legacyGrid = legacyStack.Children.OfType<Grid>().Single();
        Check("Numbered BINGO header is inside six-row grid",
            legacyGrid.RowDefinitions.Count == 6 &&
            legacyGrid.Children.OfType<Border>().Count() == 30);
        // If the borders are added row by row, index 17 is row 3 (17 / 5) and column 2 (17 % 5):
        // the centre of the five number rows. The cell must name the set and card, and set 3
        // matches the Numbered(10, 3, true) call above.
        var setCenter = (Border)legacyGrid.Children[17];
        Check("Numbered center identifies set and card",
            ((TextBlock)setCenter.Child).Text == "Set 3\nCard 1");
        // These settings fill in the music header, footer and cell font, and the numbered print
        // must ignore them. The first card's StackPanel must hold only its grid, with no header or
        // footer blocks.
        var numberSettingsClose = new Settings
        {
            CardHeader = "Music-only header", CardFooter = "Music-only footer",
            CardCellFont = 8,
            NumberCards = new NumberCardSettings { CellFont = 28, PerPage = 6 }
        };
        var printedNumberSettings = Cards.Document(numbered, numberSettingsClose,
            true, 816, 1056);
        Check("Numbered print settings are independent of Jukebox headers",
            ((StackPanel)((Grid)printedNumberSettings.Pages[0].Child
                .Children[0]).Children[0]).Children.Count == 1);
        // Edits the card count and the cell font in a numbered print window and raises Click on
        // the close button. The values saved to the store must include the edits while PrintCount
        // and CardCellFont keep 20 and 10, so the numbered editor does not write the music-card
        // fields.
        var closeWindow = new PrintCardsWindow(new Settings(), store, true);
        var closeGrid = (Grid)closeWindow.Content;
        var numberBoxes = closeGrid.Children.OfType<TextBox>();
        numberBoxes.Single(c => c.Name == "number_of_cards").Text = "7";
        closeGrid.Children.OfType<ComboBox>().Single(c => c.Name == "cellfontsize")
            .SelectedItem = "32";
        closeGrid.Children.OfType<Button>()
            .Single(c => c.Name == "close_button")
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        var savedNumberSettings = store.Load<Settings>("settings");
        Check("Numbered print editor saves its own settings",
            savedNumberSettings.NumberCards.Count == 7 &&
            savedNumberSettings.NumberCards.CellFont == 32 &&
            savedNumberSettings.PrintCount == 20 &&
            savedNumberSettings.CardCellFont == 10);
        // Two and six cards per page must produce a landscape page, and four cards a portrait
        // page.
        foreach (var per in new[] { 2, 4, 6 })
        {
            var settings = new NumberCardSettings { PerPage = per };
            var document = Cards.NumberedDocument(numbered, settings, 816, 1056);
            var actual = document.Pages[0].Child;
            Rendering.Save(actual,
                Path.Combine(output, $"numbered-{per}-per-page.png"),
                (int)actual.Width, (int)actual.Height);
            Check($"Numbered page orientation for {per}", per == 4
                ? actual.Height > actual.Width : actual.Width > actual.Height);
        }
        // Goes from 6 to 4 to 2 cards per page, so the cards grow at each step. previousFont then
        // makes sure the fitted font size strictly increases. CellFont is set to 6 to show that
        // AutoFitNumbers overrides it.
        double? previousFont = null;
        foreach (int per in new[] { 6, 4, 2 })
        {
            var settings = new NumberCardSettings
            {
                PerPage = per, CellFont = 6, AutoFitNumbers = true
            };
            var document = Cards.NumberedDocument(numbered, settings, 816, 1056);
            var actual = document.Pages[0].Child;
            Rendering.Save(actual,
                Path.Combine(output, $"numbered-auto-{per}.png"),
                (int)actual.Width, (int)actual.Height);
            // Only TextBlocks whose text parses as an integer count as numbers; the centre "Set …
            // Card …" text and the header letters are skipped.
            var numbers = Descendants(document.Pages[0].Child).OfType<TextBlock>()
                .Where(t => int.TryParse(t.Text, out _)).ToArray();
            // Every number must use the same font size to four decimal places, with a left margin
            // of at least 3.
            Check($"Auto-fit Bingo numbers use a uniform responsive font for {per} per page",
                numbers.Length != 0 &&
                numbers.Select(t => Math.Round(t.FontSize, 4)).Distinct().Count() == 1 &&
                numbers.All(t => t.Margin.Left >= 3));
            var sample = numbers[0];
            // The cast assumes that each number TextBlock sits directly in a Border cell.
            var cell = (Border)sample.Parent;
            // Measures the bold two-digit sample "88" at the fitted size. This relies on the
            // layout pass done by the render above, because ActualWidth and ActualHeight are zero
            // until a layout pass has run.
            var formatted = new FormattedText("88", System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(sample.FontFamily, FontStyles.Normal,
                    FontWeights.Bold, FontStretches.Normal),
                sample.FontSize, Brushes.Black, 1);
            // The 6 subtracted is 3 units of margin on each side, and .1 is a tolerance. For
            // example, a cell 100 wide gives 94 usable units: the text may be at most 94.1 wide,
            // and unless height is the tighter limit it must be wider than 89.3 (95%).
            Check($"Auto-fit Bingo numbers fill the cell without clipping for {per} per page",
                formatted.WidthIncludingTrailingWhitespace <= cell.ActualWidth - 6 + .1 &&
                formatted.Height <= cell.ActualHeight - 6 + .1 &&
                Math.Max(formatted.WidthIncludingTrailingWhitespace /
                    (cell.ActualWidth - 6), formatted.Height / (cell.ActualHeight - 6)) > .95);
            if (previousFont.HasValue)
                Check($"Bingo font grows with larger cards at {per} per page",
                    sample.FontSize > previousFont);
            previousFont = sample.FontSize;
        }
        // Turns auto-fit off and asks for font 18. The check below expects 24, which is 18 × 4/3,
        // on every number TextBlock.
        var manualFont = Cards.NumberedDocument(numbered, new NumberCardSettings
        {
            AutoFitNumbers = false, CellFont = 18
        }, 816, 1056);
        Rendering.Save(manualFont.Pages[0].Child, Path.Combine(output,
            "numbered-manual-font.png"), 1056, 816);
        Check("Bingo explicit font choice remains available",
            Descendants(manualFont.Pages[0].Child).OfType<TextBlock>().Where(t =>
                int.TryParse(t.Text, out _)).All(t => Math.Abs(t.FontSize - 24) < .01));
        // With the Letter B pattern marked, only numbers 1 to 60 may be called, in ascending
        // order. Unmarked, all 75 numbers stay available.
        Check("Legacy marked Letter B omits unused O column",
            NumberRules.Allowed(new Settings { NumberPattern = "Letter B",
                MarkNumberPattern = true })
                .SequenceEqual(Enumerable.Range(1, 60)));
        Check("Unmarked numbered pattern retains all 75 calls",
            NumberRules.Allowed(new Settings { NumberPattern = "Letter B",
                MarkNumberPattern = false }).Count() == 75);

        // Starts a number game on the main host. Answering Yes to the new-game prompt lets the
        // new-game button go ahead without a dialog. Animation and voice are turned off so that a
        // call completes immediately.
        host.StartNumberGame(null);
        host.NumberNewGamePrompt = () => MessageBoxResult.Yes;
        var numberElements = host.LegacyPages["Bingo"].Elements;
        host.Settings.CallAnimation = false;
        host.Settings.VoiceCalls = false;
        ((Button)numberElements["RBingoCall"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        // After one call the count must read "1" and the last-called text must differ from "0".
        // After a new game the count must read "0" again.
        Check("Legacy call button updates last number and count",
            ((TextBlock)numberElements["RBingoCount"]).Text == "1" &&
            ((TextBlock)numberElements["RBingoLastcalled"]).Text != "0");
        ((Button)numberElements["rbingo_newgame"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Check("Legacy new-game button clears calls",
            ((TextBlock)numberElements["RBingoCount"]).Text == "0");
        // A second host with its own data folder is used for the voice timing tests, so that the
        // main host's settings stay untouched.
        var voiceHost = new MainWindow(Path.Combine(output, "number-voice-data"));
        voiceHost.StartNumberGame(null);
        // The fields numberTimer, numbers, remainingNumbers, soundAudio and voiceAudio and the
        // methods Sound and ClaimNumberCard are looked up by name. If one of them is renamed,
        // GetField or GetMethod returns null and the test fails at runtime with a null reference,
        // not at compile time.
        var hostFields = BindingFlags.NonPublic | BindingFlags.Instance;
        voiceHost.Settings.CallAnimation = true;
        voiceHost.Settings.AnimationSeconds = 2;
        voiceHost.Settings.VoiceCalls = true;
        voiceHost.Settings.FadeIn = voiceHost.Settings.FadeOut = true;
        voiceHost.Settings.SoundEffects = true;
        voiceHost.Settings.Volume = 0;
        var voiceElements = voiceHost.LegacyPages["Bingo"].Elements;
        var voiceBox = (System.Windows.Controls.TextBox)voiceElements["RBingo_NumericUpDown"];
        var autoCall = (System.Windows.Controls.CheckBox)voiceElements["RBingoAuto_checkBox"];
        var numberTimer = (DispatcherTimer)typeof(MainWindow).GetField("numberTimer", hostFields)
            .GetValue(voiceHost);
        var calledNumbers = (List<int>)typeof(MainWindow).GetField("numbers", hostFields)
            .GetValue(voiceHost);
        // Empties the called list and preloads the remaining numbers with 15, 75 and 30. The
        // checks below expect them to be called in exactly that order and expect the first voice
        // file to end in B15.wav.
        calledNumbers.Clear();
        typeof(MainWindow).GetField("remainingNumbers", hostFields).SetValue(voiceHost,
            new List<int> { 15, 75, 30 });
        var voicePlayback = (Audio)typeof(MainWindow).GetField("voiceAudio", hostFields)
            .GetValue(voiceHost);
        // Progress starts the stopwatch at the first position report and keeps the latest
        // duration. Ended counts finished clips, and it keeps fullVoice true only if each clip
        // lasted more than 3 seconds and played for at least its duration minus 0.35 seconds. For
        // example, a 3.6-second clip needs at least 3.25 seconds of elapsed time.
        var voiceEvidence = new List<object>();
        var voiceClock = new Stopwatch();
        double voiceDuration = 0;
        bool fullVoice = true;
        int voiceEnds = 0;
        voicePlayback.Progress += (position, duration) =>
        {
            if (!voiceClock.IsRunning) voiceClock.Start();
            voiceDuration = duration;
        };
        voicePlayback.Ended += () =>
        {
            voiceEnds++;
            fullVoice &= voiceDuration > 3 &&
                voiceClock.Elapsed.TotalSeconds >= voiceDuration - .35;
            voiceEvidence.Add(new {
                file = Path.GetFileName(voicePlayback.Path), duration = voiceDuration,
                seconds = voiceClock.Elapsed.TotalSeconds });
            // The stopwatch is reset after each clip, so the next announcement is timed from its
            // own first progress report.
            voiceClock.Reset();
        };
        // Auto Call is switched on before the first call. Typing 8 into the delay box must update
        // the running timer's interval, the in-memory setting and the stored setting without any
        // further action.
        autoCall.IsChecked = true;
        ((Button)voiceElements["RBingoCall"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        voiceBox.Text = "8";
        Check("Changing Auto Call delay updates active timer and saved setting immediately",
            numberTimer.IsEnabled && numberTimer.Interval == TimeSpan.FromSeconds(8) &&
            voiceHost.Settings.NumberCallSeconds == 8 &&
            voiceHost.Store.Load<Settings>("settings").NumberCallSeconds == 8);
        // After 2.7 seconds, which is past the 2-second animation, the voice must be playing, and
        // it must use a different player object from the sound-effects player.
        Pump(2.7);
        Check("Bingo voice has a separate player and remains busy through announcement",
            voicePlayback.Busy &&
            !ReferenceEquals(voicePlayback, typeof(MainWindow).GetField("soundAudio", hostFields)
                .GetValue(voiceHost)));
        // Triggers a sound effect and then another Call while the first announcement is still
        // running. The voice must still be on B15.wav, and no second number may have been called.
        typeof(MainWindow).GetMethod("Sound", hostFields).Invoke(voiceHost, new object[] { "Ta-Da!", false });
        ((Button)voiceElements["RBingoCall"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Check("Another sound and repeated Call cannot replace an unfinished voice",
            voicePlayback.Path.EndsWith("B15.wav") && voicePlayback.Busy &&
            calledNumbers.SequenceEqual(new[] { 15 }));
        // At 7.1 seconds after the first click, exactly one announcement must have ended in full.
        // The debug JSON is written before the check so that the timing evidence is kept even when
        // the check fails.
        Pump(4.4);
        File.WriteAllText(Path.Combine(output, "bingo-first-voice-debug.json"),
            JsonSerializer.Serialize(new {
                voiceEnds, fullVoice, busy = voicePlayback.Busy,
                position = voicePlayback.Position, duration = voiceDuration,
                evidence = voiceEvidence }));
        Check("First complete Bingo announcement reaches its natural end",
            voiceEnds == 1 && fullVoice && !voicePlayback.Busy);
        // Waits 11 more seconds, enough for one more 8-second auto call and its announcement. The
        // total must be two full announcements, for 15 and then 75.
        Pump(11);
        var voiceReport = new {
            voiceEnds,
            fullVoice,
            numbers = calledNumbers.ToArray(),
            busy = voicePlayback.Busy,
            position = voicePlayback.Position,
            duration = voiceDuration,
            seconds = voiceClock.Elapsed.TotalSeconds,
            evidence = voiceEvidence
        };
        File.WriteAllText(Path.Combine(output, "bingo-voice-debug.json"),
            JsonSerializer.Serialize(voiceReport, new JsonSerializerOptions { WriteIndented = true }));
        Check("Eight-second Auto Call completes both voice parts for successive calls",
            voiceEnds == 2 && fullVoice &&
            calledNumbers.SequenceEqual(new[] { 15, 75 }));
        // Auto Call is switched off and the animation disabled, so the next manual Call takes 30
        // at once. The voice must already count as busy while its media is still opening.
        autoCall.IsChecked = false;
        File.WriteAllText(Path.Combine(output, "bingo-eight-second-voice.json"),
            JsonSerializer.Serialize(voiceEvidence, new JsonSerializerOptions { WriteIndented = true }));
        voiceHost.Settings.CallAnimation = false;
        ((Button)voiceElements["RBingoCall"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Check("Voice reserves call cycle while media is opening",
            voicePlayback.Busy && calledNumbers.SequenceEqual(new[] { 15, 75, 30 }));
        // Saves a one-card numbered set as a claim file and loads it for verification. The card
        // prompt answers null so that no dialog opens. The private claim method must stop the
        // voice and disable the auto-call timer within 0.2 seconds.
        var voiceClaim = Path.Combine(output, "voice-claim.dat");
        Cards.Numbered(1, 1, true).Save(voiceClaim);
        voiceHost.LoadNumberVerification(voiceClaim);
        voiceHost.NumberCardPrompt = () => null;
        typeof(MainWindow).GetMethod("ClaimNumberCard", hostFields).Invoke(voiceHost, null);
        Pump(.2);
        Check("Claim explicitly stops current voice and automatic calling",
            !voicePlayback.Busy && !numberTimer.IsEnabled);
        voiceHost.Close();
        // Uses the main host again, since voiceHost has just been closed. The flashboard must have
        // 80 Borders, each wrapping a Viewbox with a left margin of 3.
        var flashboard = (UniformGrid)host.LegacyPages["Bingo"].Elements[
            "DoubleBufferedTableLayoutPanel_flashboard"];
        Check("Host number cells fill available squares",
            flashboard.Children.Count == 80 &&
            flashboard.Children.OfType<Border>().All(
                c => c.Child is Viewbox v && v.Margin.Left == 3));
        // Raises Click on the two slide-editor buttons in turn and checks which of the two editor
        // panels is Visible and which is Collapsed after each click.
        var legacyLayout = host.LegacyPages["Create Slide Content"].Elements;
        ((Button)legacyLayout["CButton_message_image"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Check("Legacy text-slide button opens text editor",
            legacyLayout["TableLayoutPanel_slide_image"].Visibility == Visibility.Visible &&
            legacyLayout["TableLayoutPanel_message_image"].Visibility == Visibility.Collapsed);
        ((Button)legacyLayout["CButton_slide_image"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Check("Legacy image-slide button opens image editor",
            legacyLayout["TableLayoutPanel_slide_image"].Visibility == Visibility.Collapsed &&
            legacyLayout["TableLayoutPanel_message_image"].Visibility == Visibility.Visible);
        // The host content is expected to be a DockPanel holding exactly one TabControl. Each tab
        // is selected and rendered, and its content must not be null.
        var tabs = ((DockPanel)host.Content).Children.OfType<TabControl>().Single();
        foreach (TabItem tab in tabs.Items)
        {
            tabs.SelectedItem = tab;
            Rendering.Save((FrameworkElement)host.Content,
                Path.Combine(output, "host-" + tab.Header.ToString().Replace(' ', '-') + ".png"),
                1180, 780);
            Check("WPF tab rendered: " + tab.Header, tab.Content is not null);
        }
        // For three window sizes, a tab whose content is a Viewbox must keep its inner surface at
        // 1256×653, because the Viewbox scales the surface instead of resizing it. Any other tab
        // must be laid out larger than 100×100.
        foreach (var size in new[] { (1030, 688), (1280, 740), (1920, 1080) })
            foreach (TabItem tab in tabs.Items)
            {
                tabs.SelectedItem = tab;
                var window = (FrameworkElement)host.Content;
                Rendering.Save(window, Path.Combine(output,
                    $"host-{size.Item1}-" + tab.Header.ToString().Replace(' ', '-') + ".png"),
                    size.Item1, size.Item2);
                if (tab.Content is Viewbox viewbox)
                {
                    var legacySurface = viewbox.Child as FrameworkElement;
                    Check($"Legacy proportions retained: {tab.Header} at {size.Item1}",
                        legacySurface is not null &&
                        legacySurface.ActualWidth == 1256 &&
                        legacySurface.ActualHeight == 653);
                }
                else
                {
                    var responsiveSurface = (FrameworkElement)tab.Content;
                    Check($"Responsive layout fills available space: {tab.Header} at {size.Item1}",
                        responsiveSurface.ActualWidth > 100 &&
                        responsiveSurface.ActualHeight > 100);
                }
            }

        // Collects the Bingo page buttons whose names start with rbingo_ and end in fore or
        // background or contain selected. The overlap check after Pump uses this list.
        var colorButtons = numberElements.Where(p => p.Value is Button &&
            p.Key.StartsWith("rbingo_") && (p.Key.EndsWith("fore") ||
                p.Key.EndsWith("background") || p.Key.Contains("selected")))
            .Select(p => p.Value).ToList();
        // Runs a nested dispatcher loop until a one-shot timer fires. Queued UI work, timers,
        // media events and acknowledgements keep running while the caller waits, and every call
        // lasts the full requested time. As a local function it can be used above its declaration.
        void Pump(double seconds)
        {
            var frame = new DispatcherFrame();
            var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
        // Each button's rectangle is built from its margin's left and top plus its Width and
        // Height, and no two rectangles may intersect. An empty list passes, and the comparison
        // covers every ordered pair of buttons.
        Check("Bingo color swatches have spacing", colorButtons.All(a =>
            colorButtons.Where(b => !ReferenceEquals(b, a)).All(b =>
            {
                var first = new System.Windows.Rect(a.Margin.Left, a.Margin.Top, a.Width, a.Height);
                var second = new System.Windows.Rect(b.Margin.Left, b.Margin.Top, b.Width, b.Height);
                return !first.IntersectsWith(second);
            })));

        // Renders one long two-part song text at three audience sizes for visual inspection only;
        // nothing is checked.
        var audience = new AudienceWindow(null);
        foreach (var size in new[] { (1280, 720), (1360, 768), (1920, 1080) })
        {
            audience.Song("A very long artist name — A song title that needs two lines",
                new Settings(), 5, "X Pattern", new HashSet<int>(), true);
            var window = (FrameworkElement)audience.Content;
            Rendering.Save(window, Path.Combine(output,
                $"audience-{size.Item1}.png"), size.Item1, size.Item2);
        }
        // With one call (13) and the Airplane pattern, the flashboard height must equal 40% of the
        // window height minus 4, within one unit. For example, 720 high gives 288 − 4 = 284.
        foreach (var size in new[] { (1269, 768), (1280, 720), (1360, 768), (1920, 1080) })
        {
            var numberedCalls = new[] { 13 };
            var bingoDisplay = new NumberedBingoDisplay(numberedCalls, null,
                new Settings { NumberPattern = "Airplane" });
            Rendering.Save(bingoDisplay, Path.Combine(output,
                $"bingo-audience-{size.Item1}.png"), size.Item1, size.Item2);
            Check($"Bingo flashboard uses legacy 40 percent height at {size.Item1}",
                Math.Abs(bingoDisplay.Flashboard.ActualHeight - (size.Item2 * .4 - 4)) < 1);
            // All 80 board cells must share one font size, and the lower display's three columns
            // must have equal widths once rounded to 0.1.
            Check($"Bingo has 80 equally sized board cells at {size.Item1}",
                bingoDisplay.Flashboard.Children.Count == 80 &&
                bingoDisplay.Flashboard.Children.OfType<Border>()
                    .Select(b => ((TextBlock)b.Child).FontSize)
                    .Distinct().Count() == 1);
            Check($"Bingo lower display has three equal columns at {size.Item1}",
                bingoDisplay.Lower.ColumnDefinitions
                    .Select(c => Math.Round(c.ActualWidth, 1))
                    .Distinct().Count() == 1);
        }
        // For four window sizes and five song texts (title only, artist plus title, very short,
        // very long and accented), checks that the fitted text stays inside the available area.
        // RestoreLayers runs before each song so that every case starts from the same display
        // state.
        foreach (var size in new[] { (1280, 720), (1360, 768),
                                     (1920, 1080), (3840, 2160) })
        {
            var fitSettings = new Settings
            {
                Foreground = "Red", GameArtistColor = "Lime",
                Background = "Black", GameTextShadow = true,
                GameShadowColor = "White"
            };
            var songs = new[]
            {
                ("title", "Fooled Around And Fell In Love"),
                ("both", "Elvin Bishop\nFooled Around And Fell In Love"),
                ("short", "Jump"),
                ("long", "A Very Long Song Title With Many Words That Must Remain Completely Visible"),
                ("unicode", "Beyoncé — Déjà Vu")
            };
            foreach (var (name, text) in songs)
            {
                audience.RestoreLayers();
                audience.Song(text, fitSettings, 5, "X Pattern",
                    new HashSet<int>(), true);
                var surface = (FrameworkElement)audience.Content;
                Rendering.Save(surface, Path.Combine(output,
                    $"song-{name}-{size.Item1}.png"), size.Item1, size.Item2);
                // The shadow is checked once per size: depth 8, blur 6 and the chosen white
                // colour.
                if (name == "title")
                {
                    var shadow = audience.SongDisplay.Effect as System.Windows.Media.Effects.DropShadowEffect;
                    Check($"Audience shadow is wider and uses selected color at {size.Item1}",
                        shadow != null && shadow.ShadowDepth == 8 &&
                        shadow.BlurRadius == 6 &&
                        shadow.Color == System.Windows.Media.Colors.White);
                }
                var display = audience.SongDisplay;
                // Usable area is the width minus 36 and 75% of the height minus 36. For example,
                // 1280×720 leaves 1244 × 504, and the ink size may exceed it by at most .1.
                var availableWidth = size.Item1 - 36;
                var availableHeight = size.Item2 * .75 - 36;
                Check($"Song text fits available area: {name} at {size.Item1}",
                    display.InkSize.Width <= availableWidth + .1 &&
                    display.InkSize.Height <= availableHeight + .1 &&
                    display.FittedFontSize > 0);
                // The title must wrap to exactly two lines with a font above 120 scaled by width.
                // The scaling uses integer division: at 1920 the bound is 180, and at 1360 it is
                // 163200 / 1280, truncated to 127.
                if (name == "title")
                    Check($"Long title uses two large lines at {size.Item1}",
                        display.FittedText.Split('\n').Length == 2 &&
                        display.FittedFontSize > 120 * size.Item1 / 1280);
                // The input puts the artist before the title, yet the fitted text joined with
                // spaces must start with the title and end with the artist, with at most four
                // lines.
                if (name == "both")
                    Check($"Artist and title retain complete text at {size.Item1}",
                        display.FittedText.Replace("\n", " ") ==
                            "Fooled Around And Fell In Love Elvin Bishop" &&
                        display.FittedText.Split('\n').Length <= 4);
                if (name == "both")
                {
                    // The artist font must be 0.72 of the fitted title font within .001. The title
                    // uses Foreground (red) and the artist uses ArtistForeground (lime).
                    Check($"Artist uses Bingo Tunes 72 percent size at {size.Item1}",
                        Math.Abs(display.ArtistFontSize /
                            display.FittedFontSize - .72) < .001);
                    Check($"Artist and title use independent colors at {size.Item1}",
                        ((SolidColorBrush)display.Foreground).Color ==
                            System.Windows.Media.Colors.Red &&
                        ((SolidColorBrush)display.ArtistForeground).Color ==
                            System.Windows.Media.Colors.Lime);
                }
            }
        }
        // Shows an artist-and-title song with a custom pattern, forces layout at 1024×600 and
        // renders it. It then copies the bottom 150 rows (y 450 to 599) as 4-byte pixels with a
        // stride of 4096 bytes, 614400 bytes in all.
        byte[] FooterPixels(string title, string artist)
        {
            audience.RestoreLayers();
            audience.Song(artist + "\n" + title, new Settings
            {
                GameDisplayText = "Artist & Title", Foreground = "Magenta",
                GameArtistColor = "Cyan", Background = "Black", GameTextShadow = true
            }, 5, "Custom", new HashSet<int> { 0, 4, 12, 20, 24 }, true, artist, title);
            var footerSurface = (FrameworkElement)audience.Content;
            // Measure, Arrange and UpdateLayout run explicitly because RenderTargetBitmap only
            // draws what has already been laid out.
            footerSurface.Measure(new Size(1024, 600));
            footerSurface.Arrange(new Rect(0, 0, 1024, 600));
            footerSurface.UpdateLayout();
            var footerBitmap = new RenderTargetBitmap(1024, 600, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            footerBitmap.Render(footerSurface);
            var footerPixels = new byte[1024 * 150 * 4];
            footerBitmap.CopyPixels(new Int32Rect(0, 450, 1024, 150), footerPixels, 1024 * 4, 0);
            return footerPixels;
        }
        // With the same title, a long accented artist name and a two-character artist name must
        // leave those footer bytes identical, so shrinking the artist text must not move or
        // restyle the footer.
        Check("The song footer stays pixel-identical when artist text needs to shrink",
            FooterPixels("Run", "Beyoncé — Déjà Vu").SequenceEqual(FooterPixels("Run", "U2")));
        // Shows the number board with five calls and renders it at 1920×1080. The audience window
        // and the main host are then closed.
        audience.Numbers(new[] { 1, 19, 33, 50, 70 });
        Rendering.Save((FrameworkElement)audience.Content,
            Path.Combine(output, "audience-bingo.png"), 1920, 1080);
        audience.RestoreLayers();
        audience.Close();
        host.Close();
        // Media fixtures and the reference DAT are read from the parent of the output folder.
        var outputDirectory = Path.GetFullPath(Path.Combine(output, ".."));
        // A fresh host for the text-message page, with its own data folder.
        var textHost = new MainWindow(Path.Combine(output, "text-display-data"));
        var textFields = BindingFlags.NonPublic | BindingFlags.Instance;
        var textElements = textHost.LegacyPages["Text"].Elements;
        var textSizeChoice = (ComboBox)textElements["gww_text_fontsize_ComboBox"];
        // Every size in TextMessageDisplay.FontSizes must appear, as a string, among the dropdown
        // items.
        Check("Text font size retains legacy choices in the responsive toolbar",
            TextMessageDisplay.FontSizes.All(n =>
                textSizeChoice.Items.Contains(n.ToString())));
        ((TextBox)textElements["gww_text"]).Text = "TEST";
        ((CheckBox)textElements["gww_text_shadow_onoff"]).IsChecked = false;
        // After typing, switching the shadow off and picking 20, the setting, the stored TextSize
        // and the preview's font size (141.33… within .01) must all reflect the choice.
        textSizeChoice.SelectedItem = "20";
        var textPreview = (TextMessageDisplay)((Viewbox)textElements["gww_text_preview2"]).Child;
        Check("Text edits and font selection update saved settings and preview",
            textHost.Settings.Text == "TEST" &&
            textHost.Store.Load<Settings>("settings").TextSize == 20 &&
            Math.Abs(textPreview.Message.FontSize - 141.33333333333334) < .01);
        // The window is shown so that IsVisible can become true. Showing the number board first
        // makes sure DisplayText brings the message back after another layer.
        var textAudience = new AudienceWindow(null);
        textAudience.Show();
        textAudience.Numbers(new[] { 1, 19, 33, 50, 70 });
        textAudience.DisplayText("TEST", new Settings
        {
            TextSize = 20, TextShadow = false
        });
        Rendering.Save((FrameworkElement)textAudience.Content,
            Path.Combine(output, "text-direct-20.png"), 1280, 720);
        Check("Text display restores visible message after numbered flashboard",
            textAudience.MessageDisplay.IsVisible &&
            textAudience.MessageDisplay.Message.Text == "TEST");
        textAudience.DisplayText("TEST", new Settings
        {
            TextSize = 40, TextShadow = false
        });
        Rendering.Save((FrameworkElement)textAudience.Content,
            Path.Combine(output, "text-direct-40.png"), 1280, 720);
        // The text box is measured from bright pixels. At size 20 it must be taller than 40
        // pixels, and at 40 both width and height must exceed 1.8 times the size-20 values.
        var firstText = MeasureTextPixels(Path.Combine(output, "text-direct-20.png"));
        var secondText = MeasureTextPixels(Path.Combine(output, "text-direct-40.png"));
        Check("Actual audience font grows with selection instead of auto-fit cancelling it",
            firstText.Height > 40 &&
            secondText.Height > firstText.Height * 1.8 &&
            secondText.Width > firstText.Width * 1.8);
        // For each alignment, a two-line message must keep its line break, and its vertical
        // alignment must follow the first word: Top, Bottom, or Center for anything else.
        foreach (var alignment in new[] { "Top Left", "Middle Center", "Bottom Right" })
        {
            textAudience.DisplayText("First line\nSecond line",
                new Settings { TextSize = 12, TextAlignment = alignment,
                    TextShadow = false });
            Rendering.Save((FrameworkElement)textAudience.Content,
                Path.Combine(output, "text-alignment-" +
                    alignment.Replace(' ', '-') + ".png"), 1280, 720);
            Check($"Text preserves multiline message and alignment: {alignment}",
                textAudience.MessageDisplay.Message.Text.Contains('\n') &&
                textAudience.MessageDisplay.Message.VerticalAlignment ==
                    (alignment.StartsWith("Top") ? VerticalAlignment.Top :
                        alignment.StartsWith("Bottom") ? VerticalAlignment.Bottom :
                        VerticalAlignment.Center));
        }
        // Showing a song afterwards must hide the free-text display.
        textAudience.Song("Song", new Settings { GameDisplayText = "Title" }, 5,
            "X Pattern", new HashSet<int>(), false);
        Check("Returning to song hides free-text screen",
            !textAudience.MessageDisplay.IsVisible);
        // Clicking Show on the text page makes the host's private audience client display the
        // message; that client is read through reflection below.
        textAudience.Close();
        ((Button)textElements["gww_text_play"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        var textCompanion = (AudienceClient)typeof(MainWindow).GetField("audience", textFields)
            .GetValue(textHost);
        // One 15-second deadline is shared by all three snapshot waits below and is never reset.
        // Each wait pumps in 0.1-second steps until the acknowledged id reaches the id returned by
        // Send.
        var snapshotDeadline = DateTime.UtcNow.AddSeconds(15);
        var snapshotId = textCompanion.Send(new AudienceMessage
        { Command = "snapshot",
          Path = Path.Combine(output, "text-companion-20.png") });
        while (textCompanion.Acknowledged < snapshotId && DateTime.UtcNow < snapshotDeadline)
            Pump(.1);
        Check("Actual Text Show button renders text in separate audience process",
            textCompanion.Acknowledged >= snapshotId &&
            MeasureTextPixels(Path.Combine(output, "text-companion-20.png")).Height > 40);
        // Changing the dropdown alone, without pressing Show again, must enlarge the companion's
        // text to more than 1.8 times the size-20 height, and 40 must be stored.
        textSizeChoice.SelectedItem = "40";
        snapshotId = textCompanion.Send(new AudienceMessage
        { Command = "snapshot",
          Path = Path.Combine(output, "text-companion-40.png") });
        while (textCompanion.Acknowledged < snapshotId && DateTime.UtcNow < snapshotDeadline)
            Pump(.1);
        var companionSmall = MeasureTextPixels(Path.Combine(output, "text-companion-20.png"));
        var companionLarge = MeasureTextPixels(Path.Combine(output, "text-companion-40.png"));
        Check("Changing font dropdown updates visible audience without pressing Show again",
            textCompanion.Acknowledged >= snapshotId &&
            companionLarge.Height > companionSmall.Height * 1.8 &&
            textHost.Store.Load<Settings>("settings").TextSize == 40);
        ((System.Windows.Controls.TextBox)textElements["gww_text"]).Text = "NEXT";
        // Typing new text must change the shown message, and the measured width must differ from
        // the earlier size-40 snapshot.
        snapshotId = textCompanion.Send(new AudienceMessage
        { Command = "snapshot",
          Path = Path.Combine(output, "text-companion-edited.png") });
        while (textCompanion.Acknowledged < snapshotId && DateTime.UtcNow < snapshotDeadline)
            Pump(.1);
        Check("Typing updates already shown audience text",
            textCompanion.Acknowledged >= snapshotId &&
            textHost.Settings.Text == "NEXT" &&
            MeasureTextPixels(Path.Combine(output, "text-companion-edited.png")).Width !=
                companionLarge.Width);
        ((Button)textElements["gww_text_stop"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        // After Stop, the companion must report itself as not visible. The host is then closed.
        Check("Text Stop hides audience", !textCompanion.IsVisible);
        textHost.Close();
        // Builds a media folder: 30 tagged copies of the fixture MP3, one file with blank tags but
        // an "artist - title" file name, one with placeholder tags, a text file named .mp3, a
        // tagged MP4 and a nested copy. Copies overwrite, so reruns work.
        var taggedFolder = Path.Combine(output, "tagged-music");
        Directory.CreateDirectory(taggedFolder);
        for (int i = 1; i <= 30; i++)
        {
            var cardFile = Path.Combine(taggedFolder, $"song-{i}.mp3");
            File.Copy(Path.Combine(outputDirectory, "fixture-audio.mp3"), cardFile, true);
            MediaCatalog.SaveTags(cardFile, $"Performer {i}", $"Song {i}");
        }
        var untagged = Path.Combine(taggedFolder, "Real Singer - Valid Song.mp3");
        File.Copy(Path.Combine(outputDirectory, "fixture-audio.mp3"), untagged, true);
        MediaCatalog.SaveTags(untagged, "", "");
        var placeholder = Path.Combine(taggedFolder, "placeholder.mp3");
        File.Copy(Path.Combine(outputDirectory, "fixture-audio.mp3"), placeholder, true);
        MediaCatalog.SaveTags(placeholder, "Unknown Singer", "Track 01");
        File.WriteAllText(Path.Combine(taggedFolder, "corrupt.mp3"), "not an MP3");
        var taggedVideo = Path.Combine(taggedFolder, "video.mp4");
        File.Copy(Path.Combine(outputDirectory, "fixture-video.mp4"), taggedVideo, true);
        MediaCatalog.SaveTags(taggedVideo, "Video Performer", "Verification Video");
        var nestedFolder = Path.Combine(taggedFolder, "nested");
        Directory.CreateDirectory(nestedFolder);
        File.Copy(Path.Combine(taggedFolder, "song-1.mp3"),
            Path.Combine(nestedFolder, "extra.mp3"), true);
        // Without subfolders there are 34 files (30 + 4 extras). 31 must be Good (the 30 tagged
        // copies plus the video), and the blank, placeholder and unreadable files make up the 3
        // Bad ones. Including the nested folder adds one file, 35 in all.
        var inspections = MediaCatalog.InspectCards(taggedFolder, false);
        Check("List includes MP3 and MP4 files with Good or Bad results",
            inspections.Count == 34 &&
            inspections.Count(t => t.Good) == 31 &&
            inspections.Count(t => !t.Good) == 3);
        // The property pattern requires the video's entry to be Good with a non-null Track, bound
        // as videoTrack, whose title comes from its tag.
        Check("Tagged MP4 is eligible for printed cards",
            inspections.Single(t => t.Path == taggedVideo) is { Good: true, Track: { } videoTrack } &&
            videoTrack.Title == "Verification Video");
        // The blank-tag file must stay Bad with a reason mentioning "blank", even though its file
        // name looks like artist and title.
        Check("List never substitutes filename for missing tags",
            !inspections.Single(t => t.Path == untagged).Good &&
            inspections.Single(t => t.Path == untagged).Reason.Contains("blank"));
        Check("List respects nested-folder choice",
            MediaCatalog.InspectCards(taggedFolder, true).Count == 35);
        // The report is saved for inspection and must name the corrupt file, its read error and
        // the placeholder reason.
        var trackReport = MediaCatalog.TrackReport(taggedFolder, inspections);
        File.WriteAllText(Path.Combine(output, "jukebox-track-list.txt"), trackReport);
        Check("List exposes unreadable and placeholder reasons",
            trackReport.Contains("corrupt.mp3") && trackReport.Contains("Cannot read MP3") &&
            trackReport.Contains("placeholder"));

        // The footer is given with a CRLF line break and 80 trailing spaces, and LastSet starts at
        // 8, so that later checks can see the normalized text and the next set number, 9.
        var musicSettings = new Settings
        {
            BingoFolder = taggedFolder,
            Subfolders = false,
            PrintCount = 5,
            PrintSize = 5,
            CardHeader = "Music Bingo",
            CardFooter = "Sample Party Services\r\n555-010-0199" +
                new string(' ', 80),
            CardFooterFont = 14,
            LastSet = 8
        };
        var musicPrint = new PrintCardsWindow(musicSettings,
            new Store(Path.Combine(output, "music-print-data")), false);
        // The footer box must accept Return and must show the footer with its line break.
        var footerInput = Descendants((DependencyObject)musicPrint.Content).OfType<TextBox>()
            .Single(c => c.Name == "text_below");
        Check("Card footer accepts Return and retains two lines",
            footerInput.AcceptsReturn && footerInput.Text.Contains('\n'));
        // Previewing generates only two sample cards and must leave LastSet at 8.
        var preview = musicPrint.CreatePreviewWindow();
        Check("Jukebox preview generates two samples without advancing set",
            musicPrint.GeneratedCards.CardNumbers.Count() == 2 &&
            musicSettings.LastSet == 8);
        preview.Show();
        // The 0.8-second pump gives the DocumentViewer time to realize its page before its page
        // number and count are read.
        Pump(.8);
        Check("Jukebox preview displays a realized page",
            ((DocumentViewer)preview.Content).MasterPageNumber == 1 &&
            ((DocumentViewer)preview.Content).PageCount == 1);
        Rendering.Save((FrameworkElement)preview.Content,
            Path.Combine(output, "jukebox-card-preview.png"), 1100, 800);
        preview.Close();
        // By now the stored footer must use a bare \n between its two lines and have no trailing
        // spaces.
        Check("Footer centers content without manual padding",
            musicSettings.CardFooter ==
            "Sample Party Services\n555-010-0199");
        // Page size in device-independent units, given as portrait; the printed music pages come
        // back landscape and are rendered at 1056×816.
        const double paperWidth = 816, paperHeight = 1056;
        // Printing must regenerate all five requested cards after the two-card preview: ceil(5 /
        // 2) = 3 landscape pages, with two cards side by side sharing a top edge.
        var fullMusic = musicPrint.PreparePrintDocument(paperWidth, paperHeight);
        Check("Jukebox Print regenerates full requested set after preview",
            musicPrint.GeneratedCards.CardNumbers.Count() == 5 &&
            fullMusic.Pages.Count == 3 &&
            fullMusic.Pages[0].Child.Width > fullMusic.Pages[0].Child.Height);
        Check("Jukebox cards are side by side",
            FixedPage.GetTop(fullMusic.Pages[0].Child.Children[0]) ==
                FixedPage.GetTop(fullMusic.Pages[0].Child.Children[1]) &&
            FixedPage.GetLeft(fullMusic.Pages[0].Child.Children[1]) >
                FixedPage.GetLeft(fullMusic.Pages[0].Child.Children[0]));
        // The footer TextBlock is found by its normalized text. It must be centred, and no line
        // may have leading or trailing spaces.
        var footerBlock = Descendants(fullMusic.Pages[0].Child).OfType<TextBlock>().First(t => t.Text ==
            musicSettings.CardFooter);
        Check("Company and phone share centered full-card footer",
            footerBlock.TextAlignment == TextAlignment.Center &&
            footerBlock.Text.Split('\n').All(line => line == line.Trim()));
        Rendering.Save(fullMusic.Pages[0].Child,
            Path.Combine(output, "jukebox-printed-page.png"), 1056, 816);
        // One CardGridLines overlay must span all five rows and five columns of the card with a
        // line width of 1.
        var printedGrid = Descendants(fullMusic.Pages[0].Child).OfType<CardGridLines>().First();
        Check("Music grid draws complete lines above all cells",
            printedGrid.Cells == 5 && printedGrid.LineWidth == 1 &&
            Grid.GetRowSpan(printedGrid) == 5 &&
            Grid.GetColumnSpan(printedGrid) == 5);

        // Saving the verification file must record exactly the generated cells under set 9, one
        // above the starting LastSet of 8.
        var music9 = musicPrint.SaveVerification();
        Check("Printed Jukebox set matches automatic DAT exactly",
            CardSet.Load(music9).Cells.SequenceEqual(
                musicPrint.GeneratedCards.Cells) &&
            CardSet.Load(music9).SetNumber == 9);
        // Writes the print document to an XPS file, reopens it read-only and renders page 0 to a
        // PNG, so the grid lines are checked after a real serialization round trip.
        var xps = Path.Combine(output, "jukebox-print-pipeline.xps");
        if (File.Exists(xps)) File.Delete(xps);
        using (var xpsDocument = new System.Windows.Xps.Packaging.XpsDocument(
            xps, FileAccess.ReadWrite))
        {
            var xpsWriter = System.Windows.Xps.Packaging.XpsDocument
                .CreateXpsDocumentWriter(xpsDocument);
            xpsWriter.Write(fullMusic.DocumentPaginator);
        }
        using (var xpsDocument = new System.Windows.Xps.Packaging.XpsDocument(
            xps, FileAccess.Read))
        {
            var roundTrip = (FrameworkElement)xpsDocument
                .GetFixedDocumentSequence().DocumentPaginator.GetPage(0).Visual;
            Rendering.Save(roundTrip, Path.Combine(output,
                "jukebox-xps-roundtrip.png"), 1056, 816);
        }
        // Reloads that PNG and converts it to Bgra32 so that each pixel is four bytes, blue first,
        // in the buffer.
        var roundTripBitmap = new System.Windows.Media.Imaging.BitmapImage(
            new Uri(Path.GetFullPath(Path.Combine(output, "jukebox-xps-roundtrip.png"))));
        var xpsPixels = new FormatConvertedBitmap(
            roundTripBitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var buffer = new byte[xpsPixels.PixelWidth * xpsPixels.PixelHeight * 4];
        xpsPixels.CopyPixels(buffer, xpsPixels.PixelWidth * 4, 0);
        // Looks at the 3×3 pixel block around the rounded point and skips positions outside the
        // image. A pixel counts as dark when blue, green and red are all below 210; alpha is
        // ignored.
        bool DarkAt(Point point)
        {
            for (int y = -1; y <= 1; y++)
                for (int x = -1; x <= 1; x++)
                {
                    int pixelX = (int)Math.Round(point.X) + x;
                    int pixelY = (int)Math.Round(point.Y) + y;
                    if (pixelX < 0 || pixelY < 0 || pixelX >= xpsPixels.PixelWidth ||
                        pixelY >= xpsPixels.PixelHeight) continue;
                    int pixel = (pixelY * xpsPixels.PixelWidth + pixelX) * 4;
                    if (buffer[pixel] < 210 && buffer[pixel + 1] < 210 && buffer[pixel + 2] < 210) return true;
                }
            return false;
        }
        // Internal line i is sampled twice: the horizontal line at 10% of the grid width and
        // height i/5, and the vertical line at width i/5 and 10% of the height. The points are
        // mapped from grid coordinates into page coordinates, on the assumption that the
        // round-tripped page renders at the same coordinates as the in-memory page. For i = 2 on a
        // 500×500 grid, that gives (50, 200) and (200, 50).
        bool PrintedLine(int i) =>
            DarkAt(printedGrid.TranslatePoint(new Point(
                printedGrid.ActualWidth * .1, printedGrid.ActualHeight * i / 5),
                fullMusic.Pages[0].Child)) &&
            DarkAt(printedGrid.TranslatePoint(new Point(
                printedGrid.ActualWidth * i / 5, printedGrid.ActualHeight * .1),
                fullMusic.Pages[0].Child));
        Check("Every internal grid line survives actual XPS print round trip",
            Enumerable.Range(1, 4).All(PrintedLine));
        // An XPS file is a ZIP package with one .fpage entry per fixed page, so counting those
        // entries gives three pages.
        using (var archive = System.IO.Compression.ZipFile.OpenRead(xps))
            Check("WPF print paginator serializes all requested pages",
                archive.Entries.Count(e => e.FullName.EndsWith(".fpage")) == 3);

        // Choosing the 3 × 3 grid and preparing again must rebuild the set: 5 cards × 9 cells = 45
        // cells under a new set number, 10, while the saved set 9 file stays unchanged.
        var gridSizeBox = ((Grid)musicPrint.Content).Children.OfType<ComboBox>()
            .Single(c => c.Name == "bingo_print_card_grid_size");
        gridSizeBox.SelectedItem = "3 x 3";
        musicPrint.PreparePrintDocument(paperWidth, paperHeight);
        Check("Edited Jukebox grid regenerates DAT",
            musicPrint.GeneratedCards.Size == 3 && musicPrint.GeneratedCards.Cells.Count == 45);
        Check("Existing validation set is never reused for a shuffled grid",
            musicPrint.GeneratedCards.SetNumber == 10 && CardSet.Load(music9).SetNumber == 9);
        musicPrint.Close();

        // Copies the set 9 file into a source folder and puts a different file with the same name
        // in the target. Migration runs twice to check that the second run adds nothing.
        var legacyValidationSource = Path.Combine(output, "old-validation-files");
        var migratedValidation = Path.Combine(output, "migrated-validations");
        Directory.CreateDirectory(legacyValidationSource);
        Directory.CreateDirectory(migratedValidation);
        File.Copy(music9, Path.Combine(legacyValidationSource, "musicbingo_example_set9.dat"));
        File
            .WriteAllText(Path.Combine(migratedValidation, "musicbingo_example_set9.dat"),
                "existing file must stay unchanged");
        ValidationFiles.CopyExisting(legacyValidationSource, migratedValidation);
        ValidationFiles.CopyExisting(legacyValidationSource, migratedValidation);
        // The source must survive, the conflicting target must keep its text, and the target must
        // end up with exactly two files. The incoming copy is stored as preserved_1_… with the
        // same cells.
        Check("Validation migration preserves originals and conflicts without duplicates",
            File.Exists(Path.Combine(legacyValidationSource, "musicbingo_example_set9.dat")) &&
            File.ReadAllText(Path.Combine(migratedValidation, "musicbingo_example_set9.dat")) ==
                "existing file must stay unchanged" &&
            Directory.GetFiles(migratedValidation).Length == 2 &&
            CardSet.Load(Path.Combine(migratedValidation,
                "preserved_1_musicbingo_example_set9.dat")).Cells.SequenceEqual(
                CardSet.Load(music9).Cells));

        // The picker's initial folder comes from ValidationFiles.Ensure. It must be the visible
        // "validation files" folder inside the store, and RestoreDirectory must be set.
        var validationPicker = Ui.OpenDialog("Verification Files|*.dat",
            "Select the file matching your bingo cards",
            ValidationFiles.Ensure(store, false));
        Check("Validation picker starts in the visible validation files directory",
            validationPicker.InitialDirectory ==
                Path.Combine(store.Folder, "validation files") &&
            validationPicker.RestoreDirectory);

        // The reference file must hold 6000 cards of 5×5 cells, 6000 × 25 = 150000 cells, as set
        // 1. All its numbers must be in the column ranges, and each card must have exactly one
        // free cell at row 2, column 2.
        var supplied = CardSet.Load(Path.Combine(outputDirectory,
            "regular-bingo-reference.dat"));
        Check("Supplied regular Bingo DAT contains 6000 compatible cards",
            supplied.Size == 5 && supplied.CardNumbers.Count() == 6000 &&
            supplied.Cells.Count == 150000 && supplied.SetNumber == 1);
        Check("Supplied Bingo DAT uses number columns and center free space",
            supplied.Cells.Where(c => !c.Free).All(c =>
                int.Parse(c.Path) >= c.Column * 15 + 1 &&
                int.Parse(c.Path) <= (c.Column + 1) * 15) &&
            supplied.Cells.Count(c => c.Free && c.Row == 2 && c.Column == 2) == 6000);
        // 6000 freshly generated cards must survive a save and load with identical cells.
        var generatedBingo = Cards.Numbered(6000, 1, true);
        var generatedBingoPath = Path.Combine(output, "regular_bingo_6000_test.dat");
        generatedBingo.Save(generatedBingoPath);
        var roundTripBingo = CardSet.Load(generatedBingoPath);
        Check("6000 generated Bingo cards round trip without content changes",
            roundTripBingo.Cells.SequenceEqual(generatedBingo.Cells) &&
            roundTripBingo.CardNumbers.Count() == 6000);
        // Validate throws for files it rejects, as the music-file check below shows. CardNumber
        // accepts "set.card" as well as a bare card number, and it throws
        // InvalidOperationException for a different set or a card that does not exist.
        NumberVerification.Validate(supplied);
        NumberVerification.Validate(roundTripBingo);
        Check("Numbered claim accepts supplied and newly printed DAT sets",
            NumberVerification.CardNumber(supplied, "1.6000") == 6000 &&
            NumberVerification.CardNumber(roundTripBingo, "1") == 1);
        bool rejectsWrongSet = false;
        try { NumberVerification.CardNumber(supplied, "2.1"); }
        catch (InvalidOperationException) { rejectsWrongSet = true; }
        Check("Numbered claim rejects a different printed set number", rejectsWrongSet);
        bool rejectsMissingCard = false;
        try { NumberVerification.CardNumber(supplied, "6001"); }
        catch (InvalidOperationException) { rejectsMissingCard = true; }
        Check("Numbered claim rejects absent card numbers", rejectsMissingCard);
        bool rejectsMusic = false;
        try { NumberVerification.Validate(CardSet.Load(music9)); }
        catch (InvalidDataException) { rejectsMusic = true; }
        Check("Numbered claim rejects music card DAT files", rejectsMusic);
        // For each named pattern, uses the numbers of card 6000 at the positions where the mask
        // character is not '0'. "None" uses the top row instead, and free cells are skipped. The
        // index i runs over all 25 positions of the card, the free cell included.
        var card6000 = supplied.Card(6000);
        var cardNumbers = card6000.Where(c => !c.Free)
            .Select(c => int.Parse(c.Path)).ToList();
        foreach (var (name, claimMask) in NumberPatterns.Values)
        {
            var calls = card6000.Where((c, i) => !c.Free &&
                (name == "None" ? c.Row == 0 : claimMask[i] != '0'))
                .Select(c => int.Parse(c.Path)).ToList();
            Check("Numbered claim checks recovered pattern: " + name,
                NumberVerification.Check(supplied, 6000, calls, name).Winner);
            // Dropping one called number must turn the result into a non-winner. Patterns whose
            // calls come out empty skip this half.
            if (calls.Count > 0)
            {
                calls.RemoveAt(0);
                Check("Numbered claim rejects incomplete pattern: " + name,
                    !NumberVerification.Check(supplied, 6000, calls, name).Winner);
            }
        }
        // With no free space (set 99), calling every number except the centre must not satisfy
        // Full House, because the centre holds a real number.
        var noFree = Cards.Numbered(1, 99, false);
        var centerWithoutFree = noFree.Card(1)
            .Where(c => c.Row != 2 || c.Column != 2)
            .Select(c => int.Parse(c.Path));
        Check("Full House requires center number on cards without free space",
            !NumberVerification.Check(noFree,
                1, centerWithoutFree, "Full House").Winner);
        ReferenceBingoTests.Run(output, Check);
        ModernConversionTests.Run(output, Check);

        // Seven numbered cards at six per page. Previewing twice must keep the same complete set,
        // and printing must use those same cells on ceil(7 / 6) = 2 pages.
        var numberPrintSettings = new Settings
        {
            NumberCards = new NumberCardSettings { Count = 7, PerPage = 6,
                CellFont = 20, LineWidth = 1 }
        };
        var numberPrintStore = new Store(Path.Combine(output, "number-pdf-data"));
        var numberPrintWindow = new PrintCardsWindow(numberPrintSettings,
            numberPrintStore, true);
        var numberPreview = numberPrintWindow.CreatePreviewWindow();
        var previewedNumberCards = numberPrintWindow.GeneratedCards.Cells.ToArray();
        numberPreview.Close();
        var secondNumberPreview = numberPrintWindow.CreatePreviewWindow();
        Check("Numbered previews keep the same complete set",
            numberPrintWindow.GeneratedCards.Cells
                .SequenceEqual(previewedNumberCards) &&
            numberPrintWindow.GeneratedCards.CardNumbers.Count() == 7);
        secondNumberPreview.Close();
        var numberDoc = numberPrintWindow.PreparePrintDocument(paperWidth, paperHeight);
        Check("Numbered printing uses the previewed cards",
            numberPrintWindow.GeneratedCards.Cells.SequenceEqual(previewedNumberCards) &&
            numberDoc.Pages.Count == 2);
        Rendering.Save(numberDoc.Pages[0].Child,
            Path.Combine(output, "numbered-printed-page.png"), 1056, 816);
        // The numbered grid overlay must cover six rows (header plus five number rows) and five
        // columns.
        var numberGrid = Descendants(numberDoc.Pages[0].Child).OfType<CardGridLines>().First();
        Check("Numbered card grid overlays six rows and five columns",
            numberGrid.Rows == 6 && numberGrid.Columns == 5 &&
            Grid.GetRowSpan(numberGrid) == 6 &&
            Grid.GetColumnSpan(numberGrid) == 5);
        // Repeats the XPS round trip for numbered cards and samples the five internal row lines
        // and the four internal column lines.
        var numberXps = Path.Combine(output, "numbered-print-pipeline.xps");
        using (var xpsDocument = new System.Windows.Xps.Packaging.XpsDocument(
            numberXps, FileAccess.ReadWrite))
            System.Windows.Xps.Packaging.XpsDocument
                .CreateXpsDocumentWriter(xpsDocument)
                .Write(numberDoc.DocumentPaginator);
        using (var xpsDocument = new System.Windows.Xps.Packaging.XpsDocument(
            numberXps, FileAccess.Read))
            Rendering.Save((FrameworkElement)xpsDocument.GetFixedDocumentSequence()
                .DocumentPaginator.GetPage(0).Visual,
                Path.Combine(output, "numbered-xps-roundtrip.png"), 1056, 816);
        var numberPixels = new FormatConvertedBitmap(Ui.Bitmap(
                Path.Combine(output, "numbered-xps-roundtrip.png")),
            System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var numberBuffer = new byte[numberPixels.PixelWidth *
            numberPixels.PixelHeight * 4];
        numberPixels.CopyPixels(numberBuffer, numberPixels.PixelWidth * 4, 0);
        // Uses the same 3×3, below-210 darkness test as DarkAt, on this document's buffer.
        bool DarkNumberAt(Point point)
        {
            for (int y = -1; y <= 1; y++)
                for (int x = -1; x <= 1; x++)
                {
                    int pixelX = (int)Math.Round(point.X) + x;
                    int pixelY = (int)Math.Round(point.Y) + y;
                    if (pixelX < 0 || pixelY < 0 || pixelX >= numberPixels.PixelWidth ||
                        pixelY >= numberPixels.PixelHeight) continue;
                    int pixel = (pixelY * numberPixels.PixelWidth + pixelX) * 4;
                    if (numberBuffer[pixel] < 210 && numberBuffer[pixel + 1] < 210 &&
                        numberBuffer[pixel + 2] < 210) return true;
                }
            return false;
        }
        bool NumberRowLine(int i) => DarkNumberAt(numberGrid.TranslatePoint(
            new Point(numberGrid.ActualWidth * .08, numberGrid.ActualHeight * i / 6),
            numberDoc.Pages[0].Child));
        bool NumberColumnLine(int i) => DarkNumberAt(numberGrid.TranslatePoint(
            new Point(numberGrid.ActualWidth * i / 5, numberGrid.ActualHeight * .08),
            numberDoc.Pages[0].Child));
        Check("Numbered internal grid lines survive the actual XPS print round trip",
            Enumerable.Range(1, 5).All(NumberRowLine) &&
            Enumerable.Range(1, 4).All(NumberColumnLine));

        // Saving the PDF must also write regular_bingo_1.dat in the Bingo subfolder of the
        // validation files, holding exactly the previewed cells, and must store LastSet 1.
        var numberPdf = Path.Combine(output, "regular-bingo-set1.pdf");
        numberPrintWindow.SavePdf(numberPdf);
        Check("Numbered PDF automatically saves the exact matching DAT",
            File.Exists(numberPdf) &&
            numberPrintWindow.LastVerificationFile ==
                Path.Combine(numberPrintStore.Folder, "validation files",
                    "Bingo", "regular_bingo_1.dat") &&
            CardSet.Load(numberPrintWindow.LastVerificationFile).Cells
                .SequenceEqual(previewedNumberCards) &&
            numberPrintStore.Load<Settings>("settings").NumberCards.LastSet == 1);
        // A second SavePdf from the same window must throw InvalidOperationException and must not
        // create the file. A later preview must still show the validated cells.
        bool duplicateBlocked = false;
        try
        {
            numberPrintWindow.SavePdf(Path.Combine(output,
                "regular-bingo-duplicate.pdf"));
        }
        catch (InvalidOperationException) { duplicateBlocked = true; }
        Check("Completed numbered set cannot be created a second time",
            duplicateBlocked && !File.Exists(Path.Combine(output,
                "regular-bingo-duplicate.pdf")));
        var savedNumberPreview = numberPrintWindow.CreatePreviewWindow();
        Check("Saved numbered preview retains the validated set",
            numberPrintWindow.GeneratedCards.Cells
                .SequenceEqual(previewedNumberCards));
        savedNumberPreview.Close();
        numberPrintWindow.Close();

        // Records the cells from one preview and then switches cards-per-page. Each layout must
        // rebuild the preview with that many cards on page 1 and ceil(7 / per) pages (4, 2 and 2)
        // and must store the choice. Printing must match the preview's count and orientation
        // without changing the cells.
        var numberLayoutStore = new Store(Path.Combine(output, "number-layout-data"));
        var numberLayoutSettings = new Settings { NumberCards = new NumberCardSettings
        {
            Count = 7, PerPage = 6
        } };
        var numberLayoutWindow = new PrintCardsWindow(numberLayoutSettings,
            numberLayoutStore, true);
        var numberLayoutPreview = numberLayoutWindow.CreatePreviewWindow();
        var numberLayoutCards = numberLayoutWindow.GeneratedCards.Cells.ToArray();
        numberLayoutPreview.Close();
        var numberLayoutGrid = ((Grid)numberLayoutWindow.Content).Children.OfType<ComboBox>()
            .Single(c => c.Name == "Number_cards_per_page");
        foreach (int per in new[] { 2, 4, 6 })
        {
            numberLayoutGrid.SelectedItem = per.ToString();
            var livePreview = numberLayoutWindow.CreatePreviewWindow();
            var liveDocument = (FixedDocument)((DocumentViewer)livePreview.Content).Document;
            Check($"Bingo page selector rebuilds actual preview for {per} cards per page",
                liveDocument.Pages[0].Child.Children.Count == per &&
                liveDocument.Pages.Count == (int)Math.Ceiling(7d / per) &&
                numberLayoutStore.Load<Settings>("settings").NumberCards.PerPage == per);
            Rendering.Save(liveDocument.Pages[0].Child,
                Path.Combine(output, $"bingo-selector-preview-{per}.png"),
                (int)liveDocument.Pages[0].Child.Width, (int)liveDocument.Pages[0].Child.Height);
            livePreview.Close();
            var liveSavedDocument = numberLayoutWindow.PreparePrintDocument(paperWidth, paperHeight);
            Check($"Bingo preview and printing agree for {per} cards per page",
                liveSavedDocument.Pages[0].Child.Children.Count == per &&
                (per == 4 ? liveSavedDocument.Pages[0].Child.Height >
                    liveSavedDocument.Pages[0].Child.Width :
                    liveSavedDocument.Pages[0].Child.Width >
                    liveSavedDocument.Pages[0].Child.Height) &&
                numberLayoutWindow.GeneratedCards.Cells
                    .SequenceEqual(numberLayoutCards));
        }
        numberLayoutWindow.Close();
        // For each layout, a fresh store and window are used: preview, change the selector, then
        // save the PDF. The stored layout, the generated cells and the DAT written beside the PDF
        // must all agree with the preview.
        foreach (int per in new[] { 2, 4, 6 })
        {
            var layoutStore = new Store(Path.Combine(output, $"number-layout-pdf-{per}"));
            var layoutSettings = new Settings { NumberCards = new NumberCardSettings
                { Count = 7, PerPage = 6 } };
            var layoutWindow = new PrintCardsWindow(layoutSettings, layoutStore, true);
            var createdPreview = layoutWindow.CreatePreviewWindow();
            var expectedCards = layoutWindow.GeneratedCards.Cells.ToArray();
            createdPreview.Close();
            ((Grid)layoutWindow.Content).Children.OfType<ComboBox>()
                .Single(c => c.Name == "Number_cards_per_page").SelectedItem = per.ToString();
            layoutWindow.SavePdf(Path.Combine(output,
                $"bingo-selector-{per}.pdf"));
            Check($"Actual Bingo PDF output honors selected {per}-card layout and exact DAT",
                layoutStore.Load<Settings>("settings").NumberCards.PerPage == per &&
                layoutWindow.GeneratedCards.Cells.SequenceEqual(expectedCards) &&
                CardSet.Load(layoutWindow.LastVerificationFile).Cells
                    .SequenceEqual(expectedCards));
            layoutWindow.Close();
        }

        // Reuses the store where set 1 is already done, so the next set is 2. A different set 2
        // file is planted first, and SavePdf must then throw IOException, keep that file, write no
        // PDF and leave LastSet at 1.
        var conflictWindow = new PrintCardsWindow(
            numberPrintSettings, numberPrintStore, true);
        conflictWindow.CreatePreviewWindow().Close();
        var conflictingValidation = Path.Combine(
            ValidationFiles.EnsureNumbered(numberPrintStore, false), "regular_bingo_2.dat");
        var changedValidation = Cards.Numbered(1, 2, true);
        changedValidation.Save(conflictingValidation);
        var conflictRejected = false;
        try
        {
            conflictWindow.SavePdf(Path.Combine(output, "regular-bingo-conflict.pdf"));
        }
        catch (IOException) { conflictRejected = true; }
        Check("Numbered validation conflicts preserve existing files and reject output",
            conflictRejected &&
            CardSet.Load(conflictingValidation).Cells
                .SequenceEqual(changedValidation.Cells) &&
            !File.Exists(Path.Combine(output, "regular-bingo-conflict.pdf")) &&
            numberPrintSettings.NumberCards.LastSet == 1);
        conflictWindow.Close();

        // With files for sets 2 and 40 present and LastSet at 1, the next set must be 41. The
        // number has to clear the highest existing file rather than simply be LastSet + 1.
        var sequenceFile = Path.Combine(
            ValidationFiles.EnsureNumbered(numberPrintStore, false), "regular_bingo_40.dat");
        Cards.Numbered(1, 40, true).Save(sequenceFile);
        var nextNumberWindow = new PrintCardsWindow(numberPrintSettings,
            numberPrintStore, true);
        nextNumberWindow.PreparePrintDocument(paperWidth, paperHeight);
        Check("Numbered generation never reuses existing validation set numbers",
            nextNumberWindow.GeneratedCards.SetNumber == 41);
        nextNumberWindow.Close();

        // Music cards starting from LastSet 9 must save set 10. The PDF and the DAT must share the
        // generated cells, and both the in-memory and stored LastSet must become 10.
        var directSettings = new Settings
        {
            BingoFolder = taggedFolder, PrintCount = 5, PrintSize = 5,
            CardFooter = "Sample Party Services\r\n555-010-0199" +
                new string(' ', 80), CardFooterFont = 14, LastSet = 9
        };
        var directStore = new Store(Path.Combine(output, "pdf-print-data"));
        var directWindow = new PrintCardsWindow(directSettings, directStore, false);
        var pdf = Path.Combine(output, "jukebox-cards-set10.pdf");
        directWindow.SavePdf(pdf);
        Check("Direct PDF and validation share the exact generated set",
            File.Exists(pdf) && CardSet.Load(directWindow.LastVerificationFile).Cells
                .SequenceEqual(directWindow.GeneratedCards.Cells) &&
            directSettings.LastSet == 10 && directStore.Load<Settings>("settings")
                .LastSet == 10);
        // Music validation files go straight into the "validation files" folder, while numbered
        // sets use its Bingo subfolder.
        Check("New validation files save in the visible folder",
            Path.GetDirectoryName(directWindow.LastVerificationFile) ==
                Path.Combine(directStore.Folder, "validation files"));
        // A second PDF from the completed window must be refused with InvalidOperationException,
        // and the preview must still show set 10 with its five cards.
        bool directDuplicateBlocked = false;
        try { directWindow.SavePdf(Path.Combine(output, "duplicate.pdf")); }
        catch (InvalidOperationException) { directDuplicateBlocked = true; }
        Check("Completed set cannot regenerate a second PDF",
            directDuplicateBlocked && !File.Exists(Path.Combine(output, "duplicate.pdf")));
        var savedCardsPreview = directWindow.CreatePreviewWindow();
        Check("Completed set preview retains validated cards",
            directWindow.GeneratedCards.SetNumber == 10 &&
            directWindow.GeneratedCards.CardNumbers.Count() == 5);
        savedCardsPreview.Close();
        directWindow.Close();
        // A new window asked to write over the existing PDF must throw IOException and must not
        // advance the stored LastSet past 10.
        var overwriteWindow = new PrintCardsWindow(new Settings
        {
            BingoFolder = taggedFolder, PrintCount = 2, LastSet = 10
        }, directStore, false);
        var overwriteRejected = false;
        try { overwriteWindow.SavePdf(pdf); }
        catch (IOException) { overwriteRejected = true; }
        Check("PDF overwrite is blocked without advancing set",
            overwriteRejected && directStore
                .Load<Settings>("settings").LastSet == 10);
        overwriteWindow.Close();
        // PreferredPdfPrinter returns either null or a disposable queue; a using statement over
        // null simply skips Dispose. The result is only written to a text file.
        using (var diagnosticQueue = PrintCardsWindow.PreferredPdfPrinter())
            File.WriteAllText(Path.Combine(output, "pdf-printer-binding.txt"),
                diagnosticQueue == null
                    ? "No PDF queue installed; direct PDF is available."
                    : "Selected PDF queue: " + diagnosticQueue.Name +
                        "; ticket available: " + (diagnosticQueue.DefaultPrintTicket != null));

        // A 3×3 set of three cards using the one-line pattern. Two top-row paths of card 1 are
        // stored upper-cased, so matching must ignore case to report card 1 as one away.
        var flow = CardSet.Create(tracks, 3, 3, 77, false,
            "Title", new Random(11));
        var flowGame = new GameState { GridSize = 3, Pattern = Patterns.Names[1] };
        var card1 = flow.Card(1);
        flowGame.Played = card1.Where(c => c.Row == 0).Take(2)
            .Select(c => c.Path.ToUpperInvariant()).ToHashSet();
        var alerts = CardWatch.Analyze(flow, flowGame);
        Check("Card watch finds one-away patterns case insensitively",
            alerts.Any(a => a.Card == 1 && a.Missing == 1));
        // Adding the third top-row path completes the line. Winners must then come first, with the
        // caption "WINNER: CARD #1".
        flowGame.Played.Add(card1.Where(c => c.Row == 0).Skip(2).First().Path);
        var rankedAlerts = CardWatch.Analyze(flow, flowGame);
        Check("Card watch ranks winners before one-away cards",
            rankedAlerts.First().Missing == 0 &&
            rankedAlerts.Any(a => a.Card == 1 && a.Caption == "WINNER: CARD #1"));
        // With no pattern chosen, or with a null set, the analysis must return an empty list.
        flowGame.Pattern = "Select Pattern";
        Check("Card watch clears without a selected pattern",
            CardWatch.Analyze(flow, flowGame).Count == 0);
        Check("Card watch stays empty without validation",
            CardWatch.Analyze(null, flowGame).Count == 0);

        // Builds a set from the real, Good fixture tracks and then makes card 2 a copy of card 1,
        // so that both cards become one away at the same moment and the watch has two candidates
        // to rotate through.
        var verificationHostFields = BindingFlags.NonPublic | BindingFlags.Instance;
        var flowHost = new MainWindow(Path.Combine(output, "verify-flow-data"));
        var verificationTracks = inspections
            .Where(t => t.Good)
            .Select(t => t.Track).ToList();
        var verificationFlow = CardSet.Create(
            verificationTracks, 3, 3, 78, false, "Title", new Random(12));
        CardCell[] verificationCard1 = verificationFlow.Card(1);
        CardCell[] verificationCard2 = verificationFlow.Card(1);
        verificationFlow.Cells = verificationCard1
            .Concat(verificationCard2.Select(c => c with { Card = 2 })).ToList();
        var verificationFile = Path.Combine(output, "verify-flow.dat");
        verificationFlow.Save(verificationFile);
        flowHost.Game = new GameState { Tracks = verificationTracks.Take(3).ToList(),
            Pattern = Patterns.Names[1], GridSize = 3,
            VerificationFile = verificationFile };
        // The verification set and the game-loaded flag are set directly through reflection.
        // "updating" is set to true around the two combo box changes and back to false afterwards.
        typeof(MainWindow).GetField("verification", verificationHostFields).SetValue(flowHost, verificationFlow);
        typeof(MainWindow).GetField("gameLoaded", verificationHostFields).SetValue(flowHost, true);
        typeof(MainWindow).GetField("updating", verificationHostFields).SetValue(flowHost, true);
        var flowElements = flowHost.LegacyPages["Jukebox Bingo"].Elements;
        ((ComboBox)flowElements["grid_cells"]).SelectedIndex = 1;
        ((ComboBox)flowElements["ComboBox5"]).SelectedItem = Patterns.Names[1];
        typeof(MainWindow).GetField("updating", verificationHostFields).SetValue(flowHost, false);
        // Zero volume, start at 0% and 0.8-second clips keep the playback checks short.
        flowHost.Settings.Volume = 0;
        flowHost.Settings.StartPercent = 0;
        flowHost.Settings.ClipSeconds = .8;
        flowHost.Settings.GameDisplayText = "Title";
        var flowTabs = ((DockPanel)flowHost.Content).Children.OfType<TabControl>().Single();
        flowTabs.SelectedItem = flowTabs.Items.Cast<TabItem>()
            .Single(t => t.Header.ToString() == "Jukebox Bingo");
        // Marks two top-row cells as played with a case-insensitive set and invokes the private
        // UpdateWinningCards. After showing the host, the watch text must name card 1 first and
        // card 2 after 0.95 seconds.
        var played = verificationFlow.Card(1).Where(c => c.Row == 0).Take(2)
            .Select(c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        flowHost.Game.Played = played;
        flowHost.GetType().GetMethod("UpdateWinningCards", verificationHostFields)
            .Invoke(flowHost, Array.Empty<object>());
        flowHost.Show();
        Pump(.1);
        var candidate1 = flowHost.CardWatchText;
        Rendering.Save((FrameworkElement)flowHost.Content,
            Path.Combine(output, "host-card-watch.png"), 1280, 740);
        Pump(.95);
        Check("Host card watch rotates candidate numbers every 900 milliseconds",
            candidate1.StartsWith("ONE AWAY: CARD #1") &&
            flowHost.CardWatchText.StartsWith("ONE AWAY: CARD #2"));
        // The private Audience method returns the host's client. Every command it sends is
        // recorded so the song and restore commands can be checked at the end.
        var flowAudience = (AudienceClient)typeof(MainWindow).GetMethod("Audience", verificationHostFields)
            .Invoke(flowHost, Array.Empty<object>());
        var songCommands = new List<string>();
        flowAudience.CommandSent += m => songCommands.Add(m.Command);
        flowAudience.Show(1);
        Pump(.3);
        ((System.Windows.Controls.RadioButton)flowElements["RadioButton_AutoPlay_Bingo"])
            .IsChecked = true;
        ((Button)flowElements["Start_Next_Bingo"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        // Each wait below pumps in 0.05-second steps for up to five seconds. If the condition
        // never comes true, the loop simply ends and the check after it fails.
        var playbackDeadline = DateTime.UtcNow.AddSeconds(5);
        while (!flowHost.GamePlaybackActive && DateTime.UtcNow < playbackDeadline)
            Pump(.05);
        Check("Host game starts real media before verification",
            flowHost.GamePlaybackActive);
        var firstGameIndex = flowHost.Game.Current;
        var advanceDeadline = DateTime.UtcNow.AddSeconds(5);
        // With 0.8-second clips, the end of the first clip must move Current on by exactly one.
        while (flowHost.Game.Current == firstGameIndex && DateTime.UtcNow < advanceDeadline)
            Pump(.05);
        Check("Song completion automatically advances through the fitted display",
            flowHost.Game.Current == firstGameIndex + 1);
        var advancedDeadline = DateTime.UtcNow.AddSeconds(5);
        while (!flowHost.GamePlaybackActive && DateTime.UtcNow < advancedDeadline)
            Pump(.05);
        bool verifyPromptOpened = false;
        // Polls every 40 ms for a window titled "Verify Card" and closes it, so the verify click
        // never waits for a person. The timer is stopped once the click returns.
        var dismissVerification = new DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(40) };
        dismissVerification.Tick += (_, _) =>
        {
            var window = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.Title == "Verify Card");
            if (window == null) return;
            verifyPromptOpened = true;
            window.Close();
            dismissVerification.Stop();
        };
        dismissVerification.Start();
        ((Button)flowElements["veri_bingo"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        dismissVerification.Stop();
        // Verifying must have opened the prompt, switched to manual advance and stopped playback.
        // Over the next 1.2 seconds the game index must not move.
        Check("Verify button opens card prompt and selects Manual Advance",
            verifyPromptOpened &&
            ((System.Windows.Controls.RadioButton)flowElements["RadioButton_ManualPlay_Bingo"])
                .IsChecked == true &&
            ((System.Windows.Controls.RadioButton)flowElements["RadioButton_AutoPlay_Bingo"])
                .IsChecked == false &&
            !flowHost.GamePlaybackActive);
        var frozenIndex = flowHost.Game.Current;
        Pump(1.2);
        Check("Cancelled verification cannot continue autoplay",
            flowHost.Game.Current == frozenIndex && !flowHost.GamePlaybackActive);

        // With replay-from-pause on and a 3-second clip, Start must restart the same track near
        // its beginning (position under 0.4) without adding played entries or changing the log,
        // and the button must read "Pause".
        flowHost.Settings.ClipSeconds = 3;
        flowHost.Settings.ReplayFromPause = true;
        var beforeReplayCount = flowHost.Game.Played.Count;
        var beforeReplayLog = flowHost.Game.Log;
        ((System.Windows.Controls.RadioButton)flowElements["RadioButton_AutoPlay_Bingo"])
            .IsChecked = true;
        ((Button)flowElements["Start_Next_Bingo"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Pump(.12);
        Check("After verification Replay Song restarts the same track without new calls",
            flowHost.GamePlaybackActive && flowHost.Game.Current == frozenIndex &&
            flowHost.GamePlaybackPosition < .4 &&
            flowHost.Game.Played.Count == beforeReplayCount &&
            flowHost.Game.Log == beforeReplayLog);
        Check("Game transport displays Pause while playing",
            ((Button)flowElements["Start_Next_Bingo"]).Content
            ?.ToString() == "Pause");
        // After 0.3 seconds of playback, clicking pauses; the button must read "Play" and playback
        // must stop.
        Pump(.3);
        ((Button)flowElements["Start_Next_Bingo"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        var pausedPosition = flowHost.GamePlaybackPosition;
        Check("Game transport displays Play while paused",
            !flowHost.GamePlaybackActive &&
            ((Button)flowElements["Start_Next_Bingo"]).Content
            ?.ToString() == "Play");
        // With replay-from-pause off, the next click must resume on the same track from at least
        // the paused position, which itself must be past 0.1.
        flowHost.Settings.ReplayFromPause = false;
        Pump(.2);
        ((Button)flowElements["Start_Next_Bingo"])
            .RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        Pump(.12);
        Check("Continue Song resumes the preserved position on the same track",
            flowHost.GamePlaybackActive && flowHost.Game.Current == frozenIndex &&
            flowHost.GamePlaybackPosition >= pausedPosition && pausedPosition > .1);

        // With a custom pattern of cells 0, 1 and 2 and only cells 0 and 3 played, the board must
        // show cell 0 lime green (played, in the pattern), cell 3 light coral (played, outside it)
        // and cell 1 white (in the pattern, not played), and it must not be a winner.
        flowHost.Game.Pattern = "Custom";
        flowHost.Game.Custom = new HashSet<int> { 0, 1, 2 };
        var partialCells = verificationFlow.Card(1);
        flowHost.Game.Played = new HashSet<string>(new[] { partialCells[0].Path,
            partialCells[3].Path }, StringComparer.OrdinalIgnoreCase);
        var partialBoard = flowHost.VerificationBoard(verificationFlow, 1);
        var partialCellBorders = partialBoard.Children.OfType<Border>().ToArray();
        Check("Incomplete verification colors played pattern cells green",
            partialCellBorders[0].Background == Brushes.LimeGreen &&
            partialCellBorders[3].Background == Brushes.LightCoral &&
            partialCellBorders[1].Background == Brushes.White &&
            !Patterns.Winner(3, "Custom", partialCells.Select(
                (_, i) => flowHost.Game.Played.Contains(partialCells[i].Path)).ToArray(),
                flowHost.Game.Custom));
        Rendering.Save(partialBoard, Path.Combine(output,
            "verification-partial-pattern.png"), 600, 600);
        // Playing the first three cells completes the pattern, and those three cells must stay
        // lime green.
        flowHost.Game.Played.UnionWith(
            partialCells.Take(3).Select(c => c.Path));
        var completeBoard = flowHost.VerificationBoard(verificationFlow, 1);
        Check("Completed verification keeps played pattern cells green",
            completeBoard.Children.OfType<Border>().Take(3)
                .All(b => b.Background == Brushes.LimeGreen));
        // Over the whole flow, the audience must have received a "song" command and never a
        // "restore" command.
        Check("Song updates never restore the old small-text view",
            songCommands.Contains("song") && !songCommands.Contains("restore"));
        flowAudience.Close();
        flowHost.Close();
        Pump(.3);

        // In artist-only mode the artist is drawn alone with its own lime colour: no separate
        // artist size (0) and a fitted font above 150 at 1280×720.
        var artistOnly = new AudienceWindow(null);
        var artistSettings = new Settings
        {
            GameDisplayText = "Artist", Foreground = "Red",
            GameArtistColor = "Lime"
        };
        artistOnly.Song("Elvin Bishop", artistSettings, 5, "X Pattern",
            new HashSet<int>(), false, "Elvin Bishop",
            "Fooled Around And Fell In Love");
        Rendering.Save((FrameworkElement)artistOnly.Content,
            Path.Combine(output, "song-artist-only.png"), 1280, 720);
        Check("Artist-only mode uses its own color and full-size fitting",
            ((SolidColorBrush)artistOnly.SongDisplay.Foreground).Color ==
                System.Windows.Media.Colors.Lime &&
            artistOnly.SongDisplay.ArtistFontSize == 0 &&
            artistOnly.SongDisplay.FittedFontSize > 150);
        artistOnly.Close();
        // AudienceClient is disposed at the end of this block. Failed keeps the last error so each
        // wait can stop early, and the acknowledged id must reach the id returned by Send within
        // 15 seconds.
        using (var companion = new AudienceClient(null))
        {
            string companionError = null;
            companion.Failed += error => companionError = error;
            var songId = companion.Send(new AudienceMessage
            {
                Command = "song", Value = "Separate audience process",
                Artist = "Elvin Bishop",
                Title = "Fooled Around And Fell In Love",
                Settings = new Settings { Foreground = "Red",
                    GameArtistColor = "Lime",
                    GameDisplayText = "Artist & Title" },
                Pattern = "X Pattern", ShowPattern = false
            });
            var companionDeadline = DateTime.UtcNow.AddSeconds(15);
            while (companion.Acknowledged < songId && companionError == null &&
                   DateTime.UtcNow < companionDeadline) Pump(.1);
            Check("Audience companion acknowledges host pipe",
                companion.Acknowledged >= songId && companionError == null);
            // The companion must run as a process other than this one, with a positive process id.
            Check("Audience is a separate process",
                companion.AudienceProcessId != Environment.ProcessId &&
                companion.AudienceProcessId > 0);
            var companionFile = Path.Combine(output, "companion-song.png");
            var companionSnapshot = companion.Send(new AudienceMessage
            {
                Command = "snapshot", Path = companionFile
            });
            while (companion.Acknowledged < companionSnapshot &&
                   DateTime.UtcNow < companionDeadline) Pump(.1);
            Check("Separate audience renders host game state", File.Exists(companionFile));
            var companionPixels = new FormatConvertedBitmap(Ui.Bitmap(companionFile),
                System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var pixels = new byte[companionPixels.PixelWidth * companionPixels.PixelHeight * 4];
            companionPixels.CopyPixels(pixels, companionPixels.PixelWidth * 4, 0);
            // Pixels are four bytes, blue first. lime counts pixels with strong green and little
            // red or blue. magenta counts pixels with strong red and little green or blue, which
            // is the red title colour that was sent. Both counts must exceed 100.
            int lime = 0, magenta = 0;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                if (pixels[i + 1] > 150 && pixels[i + 2] < 50 && pixels[i] < 50) lime++;
                if (pixels[i + 2] > 150 && pixels[i + 1] < 50 && pixels[i] < 50) magenta++;
            }
            Check("Companion displays independent artist and title colors across IPC",
                lime > 100 && magenta > 100);
            var numberId = companion.Send(new AudienceMessage
            {
                Command = "numbers", Calls = new List<int> { 1, 19, 33, 50, 70 },
                Settings = new Settings { NumberPattern = "Full House" }
            });
            while (companion.Acknowledged < numberId && DateTime.UtcNow < companionDeadline) Pump(.1);
            Check("Separate audience receives number board", companion.Acknowledged >= numberId);
            // Plays the fixture video locally at zero volume and waits up to eight seconds for a
            // video source and a playback channel. That paused channel is then handed to the
            // companion, and its snapshot must exist with no error reported.
            using var companionMedia = new Audio();
            var mediaFile = Path.Combine(outputDirectory, "fixture-video.mp4");
            companionMedia.Play(mediaFile, new Settings { Volume = 0 }, false);
            var mediaDeadline = DateTime.UtcNow.AddSeconds(8);
            while (companionMedia.VideoSource == null && DateTime.UtcNow < mediaDeadline) Pump(.1);
            Check("Host publishes decoded MP4 frames on its playback channel",
                companionMedia.VideoSource != null && companionMedia.VideoChannel != null);
            companionMedia.Pause();
            companion.Video(companionMedia.VideoChannel,
                new Settings { GameDisplayText = "None" }, null, false);
            var videoFile = Path.Combine(output, "companion-video.png");
            var videoSnapshot = companion.Send(new AudienceMessage
            {
                Command = "snapshot", Path = videoFile
            });
            while (companion.Acknowledged < videoSnapshot && DateTime.UtcNow < mediaDeadline) Pump(.1);
            Check("Separate audience displays paused video from the host channel",
                File.Exists(videoFile) && companionError == null);
            // After closing the client, waits 0.5 seconds. GetProcessById throws ArgumentException
            // when no process with that id is running, and that case also counts as exited.
            var audienceProcessId = companion.AudienceProcessId;
            companion.Close();
            Pump(.5);
            bool audienceExited;
            try { audienceExited = Process.GetProcessById(audienceProcessId).HasExited; }
            catch (ArgumentException) { audienceExited = true; }
            Check("Companion exits on host close command", audienceExited);
        }
        // A missing fixture throws FileNotFoundException directly rather than through Check, so it
        // ends the run without being recorded.
        foreach (var mediaFileName in new[] { "fixture-audio.mp3", "fixture-video.mp4" })
        {
            var mediaFile = Path.Combine(outputDirectory, mediaFileName);
            if (!File.Exists(mediaFile)) throw new FileNotFoundException(
                "Required media verification fixture", mediaFile);
            // Both fixtures must carry the artist tag "Verification Artist" and must last more
            // than 3 seconds.
            var mediaTrack = MediaCatalog.Read(mediaFile, true);
            Check(mediaFileName + " modern tag read",
                mediaTrack.Artist == "Verification Artist" &&
                mediaTrack.Duration > 3);
            using var media = new Audio();
            bool ended = false; string error = null; double elapsed = 0;
            media.Ended += () => ended = true;
            media.Failed += message => error = message;
            media.Progress += (position, _) => elapsed = position;
            // Plays a 1.6-second clip with 0.2-second fades at zero volume. After 0.8 seconds it
            // must be playing with a position above 0, and for MP4 it must also have a video
            // surface, which is saved as one frame.
            media.Play(mediaFile, new Settings { ClipSeconds = 1.6,
                Volume = 0, FadeIn = true, FadeOut = true,
                FadeInSeconds = .2, FadeOutSeconds = .2 }, true);
            Pump(.8);
            Check(mediaFileName + " media opened", error == null &&
                media.Playing && elapsed > 0);
            if (mediaFileName.EndsWith("mp4"))
            {
                Check("MP4 video surface attached", media.VideoSource != null);
                Rendering.Save(new System.Windows.Controls.Image {
                    Source = media.VideoSource, Width = 320, Height = 180
                }, Path.Combine(output, "video-frame.png"), 320, 180);
            }
            // While paused for 0.25 seconds the reported position must not change. After resuming,
            // 2 seconds is enough for the remaining clip of about 0.8 seconds to finish and raise
            // Ended.
            media.TogglePause();
            double pausedElapsed = elapsed;
            Pump(.25);
            Check(mediaFileName + " pause holds clip timer",
                !media.Playing && elapsed == pausedElapsed);
            media.TogglePause();
            Pump(2);
            Check(mediaFileName + " resumes and ends clip",
                ended && error == null && !media.Playing);
        }
        // Runs last so that it covers everything loaded by the steps above: no assembly named
        // System.Windows.Forms may be present in the process.
        Check("No WinForms loaded", !AppDomain.CurrentDomain.GetAssemblies()
            .Any(a => a.GetName().Name == "System.Windows.Forms"));
        // Reached only when every check has passed, so passed is written as true together with the
        // number of checks and their list.
        var resultPath = Path.Combine(output, "self-test.json");
        File.WriteAllText(resultPath,
            JsonSerializer.Serialize(new { passed = true, checks = checks.Count, list = checks },
            new JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Walks the logical tree depth-first, yielding the parent before its children. Elements inside
    /// control templates are not part of the logical tree, so they are not visited, and children
    /// that are not DependencyObjects, such as plain strings, are skipped. Results are produced
    /// lazily as the caller enumerates.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        yield return parent;
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            foreach (var descendant in Descendants(child)) yield return descendant;
    }
    /// <summary>
    /// Treats near-white, opaque pixels as text, so it only works for light text on a darker
    /// background. It returns the width and height of the box that encloses all such pixels.
    /// </summary>
    internal static (int Width, int Height) MeasureTextPixels(string file)
    {
        var bitmap = new FormatConvertedBitmap(Ui.Bitmap(file),
            System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var bytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyPixels(bytes, bitmap.PixelWidth * 4, 0);
        int minimumX = bitmap.PixelWidth, maximumX = -1;
        int minimumY = bitmap.PixelHeight, maximumY = -1;
        for (int y = 0; y < bitmap.PixelHeight; y++)
            for (int x = 0; x < bitmap.PixelWidth; x++)
            {
                int index = (y * bitmap.PixelWidth + x) * 4;
                // A pixel counts when blue, green, red and alpha are all above 220.
                if (bytes[index] > 220 && bytes[index + 1] > 220 &&
                    bytes[index + 2] > 220 && bytes[index + 3] > 220)
                {
                    minimumX = Math.Min(minimumX, x);
                    maximumX = Math.Max(maximumX, x);
                    minimumY = Math.Min(minimumY, y);
                    maximumY = Math.Max(maximumY, y);
                }
            }
        // Width is maximum − minimum + 1: bright pixels at x 100 through 299 give 200. If no pixel
        // qualifies, the result is the negative image size, which fails every "greater than" check
        // that uses it.
        return (maximumX - minimumX + 1, maximumY - minimumY + 1);
    }
}
