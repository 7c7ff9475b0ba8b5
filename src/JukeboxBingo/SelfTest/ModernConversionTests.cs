/*
 * A self-test for progressive pattern play. It first drives the non-UI engine (start, advance,
 * save and restore, rejected plans) and then a live MainWindow: its plan dialog, theme switching,
 * toolbar layout and card verification. Each outcome goes to the caller's check callback with a
 * description and a pass flag. PNG renders and data files go under a "modern" folder in the output
 * directory. Helpers walk the logical tree, raise clicks, pump the dispatcher and read or write
 * private MainWindow fields by reflection, so later steps depend on those field names. The tracks
 * and card set built at the start are reused by the host game near the end, and the same window
 * serves every UI section until it is closed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JukeboxBingo.Core;

namespace JukeboxBingo.Wpf;

internal static class ModernConversionTests
{
    /// <summary>
    /// Finds only private or public instance members, so static fields of MainWindow would not be
    /// reachable through Field or SetField.
    /// </summary>
    private const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// Yields the root first, then descends depth-first through the logical tree; children that are
    /// not FrameworkElements, such as plain string content, are skipped along with anything beneath
    /// them.
    /// </summary>
    private static IEnumerable<FrameworkElement> Descendants(FrameworkElement root)
    {
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<FrameworkElement>())
            foreach (var descendant in Descendants(child))
                yield return descendant;
    }
    /// <summary>
    /// Raises the routed Click event directly, so the button's handlers run synchronously before
    /// this returns, with no mouse input involved.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    /// <summary>
    /// Runs a nested dispatcher loop so queued layout, rendering and input work can proceed for the
    /// given number of seconds, then returns to the caller.
    /// </summary>
    private static void Pump(double seconds)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // Clearing Continue ends the nested frame so PushFrame returns; the timer is stopped first
        // so it fires only once.
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }
    /// <summary>
    /// If a field is renamed, GetField returns null and the null-forgiving access throws, so the
    /// test fails loudly instead of silently skipping a step.
    /// </summary>
    private static T Field<T>(MainWindow host, string name) => (T)typeof(MainWindow).GetField(name, Private)!.GetValue(host)!;
    private static void SetField(MainWindow host, string name, object? value)
        => typeof(MainWindow).GetField(name, Private)!.SetValue(host, value);

    /// <summary>
    /// output is the artifact root. Each check reports a description and a pass flag, and Run
    /// carries on after a failed check.
    /// </summary>
    public static void Run(string output, Action<string, bool> check)
    {
        // Prove the non-UI progressive engine before exercising the host shell.
        var report = Path.Combine(output, "modern");
        Directory.CreateDirectory(report);
        var trackFolder = Path.Combine(output, "tagged-music");
        // Thirty synthetic tracks, song-1 to song-30, give the card set enough distinct paths to
        // fill 3x3 cards.
        var tracks = Enumerable.Range(1, 30).Select(i =>
            new Track(Path.Combine(trackFolder, $"song-{i}.mp3"), $"Performer {i}", $"Song {i}", 0)).ToList();
        // The fixed seed 13 makes the generated cards the same on every run, so later lookups of
        // card 1 see the same cells.
        var set = CardSet.Create(tracks, 3, 2, 88, false, "Title", new Random(13));
        var setPath = Path.Combine(report, "progressive-cards.dat");
        set.Save(setPath);
        // The game is set up mid-session, with Current at 4 and the first five tracks played, so
        // Start can be shown to keep that progress.
        var game = new GameState
        {
            Tracks = tracks, GridSize = 3, VerificationFile = setPath, Current = 4,
            Played = new(tracks.Take(5).Select(t => t.Path), StringComparer.OrdinalIgnoreCase)
        };
        // A separate copy of the played paths, used to compare against after Start and after the
        // save round trip.
        var played = new HashSet<string>(game.Played, StringComparer.OrdinalIgnoreCase);
        var plan = new[] { "4 Corners", "Plus Sign", "Blackout" };
        ProgressivePlay.Start(game, plan);
        check("Progressive plan starts its chosen first pattern without resetting played songs or cards",
            game.Pattern == plan[0] && game.ProgressiveStage == 1 && game.GridSize == 3 &&
            game.Current == 4 && game.VerificationFile == setPath && game.Played.SetEquals(played));
        // Each plan here must make Start throw ArgumentException: a single pattern, a repeated
        // pattern, or a plan containing Custom, Select Pattern or 2 Lines (H,V,D).
        foreach (var unusable in new[] { new[] { "Blackout" }, new[] { "Blackout", "Blackout" },
            new[] { "Custom", "Blackout" }, new[] { "Select Pattern", "Blackout" }, new[] { "2 Lines (H,V,D)", "Blackout" } })
        {
            var rejected = false;
            // A fresh GameState keeps each rejection independent of the prepared game.
            try { ProgressivePlay.Start(new(), unusable); } catch (ArgumentException) { rejected = true; }
            check($"Progressive rejects unusable plan: {string.Join(" / ", unusable)}", rejected);
        }
        // Advancing to stage 2 before saving means the round trip must carry a stage other than
        // the first.
        ProgressivePlay.Advance(game);
        var store = new Store(Path.Combine(report, "roundtrip"));
        store.Save("game", game);
        var restored = store.Load<GameState>("game");
        // Normalize runs on the loaded state before any of its fields are checked.
        restored.Normalize();
        check("Saved progressive game recovers its ordered stage and played songs",
            restored.ProgressiveStage == 2 && restored.Pattern == "Plus Sign" &&
            restored.ProgressivePatterns.SequenceEqual(plan) && restored.Played.SetEquals(played) &&
            restored.VerificationFile == setPath);
        // This reaches stage 3, the last of the three patterns; one more Advance must throw
        // InvalidOperationException rather than wrap around.
        ProgressivePlay.Advance(restored);
        var finalBoundaryRejected = false;
        try { ProgressivePlay.Advance(restored); } catch (InvalidOperationException) { finalBoundaryRejected = true; }
        check("Progressive final pattern has no extra stage and preserves card identity",
            restored.Pattern == "Blackout" && restored.ProgressiveStage == 3 &&
            !ProgressivePlay.CanAdvance(restored) && finalBoundaryRejected &&
            restored.GridSize == 3 && restored.Current == 4 && restored.VerificationFile == setPath);
        // A game that has a Pattern but no progressive plan must report that it cannot advance.
        check("Individual rounds never auto-advance", !ProgressivePlay.CanAdvance(new GameState { Pattern = "Blackout" }));

        // The store under host-data is what Settings and game state are later reloaded from.
        var host = new MainWindow(Path.Combine(report, "host-data"));
        var tabs = Field<TabControl>(host, "tabs");
        var playType = Field<ComboBox>(host, "playType");
        var jukebox = host.LegacyPages["Jukebox Bingo"].Elements;
        var bingo = host.LegacyPages["Bingo"].Elements;
        // The tab is selected before Show because IsVisible is false for controls on an unselected
        // tab.
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => t.Header.ToString() == "Jukebox Bingo");
        host.Show();
        Pump(0.05);
        playType.SelectedItem = "Progressive Play";
        var planButton = Field<Button>(host, "progressivePlanButton");
        check("Progressive choice exposes its actual pattern-plan button",
            planButton.IsVisible && planButton.IsEnabled);

        // The plan dialog is created and themed but never shown; its content tree is driven
        // directly.
        var planDialog = host.CreateProgressivePatternPlanWindow();
        host.ThemeModernDialog(planDialog);
        var planElements = Descendants((FrameworkElement)planDialog.Content!).ToArray();
        var planList = planElements.OfType<ListBox>().Single();
        // These are exact ARGB strings from Brush.ToString, so any change to the dark palette
        // fails this check.
        check("Dark progressive play order has contrasting text and background",
            planList.Background.ToString() == "#FF1B2834" &&
            planList.Foreground.ToString() == "#FFF4F7FA");
        // Move Up on index 2 must swap it with index 1. The check therefore expects the dialog to
        // list X Pattern second and Blackout third at first.
        planList.SelectedIndex = 2;
        Click(planElements.OfType<Button>().Single(b => b.Content?.ToString() == "Move Up"));
        var movedOrder = planList.Items.Cast<string>().ToArray();
        check("Progressive order dialog moves the selected pattern",
            movedOrder[1].Contains("Blackout") && movedOrder[2].Contains("X Pattern"));
        // IsChecked is set and then Click is raised, because setting IsChecked in code does not
        // raise Click. Unchecking these two leaves one pattern, which must disable Save.
        var checks = planElements.OfType<CheckBox>().ToArray();
        foreach (var option in checks)
            if (option.Content?.ToString() is "X Pattern" or "Blackout")
            {
                option.IsChecked = false;
                option.RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        var save = planElements.OfType<Button>().Single(b => b.Content?.ToString() == "Save Pattern Order");
        check("Progressive dialog prevents saving a one-pattern game", !save.IsEnabled);
        var onePattern = checks.Single(c => c.Content?.ToString() == "Plus Sign");
        onePattern.IsChecked = true;
        onePattern.RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // The dialog is rendered after Plus Sign is added, with two patterns checked.
        Rendering.Save((FrameworkElement)planDialog.Content!, Path.Combine(report, "progressive-plan.png"), 650, 510);
        Click(save);
        // Settings are reloaded from the store, not read from memory, to prove that Save wrote
        // them.
        var reopened = host.Store.Load<Settings>("settings");
        check("Progressive plan Save persists actual chosen order",
            host.Settings.ProgressivePatternPlan.SequenceEqual(["1 Line (H,V,D)", "Plus Sign"]) &&
            reopened.ProgressivePatternPlan.SequenceEqual(host.Settings.ProgressivePatternPlan));

        // The selected color box's brush color is captured so the theme switches can be shown to
        // leave board color choices alone.
        var selectedBox = (Button)bingo["rbingo_pattern_selected"];
        var boardColor = ((SolidColorBrush)selectedBox.Background).Color;
        var darkBackground = host.Background.ToString();
        host.ApplyModernTheme(false);
        check("Light theme changes the host without changing Bingo's selected color",
            host.Background.ToString() != darkBackground &&
            ((SolidColorBrush)selectedBox.Background).Color == boardColor &&
            host.ModernDarkMode == false);

        // Light runs first, then dark, so the host ends in dark mode. Every theme, size and tab
        // combination is rendered and measured.
        foreach (var dark in new[] { false, true })
        {
            host.ApplyModernTheme(dark);
            check("Host theme fills unused dashboard viewport: " + dark, tabs.Background.ToString() == host.Background.ToString());
            foreach (var size in new[] { (1280, 740), (1366, 768), (1024, 640) })
            {
                host.Width = size.Item1;
                host.Height = size.Item2;
                foreach (var tabName in new[] { "Jukebox Bingo", "Bingo" })
                {
                    tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => t.Header.ToString() == tabName);
                    // The 0.12 s pump lets the resize and tab switch finish layout before
                    // rendering and measuring.
                    Pump(0.12);
                    var content = (FrameworkElement)host.Content!;
                    Rendering.Save(content, Path.Combine(report,
                        $"{tabName.Replace(' ', '-')}-{(dark ? "dark" : "light")}-{size.Item1}.png"), size.Item1, size.Item2);
                    var call = tabName == "Bingo" ? bingo["RBingoCall"] : jukebox["Start_Next_Bingo"];
                    // The call button's bounds are converted to window-content coordinates. One
                    // pixel of slack allows for rounding; at 1024x640, for example, Right may
                    // reach 1025.
                    var toolbarBounds = call.TransformToAncestor(content).TransformBounds(
                        new Rect(0, 0, call.ActualWidth, call.ActualHeight));
                    check($"{tabName} {(dark ? "dark" : "light")} toolbar fits {size.Item1}x{size.Item2}",
                        call.IsVisible && toolbarBounds.Width > 20 && toolbarBounds.Height > 15 &&
                        toolbarBounds.Left >= 0 && toolbarBounds.Top >= 0 &&
                        toolbarBounds.Right <= size.Item1 + 1 && toolbarBounds.Bottom <= size.Item2 + 1);
                }
            }
        }
        check("Theme round trip preserves Bingo color-box choices",
            ((SolidColorBrush)selectedBox.Background).Color == boardColor);

        // The fresh host game reuses the same tracks and card file, starts at Current 0 and gets a
        // three-stage plan.
        host.Game = new GameState { Tracks = tracks, GridSize = 3, VerificationFile = setPath, Current = 0 };
        ProgressivePlay.Start(host.Game, new[] { "1 Line (H,V,D)", "X Pattern", "Blackout" });
        SetField(host, "verification", set);
        SetField(host, "gameLoaded", true);
        // updating stays true while the grid and pattern combos are set and is cleared afterwards.
        // The private UpdateProgressivePlanControls is then invoked by reflection to refresh the
        // plan button.
        SetField(host, "updating", true);
        ((ComboBox)jukebox["grid_cells"]).SelectedIndex = 1;
        ((ComboBox)jukebox["ComboBox5"]).SelectedItem = host.Game.Pattern;
        SetField(host, "updating", false);
        typeof(MainWindow).GetMethod("UpdateProgressivePlanControls", Private)!.Invoke(host, null);
        // Both sounds are set to None and invalid calls to No Limit before the verification flows
        // run.
        host.Settings.LoserSound = "None";
        host.Settings.WinnerSound = "None";
        host.Settings.InvalidCalls = "No Limit";
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(t => t.Header.ToString() == "Jukebox Bingo");
        check("Running progressive game locks its saved pattern-plan button", !Field<Button>(host, "progressivePlanButton").IsEnabled);

        var verify = (Button)jukebox["veri_bingo"];
        var lastClaimBoardCorrect = true;

        // Clicking verify opens modal windows that block. A timer firing every 30 ms inside their
        // loops fills the Verify Card prompt with card 1 and presses OK or Cancel, then checks and
        // closes the Card Verification result. It returns true when the prompt appeared and either
        // Cancel was pressed or a verdict window was seen.
        bool VerifyFlow(bool cancel, string? renderName)
        {
            var promptSeen = false;
            var verdictSeen = false;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            var watcher = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            watcher.Tick += (_, _) =>
            {
                var windows = System.Windows.Application.Current.Windows.OfType<Window>().ToArray();
                foreach (var window in windows)
                {
                    if (window.Title == "Verify Card" && !promptSeen)
                    {
                        promptSeen = true;
                        var prompt = Descendants((FrameworkElement)window.Content!).ToArray();
                        prompt.OfType<TextBox>().Single().Text = "1";
                        Click(prompt.OfType<Button>().Single(b => b.Content?.ToString() == (cancel ? "Cancel" : "OK")));
                        // After Cancel no verdict window is expected, so polling stops; after OK
                        // it keeps polling for the verdict.
                        if (cancel) watcher.Stop();
                        return;
                    }
                    if (window.Title.StartsWith("Card Verification", StringComparison.Ordinal))
                    {
                        verdictSeen = true;
                        var grid = Descendants((FrameworkElement)window.Content!).OfType<System.Windows.Controls.Primitives.UniformGrid>().Single();
                        // Expected colors: an unplayed non-free cell is White; any other cell is
                        // LimeGreen if its index is in some mask of the current 3x3 pattern, else
                        // LightCoral. For example, a played cell outside every mask must show
                        // LightCoral.
                        var active = Patterns.Masks(3, host.Game.Pattern).SelectMany(static m => m).ToHashSet();
                        var cells = set.Card(1);
                        lastClaimBoardCorrect = grid.Children.OfType<Border>().Select((border, index) =>
                            ((SolidColorBrush)border.Background).Color ==
                                (!cells[index].Free && !host.Game.Played.Contains(cells[index].Path) ? Colors.White
                                : active.Contains(index) ? Colors.LimeGreen : Colors.LightCoral)).All(static correct => correct);
                        if (!string.IsNullOrEmpty(renderName))
                            Rendering.Save((FrameworkElement)window.Content!, Path.Combine(report, renderName), 800, 650);
                        window.Close();
                        watcher.Stop();
                        return;
                    }
                }
                // After 10 s any leftover prompt or verdict windows are closed so that
                // Click(verify) can return.
                if (DateTime.UtcNow >= deadline)
                {
                    watcher.Stop();
                    foreach (var stale in System.Windows.Application.Current.Windows.OfType<Window>()
                                 .Where(w => w.Title == "Verify Card" ||
                                     w.Title.StartsWith("Card Verification", StringComparison.Ordinal)).ToArray())
                        stale.Close();
                }
            };
            watcher.Start();
            Click(verify);
            // Click returns only once the modal windows have closed; stopping again covers a
            // watcher that was still running.
            watcher.Stop();
            return promptSeen && (cancel || verdictSeen);
        }

        // The stage is captured so both failed flows can be shown to leave it unchanged.
        var stageBeforeVerification = host.Game.ProgressiveStage;
        check("Cancelled verification leaves progressive stage unchanged",
            VerifyFlow(true, null) && host.Game.ProgressiveStage == stageBeforeVerification);
        // Here the OK path is expected to end in an unsuccessful verdict that does not advance the
        // stage.
        check("Unsuccessful actual card verification leaves progressive stage unchanged",
            VerifyFlow(false, "claim-not-winning.png") && host.Game.ProgressiveStage == stageBeforeVerification);
        check("Themed actual verification preserves unplayed and played cell colors", lastClaimBoardCorrect);
        check("Verification selects manual advance rather than continuing playback",
            ((RadioButton)jukebox["RadioButton_ManualPlay_Bingo"]).IsChecked.GetValueOrDefault() &&
            !host.GamePlaybackActive);

        // Each stage marks the non-free cells of the current pattern's first mask on card 1 as
        // played, so the claim should win. Played songs build up across stages. The expected stage
        // is min(stage + 1, 3): 1 goes to 2, 2 to 3, and 3 stays at 3 on Blackout.
        var card = set.Card(1);
        foreach (var stage in new[] { 1, 2, 3 })
        {
            foreach (var cell in Patterns.Masks(game.GridSize, host.Game.Pattern).First())
                if (!card[cell].Free) host.Game.Played.Add(card[cell].Path);
            var cumulative = new HashSet<string>(host.Game.Played, StringComparer.OrdinalIgnoreCase);
            var advanced = VerifyFlow(false, $"claim-winning-stage-{stage}.png");
            check($"Winning claim stage {stage} keeps played pattern cells green", lastClaimBoardCorrect);
            check($"Confirmed progressive winner advances correctly from stage {stage}",
                advanced && host.Game.ProgressiveStage == Math.Min(stage + 1, 3) && host.Game.Played.SetEquals(cumulative) &&
                host.Game.VerificationFile == setPath && host.Game.GridSize == 3 &&
                ReferenceEquals(Field<CardSet>(host, "verification"), set));
        }
        // The game is read back from the host's store to show the final stage was saved, not just
        // held in memory.
        check("Host persists final progressive stage after real verification",
            host.Store.Load<GameState>("game").ProgressiveStage == 3 &&
            host.Store.Load<GameState>("game").Pattern == "Blackout");

        // The short pump after Close lets the window finish closing before Run returns.
        host.Close();
        Pump(0.05);
    }
}
