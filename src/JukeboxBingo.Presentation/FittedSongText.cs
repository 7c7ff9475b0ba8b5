/*
 * Draws song text at the largest font size that fits the element, after an 18 px inset. Every
 * width is measured once at a reference size of 100 and assumed to scale linearly. Splits finds
 * the best word breaks for each line count, and Fit tries every title and artist combination to
 * pick the largest size. Fit runs from ArrangeOverride, so any property change that triggers
 * arrange refits. OnRender only draws the lines Fit stored, centred in the box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace JukeboxBingo.Presentation;

/// <summary>Song text set in the largest size that fits its box, 18 px inside each edge.
/// With both artist and title the title lines come first and the artist lines follow at 72 percent of the title size.</summary>
public class FittedSongText : FrameworkElement
{
    /// <summary>
    /// Reference is the trial font size. A width measured at 100 becomes a size by multiplying by
    /// (available / measured).
    /// </summary>
    private const double Inset = 18, ArtistScale = .72, Reference = 100;
    private static readonly Typeface Face = new("Arial");
    /// <summary>
    /// Every property affects arrange and render, so changing the text or a brush refits and
    /// redraws.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = Register(nameof(Value), typeof(string), "");
    public static readonly DependencyProperty ArtistProperty = Register(nameof(Artist), typeof(string), null);
    public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null);
    public static readonly DependencyProperty ForegroundProperty = Register(nameof(Foreground), typeof(Brush), Brushes.White);
    public static readonly DependencyProperty ArtistForegroundProperty = Register(nameof(ArtistForeground), typeof(Brush), Brushes.White);
    private readonly List<FormattedText> lines = [];

    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string? Artist { get => (string?)GetValue(ArtistProperty); set => SetValue(ArtistProperty, value); }
    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public Brush ArtistForeground { get => (Brush)GetValue(ArtistForegroundProperty); set => SetValue(ArtistForegroundProperty, value); }
    /// <summary>
    /// FittedFontSize, ArtistFontSize, FittedText and InkSize are results of the last Fit, all zero
    /// or empty when nothing fits.
    /// </summary>
    public double FittedFontSize { get; private set; }
    public double ArtistFontSize { get; private set; }
    public string FittedText { get; private set; } = "";
    public Size InkSize { get; private set; }

    private static DependencyProperty Register(string name, Type type, object? value) =>
        DependencyProperty.Register(name, type, typeof(FittedSongText),
            new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Shrinks the box by the inset on each side. A box of 36 px or less in either direction
        // leaves a non-positive size, and Fit draws nothing.
        Fit(finalSize.Width - 2 * Inset, finalSize.Height - 2 * Inset);
        return finalSize;
    }

    protected override void OnRender(DrawingContext context)
    {
        // Centres the block of lines vertically. Each line is centred horizontally on its own
        // width.
        double top = (RenderSize.Height - InkSize.Height) / 2;
        foreach (FormattedText line in lines)
        {
            context.DrawText(line, new Point((RenderSize.Width - line.Width) / 2, top));
            top += line.Height;
        }
    }

    /// <summary>
    /// No trimming, so an overlong line would show whole. Fit's shrink loop is what keeps lines
    /// inside the box. PixelsPerDip keeps measurement right on scaled displays.
    /// </summary>
    private FormattedText Line(string text, double size, Brush brush) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip) { Trimming = TextTrimming.None };

    // Tries every number of lines (at most four with an artist line) and keeps the one giving the largest size.
    private void Fit(double width, double height)
    {
        lines.Clear();
        (FittedFontSize, ArtistFontSize, FittedText, InkSize) = (0, 0, "", new Size());
        // Artist and title are laid out separately only when both have text. Otherwise Value is
        // used alone.
        bool pair = !string.IsNullOrWhiteSpace(Artist) && !string.IsNullOrWhiteSpace(Title);
        string[][] parts = pair ? [Words(Title), Words(Artist)] : [Words(Value)];
        if (parts[0].Length == 0 || width <= 0 || height <= 0)
            return;
        // The width of a space and the height of a line at the reference size serve for every
        // candidate.
        double space = Line(" ", Reference, Foreground).WidthIncludingTrailingWhitespace, lineHeight = Line("X", Reference, Foreground).Height;
        var splits = parts.Select(words => Splits(words, words.Select(word => Line(word, Reference, Foreground).Width).ToArray(), space)).ToArray();
        double size = 0;
        string[] title = [], artist = [];
        // The title can take any line count. With an artist, artist splits are limited so the
        // total stays at four lines, so a title needing four or more lines with an artist gives no
        // candidate.
        foreach (var (titleLines, titleWidest) in splits[0])
            foreach (var (artistLines, artistWidest) in pair ? splits[1].Take(4 - titleLines.Length) : [([], 0)])
            {
                double fits = Reference * Math.Min(width / Math.Max(titleWidest, ArtistScale * artistWidest),
                    height / (lineHeight * (titleLines.Length + ArtistScale * artistLines.Length)));
                if (fits > size)
                    (size, title, artist) = (fits, titleLines, artistLines);
            }
        if (size <= 0)
            return;
        // Metrics scale almost linearly; shrink once more if the set lines still overrun.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            lines.Clear();
            // Title lines come first, then the artist lines at 72 percent of the size in the
            // artist brush.
            lines.AddRange(title.Select(text => Line(text, size, Foreground)));
            lines.AddRange(artist.Select(text => Line(text, size * ArtistScale, ArtistForeground)));
            InkSize = new Size(lines.Max(line => line.Width), lines.Sum(line => line.Height));
            if (InkSize.Width <= width && InkSize.Height <= height)
                break;
            // Scales by the overrun ratio, slightly less than exact, then re-measures. After three
            // passes the last size is kept as it is.
            size *= Math.Min(width / InkSize.Width, height / InkSize.Height) * .999;
        }
        FittedFontSize = size;
        ArtistFontSize = pair ? size * ArtistScale : 0;
        FittedText = string.Join("\n", title.Concat(artist));
    }

    /// <summary>
    /// A null separator splits on any whitespace, and empty entries are dropped, so runs of spaces
    /// and line breaks count as one break.
    /// </summary>
    private static string[] Words(string? text) => (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    // For each number of lines, the word breaks that make the widest line narrowest.
    private static List<(string[] Lines, double Widest)> Splits(string[] words, double[] widths, double space)
    {
        // A dynamic program. widest[k, end] is the narrowest possible widest line when the first
        // `end` words are set on k lines, and cut[k, end] is where the last of those lines begins.
        int count = words.Length;
        double[] start = new double[count + 1];
        for (int i = 0; i < count; i++)
            start[i + 1] = start[i] + widths[i] + space;
        double Span(int from, int to) => start[to] - start[from] - space;
        double[,] widest = new double[count + 1, count + 1];
        int[,] cut = new int[count + 1, count + 1];
        for (int end = 1; end <= count; end++)
            widest[1, end] = Span(0, end);
        // Each line needs at least one word, so k lines need k words and the last line can begin
        // no earlier than word k - 1.
        for (int k = 2; k <= count; k++)
            for (int end = k; end <= count; end++)
            {
                widest[k, end] = double.MaxValue;
                for (int begin = k - 1; begin < end; begin++)
                {
                    double value = Math.Max(widest[k - 1, begin], Span(begin, end));
                    // The strict < keeps the earliest cut on ties. For words 10, 10, 10 split into
                    // two lines, both cuts give 23, and the first, at word 1, is kept.
                    if (value < widest[k, end])
                        (widest[k, end], cut[k, end]) = (value, begin);
                }
            }
        List<(string[], double)> result = [];
        for (int k = 1; k <= count; k++)
        {
            string[] lines = new string[k];
            // Rebuilds the lines from the back by following cut until the first word is reached.
            for (int line = k, end = count; line > 0; line--)
            {
                int begin = cut[line, end];
                lines[line - 1] = string.Join(' ', words[begin..end]);
                end = begin;
            }
            // Entry k - 1 holds the k-line split, so the list has one entry per possible line
            // count.
            result.Add((lines, widest[k, count]));
        }
        return result;
    }
}
