/*
 * Lays out the numbered bingo screen. The top 40% holds a 5×16 flashboard, where each row is a
 * letter header followed by its 15 numbers. The bottom 60% holds a balls image, last-call and
 * total-call boxes, and a 5×5 pattern grid. Colours come from settings keys with fallbacks. The
 * last call is fixed at construction. Animate temporarily highlights another number, Roll puts the
 * rolling ball back into the last-call box, and font sizes are recomputed on every resize.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using JukeboxBingo.Core;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;

namespace JukeboxBingo.Wpf;

/// <summary>Number board with last call, call count and pattern panels.</summary>
public sealed class NumberedBingoDisplay : Grid
{
    private readonly CallBall ball = new();
    private Border? lastCallBox;
    private readonly Brush lastFill;
    private readonly Brush lastForeground;
    private readonly Brush calledFill;
    private readonly Brush calledForeground;
    /// <summary>
    /// The final entry of calls, or 0 when there are none; Animate treats 0 as having no last-call
    /// cell.
    /// </summary>
    private readonly int lastCall;
    private Brush? originalFill;
    private Brush? originalForeground;
    /// <summary>
    /// Number currently highlighted by Animate, or 0 for none. originalFill and originalForeground
    /// hold that cell's colours so they can be restored.
    /// </summary>
    private int highlighted;
    /// <summary>
    /// The constructor always assigns lastCallBox. Forcing layout matters because SetNumber skips
    /// the roll while ActualWidth is still 0.
    /// </summary>
    public void Roll(int value, TimeSpan duration)
    {
        if (!ReferenceEquals(lastCallBox!.Child, ball))
            lastCallBox.Child = ball;
        ball.Visibility = Visibility.Visible;
        if (!ball.IsArrangeValid)
            UpdateLayout();
        ball.SetNumber(value, duration);
    }
    /// <summary>
    /// The UniformGrid fills row by row, so each 16-cell batch added per letter becomes one row.
    /// </summary>
    public UniformGrid Flashboard { get; } = new() { Rows = 5, Columns = 16 };
    public Grid Lower { get; } = new();
    public UniformGrid Pattern { get; } = new() { Rows = 5, Columns = 5 };
    /// <summary>
    /// Filled in order 1 to 75, so a number's cell is at index number - 1.
    /// </summary>
    private readonly List<Border> numberCells = [];
    private readonly List<TextBlock> boardLabels = [];
    private readonly List<TextBlock> headings = [];

    public NumberedBingoDisplay(IReadOnlyList<int> calls, int? animated, Settings settings, string? assetsDirectory = null)
    {
        lastFill = Brush(settings, "rbingo_lastcalled_background", "#FF8000");
        lastForeground = Brush(settings, "rbingo_last_called_fore", "Black");
        calledFill = Brush(settings, "rbingo_prev_called_background", "Lime");
        calledForeground = Brush(settings, "rbingo_prev_called_fore", "Black");
        lastCall = calls.LastOrDefault();
        RowDefinitions.Add(new() { Height = new(40, GridUnitType.Star) });
        RowDefinitions.Add(new() { Height = new(60, GridUnitType.Star) });
        Background = Brush(settings, "rbingo_screen_background", "#E0E0E0");
        Flashboard.Background = Brush(settings, "rbingo_background", "LightGray");
        Flashboard.Margin = new(2, 2, 4, 2);
        Children.Add(Flashboard);

        for (var column = 0; column < 5; column++)
        {
            // The header background falls back first to the headers key, then to Azure.
            AddCell("BINGO"[column].ToString(), Brush(settings, "rbingo_letters_background",
                settings.NumberColors.GetValueOrDefault("rbingo_headers_background", "Azure")), Brush(settings, "rbingo_letters_fore", "Black"));
            for (var row = 1; row <= 15; row++)
            {
                var number = column * 15 + row;
                var last = number == lastCall;
                // A cell also shows the called colour when NumberRules.ActiveColumn returns false
                // for its column.
                var called = calls.Contains(number) || !NumberRules.ActiveColumn(settings, column);
                // Last call takes priority over called, which takes priority over not called, for
                // both the key and its fallback colour.
                AddCell(number.ToString(), Brush(settings,
                        last ? "rbingo_lastcalled_background" : called ? "rbingo_prev_called_background" : "rbingo_not_called_background",
                        last ? "#FF8000" : called ? "Lime" : "#80FFFF"),
                    Brush(settings, last ? "rbingo_last_called_fore" : called ? "rbingo_prev_called_fore" : "rbingo_not_called_fore", "Black"));
                // [^1] is the Border that AddCell has just appended.
                numberCells.Add((Border)Flashboard.Children[^1]);
            }
        }

        for (var i = 0; i < 3; i++)
            Lower.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Lower.RowDefinitions.Add(new() { Height = new(30, GridUnitType.Star) });
        Lower.RowDefinitions.Add(new() { Height = new(70, GridUnitType.Star) });
        Grid.SetRow(Lower, 1);
        Children.Add(Lower);
        // Without an assets directory the image is taken from an Assets folder beside the
        // executable. A missing file leaves Source null.
        var ballsPath = Path.Combine(assetsDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets"), "bingo-balls.png");
        Lower.Children.Add(new Image
        {
            Source = File.Exists(ballsPath) ? Ui.Bitmap(ballsPath) : null,
            Stretch = Stretch.Uniform,
            Margin = new(3, 6, 3, 3),
        });
        for (var column = 1; column <= 2; column++)
        {
            TextBlock label = new()
            {
                Text = column == 1 ? "Last Call" : "Total Calls",
                FontFamily = new("Arial"),
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            headings.Add(label);
            Grid.SetColumn(label, column);
            Lower.Children.Add(label);
            // Both boxes are empty with no calls. Otherwise column 1 shows
            // AudienceWindow.NumberName of the last call and column 2 shows the count.
            var value = calls.Count == 0 ? "" : column == 1 ? AudienceWindow.NumberName(calls[^1]) : calls.Count.ToString();
            TextBlock text = new()
            {
                Text = value,
                FontFamily = new("Arial"),
                FontSize = 120,
                FontWeight = FontWeights.Bold,
                Foreground = Brush(settings, column == 1 ? "rbingo_lastcalledbox_fore" : "rbingo_callcount_fore", "Black"),
            };
            Border box = new()
            {
                Margin = new(4),
                BorderBrush = Brushes.DimGray,
                BorderThickness = new(1),
                Background = Brush(settings, column == 1 ? "rbingo_lastcalledbox_background" : "rbingo_callcount_background", "White"),
                Child = new Viewbox { Stretch = Stretch.Uniform, Margin = new(18), Child = text },
            };
            if (column == 1)
                lastCallBox = box;
            // When both settings are on, the ball replaces the text in the last-call box. It is
            // Hidden (still taking space) until there is a call, and is shown at rest via a zero
            // duration.
            if (column == 1 && settings.CallAnimation && settings.RollingBall)
            {
                box.Child = ball;
                ball.Visibility = calls.Count == 0 ? Visibility.Hidden : Visibility.Visible;
                if (calls.Count > 0)
                    ball.SetNumber(calls[^1], TimeSpan.Zero);
            }
            Grid.SetColumn(box, column);
            Grid.SetRow(box, 1);
            Lower.Children.Add(box);
        }
        Pattern.Background = Brush(settings, "rbingo_pattern_background", "LightYellow");
        Pattern.Margin = new(3, 4, 3, 4);
        Grid.SetRow(Pattern, 1);
        Lower.Children.Add(Pattern);
        // spec has one character per pattern cell in row order; an unknown pattern name gives all
        // '0'. Index 12 is the centre square, which is always dark gray, as are cells marked '2'.
        var spec = NumberPatterns.Values.GetValueOrDefault(settings.NumberPattern, new string('0', 25));
        for (var i = 0; i < 25; i++)
            Pattern.Children.Add(new Border
            {
                Margin = new(1.5),
                BorderBrush = Brushes.White,
                BorderThickness = new(1),
                CornerRadius = new(2),
                Background = i == 12 || spec[i] == '2' ? Brushes.DarkGray : Brush(settings, spec[i] == '0'
                    ? "rbingo_pattern_not_selected" : "rbingo_pattern_selected", spec[i] == '0' ? "Gainsboro" : "#C0C0FF"),
            });
        // Applied only after every number cell exists, since Animate indexes numberCells.
        if (animated is not null) Animate(animated);
        SizeChanged += (_, _) => ResizeLabels();
    }

    private static Brush Brush(Settings settings, string key, string fallback) =>
        Ui.Brush(settings.NumberColors.GetValueOrDefault(key, fallback));

    private void AddCell(string value, Brush background, Brush foreground)
    {
        TextBlock label = new()
        {
            Text = value,
            FontFamily = new("Arial"),
            FontWeight = FontWeights.Bold,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        boardLabels.Add(label);
        Flashboard.Children.Add(new Border
        {
            Background = background,
            BorderBrush = Flashboard.Background,
            BorderThickness = new(.5),
            Child = label,
        });
    }

    /// <summary>
    /// Restores the previously highlighted cell first. The last-call cell then shows last colours
    /// when nothing is highlighted, or called colours otherwise. With lastCall 20, Animate(33)
    /// turns 20 green and 33 orange; Animate(null) restores 33 and turns 20 orange again.
    /// </summary>
    public void Animate(int? value)
    {
        if (highlighted > 0)
        {
            var previous = numberCells[highlighted - 1];
            previous.Background = originalFill;
            ((TextBlock)previous.Child).Foreground = originalForeground;
        }
        // Null or out-of-range values clear the highlight.
        highlighted = value is >= 1 and <= 75 ? value.Value : 0;
        if (lastCall > 0)
        {
            var call = numberCells[lastCall - 1];
            call.Background = highlighted == 0 ? lastFill : calledFill;
            ((TextBlock)call.Child).Foreground = highlighted == 0 ? lastForeground : calledForeground;
        }
        if (highlighted == 0) return;
        var cell = numberCells[highlighted - 1];
        var text = (TextBlock)cell.Child;
        originalFill = cell.Background;
        originalForeground = text.Foreground;
        cell.Background = lastFill;
        text.Foreground = lastForeground;
    }

    private void ResizeLabels()
    {
        // Takes the smaller of a width-based size (cell width × 0.42) and a height-based size (40%
        // of the height split into 5 rows × 0.55), times 1.3, at least 1. At 1606×1000 this is
        // min(42, 43.56) × 1.3 = 54.6.
        var board = Math.Max(1.0, Math.Min((ActualWidth - 6) / 16 * .42, (ActualHeight * .4 - 4) / 5 * .55) * 1.3);
        foreach (var label in boardLabels) label.FontSize = board;
        // The 0.18 factor is the label row's share of the screen: 30% of the lower 60%.
        var heading = Math.Max(1.0, Math.Min(ActualWidth / 3 * .14, ActualHeight * .18 * .48));
        foreach (var label in headings) label.FontSize = heading;
    }
}
