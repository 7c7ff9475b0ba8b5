/*
 * Drives the numbered-bingo page of a MainWindow through its named controls and replaceable prompt
 * delegates, passing each expectation to Check as a description and a result. A card set is saved
 * as the DAT file the file prompt returns, and reflection reads the window's private list of
 * called numbers and its call timer so the steps can seed calls and inspect state directly. The
 * steps run in one fixed order over one window: setup guidance, cancelled and completed mode
 * choices, blocked changes mid-game, card colouring and the claim window, claiming, new game,
 * quit, and finally a second window over the same data directory.
 */
using JukeboxBingo.Core;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace JukeboxBingo.Wpf;

internal static class ReferenceBingoTests
{
    public static void Run(string output, Action<string, bool> Check)
    {
        string notice = "";
        // These counters prove later steps do not reopen the mode or DAT prompts.
        int modePrompts = 0, filePrompts = 0;
        string dataDirectory = Path.Combine(output, "reference-bingo-data");
        CardSet set = Cards.Numbered(2, 81, true);
        string path = Path.Combine(output, "reference-bingo-cards.dat");
        set.Save(path);
        MainWindow host = new(dataDirectory);
        var numbers = (List<int>)typeof(MainWindow).GetField("numbers", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(host)!;
        var timer = (System.Windows.Threading.DispatcherTimer)typeof(MainWindow).GetField("numberTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(host)!;
        var controls = host.LegacyPages["Bingo"].Elements;
        var auto = (CheckBox)controls["RBingoAuto_checkBox"];
        int cardPrompts = 0, cardDialogs = 0;
        // Every dialog is replaced by a delegate, so the run needs no user input and can count or
        // refuse each prompt.
        host.NumberNotice = value => notice = value;
        host.NumberModePrompt = () => { modePrompts++; return MessageBoxResult.Yes; };
        host.NumberFilePrompt = () => { filePrompts++; return path; };
        // Keep the run silent and without animation.
        host.Settings.VoiceCalls = false;
        host.Settings.CallAnimation = false;
        host.Settings.WinnerSound = host.Settings.LoserSound = "None";
        Click(controls, "RBingoCall");
        Check("Reference Bingo Call before setup gives guidance without opening DAT selection", numbers.Count == 0 && modePrompts == 0 && filePrompts == 0 && notice.Contains("Verification Game"));
        host.NumberModePrompt = () => MessageBoxResult.Cancel;
        // This mode delegate does not count, so only the next step raises the counters.
        Check("Reference Bingo cancelled mode selection leaves game unstarted", !host.BeginNumberGame() && !host.Store.Load<bool>("numbered-game-started") && numbers.Count == 0);
        host.NumberModePrompt = () => { modePrompts++; return MessageBoxResult.Yes; };
        host.NumberFilePrompt = () => { filePrompts++; return null; };
        Check("Reference Bingo cancelled DAT picker leaves game unstarted", !host.BeginNumberGame() && !host.Store.Load<bool>("numbered-game-started"));
        host.NumberFilePrompt = () => { filePrompts++; return path; };
        Click(controls, "RBingo_veri");
        Check("Reference Verification Game selects matching cards before calls", host.Store.Load<bool>("numbered-game-started") && host.Store.Load<string>("numbered-verification-file") == path && notice.Contains("press the Show button"));
        Click(controls, "rbingo_newgame");
        // Both counters are 2 because the cancelled-picker step and the Verification Game click
        // each asked once, and New Game asked nothing.
        Check("Reference New Game resets mode and pattern without reopening DAT picker", !host.Store.Load<bool>("numbered-game-started") && host.Store.Load<string>("numbered-verification-file") == "" && host.Settings.NumberPattern == "None" && modePrompts == 2 && filePrompts == 2);
        host.NumberModePrompt = () => { modePrompts++; return MessageBoxResult.No; };
        // Throwing here makes any DAT prompt in the No-verification path fail the run.
        host.NumberFilePrompt = () => throw new InvalidOperationException("No verification mode must not open a DAT picker");
        Click(controls, "RBingo_veri");
        Check("Reference No verification mode starts without choosing a DAT file", host.Store.Load<bool>("numbered-game-started") && host.Store.Load<string>("numbered-verification-file") == "" && filePrompts == 2);
        // Restarts a verification game on the saved DAT, raising both counters to 3.
        host.NumberModePrompt = () => { modePrompts++; return MessageBoxResult.Yes; }; host.NumberFilePrompt = () => { filePrompts++; return path; }; host.BeginNumberGame();
        host.Settings.NumberPattern = "Full House";
        // Card 1's non-free cells, one per number, are parsed from each cell's Path; a 25-cell
        // card with one free centre yields 24 numbers.
        int[] verificationOrder = [.. set.Card(1).Where(c => !c.Free).Select(c => int.Parse(c.Path))];
        // Seeding all but the first number leaves exactly one uncalled cell, so the card below
        // shows 23 green cells and 2 WhiteSmoke (that cell plus the free centre at index 12).
        numbers.AddRange(verificationOrder.Skip(1));
        int[] expectedBeforeNoOp = numbers.ToArray();
        int modePromptsBeforeNoOp = modePrompts, filePromptsBeforeNoOp = filePrompts;
        // Starting a game while calls exist must fail without prompting and leave the calls and
        // the checked card intact.
        Check("Reference Bingo blocks verification changes after calls without losing the current set", !host.BeginNumberGame() && modePrompts == modePromptsBeforeNoOp && filePrompts == filePromptsBeforeNoOp && numbers.SequenceEqual(expectedBeforeNoOp) && host.CheckNumberCard("81.1").Cells.Length == 25 && notice == "Cannot change during a game!");
        NumberClaim claim = host.CheckNumberCard("81.1");
        Border[] cells = [.. MainWindow.NumberVerificationBoard(claim).Children.OfType<Border>()];
        Check("Reference Bingo card leaves free and uncalled cells uncolored", !claim.Winner && cells.Count(b => b.Background == Brushes.Green) == 23 && cells.Count(b => b.Background == Brushes.WhiteSmoke) == 2 && cells[12].Background == Brushes.WhiteSmoke);
        Check("Reference Bingo card uses legible green and white called-pattern text", cells.Where(b => b.Background == Brushes.Green).All(b => b.Child is TextBlock label && label.Foreground == Brushes.White && label.FontWeight == FontWeights.Bold));
        // The using block closes the claim window through CardView.Dispose.
        using (var uncheckedView = CreateCardView(host, claim))
        {
            // Renders the window's canvas to a PNG at the same 718 by 663 size the next check
            // expects.
            Rendering.Save((FrameworkElement)uncheckedView.Window.Content, Path.Combine(output, "numbered-claim-incomplete.png"), 718, 663);
            Check("Reference Bingo card window matches fixed result-card geometry", uncheckedView.Window.Title == "Bingo Card 1" && uncheckedView.Window.Content is Canvas content && content.Width == 718 && content.Height == 663 && uncheckedView.Window.ResizeMode == ResizeMode.NoResize && !uncheckedView.Window.ShowInTaskbar);
        }
        host.NumberCardPrompt = () => { cardPrompts++; return "81.1"; };
        host.NumberCardDialog = window => { cardDialogs++; window.Close(); return true; };
        // Automatic calling is switched on and the timer started so the Claim click has both to
        // stop.
        auto.IsChecked = true;
        timer.Start();
        Click(controls, "RBingoClaim");
        Check("Reference actual Claim stops automatic calls and verifies without browsing DAT files", !timer.IsEnabled && auto.IsChecked == false && cardPrompts == 1 && cardDialogs == 1 && filePrompts == filePromptsBeforeNoOp);
        // Adding the skipped number completes all 24, so card 1 wins under Full House.
        numbers.Add(verificationOrder[0]);
        Check("Reference Bingo validates a complete winning card from the selected set", host.CheckNumberCard("1").Winner);
        host.Settings.NumberPattern = "Airplane";
        var card = MainWindow.NumberVerificationBoard(host.CheckNumberCard("1"));
        Check("Reference Bingo distinguishes played songs outside the pattern in salmon", card.Children.OfType<Border>().Any(b => b.Background == Brushes.Salmon) && card.Children.OfType<Border>().Any(b => b.Background == Brushes.Green));
        host.NumberNewGamePrompt = () => MessageBoxResult.No;
        // 24 calls remain because declining the confirmation keeps the 23 seeded numbers plus the
        // one just added.
        Check("Reference New Game cancelled confirmation preserves calls and verification", !host.ResetNumberGame(false) && numbers.Count == 24 && host.CheckNumberCard("1").Cells.Length == 25);
        host.NumberNewGamePrompt = () => MessageBoxResult.Yes;
        modePromptsBeforeNoOp = modePrompts; filePromptsBeforeNoOp = filePrompts;
        Click(controls, "rbingo_newgame");
        Check("Reference confirmed New Game clears calls and mode without asking for a file", numbers.Count == 0 && !host.Store.Load<bool>("numbered-game-started") && host.Store.Load<string>("numbered-verification-file") == "" && host.Settings.NumberPattern == "None" && modePrompts == modePromptsBeforeNoOp && filePrompts == filePromptsBeforeNoOp);
        // This start asks for the mode and DAT file once more, which accounts for the single extra
        // file prompt the Call check allows.
        host.BeginNumberGame();
        Click(controls, "RBingoCall"); Check("Reference verified Call uses existing DAT without another file selection", numbers.Count == 1 && filePrompts == filePromptsBeforeNoOp + 1);
        host.NumberQuitPrompt = () => MessageBoxResult.No;
        Check("Reference cancelled Quit preserves active numbered game", !host.ResetNumberGame(true) && numbers.Count == 1);
        host.NumberQuitPrompt = () => MessageBoxResult.Yes;
        Click(controls, "rbingo_quit");
        Check("Reference Quit resets the numbered game and validation mode", numbers.Count == 0 && !host.Store.Load<bool>("numbered-game-started"));
        host.Close();
        // A fresh window over the same data directory shows whether the quit state was persisted.
        MainWindow reopened = new(dataDirectory);
        reopened.NumberNotice = value => notice = value;
        var reopenedNumbers = (List<int>)typeof(MainWindow).GetField("numbers", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(reopened)!;
        Check("Reference completed numbered game remains unstarted after restart", reopenedNumbers.Count == 0 && !reopened.Store.Load<bool>("numbered-game-started"));
        reopened.Close();
    }

    /// <summary>
    /// Raising ClickEvent on the button runs its handlers without showing the window or simulating
    /// input.
    /// </summary>
    private static void Click(Dictionary<string, FrameworkElement> controls, string name) =>
        ((Button)controls[name]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    private static CardView CreateCardView(MainWindow host, NumberClaim claim) => new(host.CreateNumberClaimWindow(claim, 1));

    /// <summary>
    /// Wraps a claim window so disposing it closes the window.
    /// </summary>
    private sealed class CardView(Window window) : IDisposable
    {
        public Window Window { get; } = window;
        public void Dispose() => Window.Close();
    }
}
