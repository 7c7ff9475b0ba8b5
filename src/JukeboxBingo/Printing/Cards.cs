/*
 * Builds WPF visuals and printable fixed documents for bingo cards in two layouts: a caption grid
 * with logo, title, header, footer and optional promo image, and a five-column numbered board
 * under a BINGO letter row. Visual picks the layout for one card. Document and NumberedDocument
 * place cards on pages by calling the same visual builders once per slot. Numbered creates a
 * random numeric set in which each column draws from its own range of fifteen numbers. Font sizes
 * given in points become device-independent pixels through the 96/72 factor in Text and Header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JukeboxBingo.Core;
using System.Printing;
using System.Windows;
using System.Windows.Markup;
using System.IO;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace JukeboxBingo.Wpf;

public static class Cards
{
    /// <summary>
    /// Turns CRLF and lone CR into LF, then trims every line so stray spaces do not shift centered
    /// text; " A \r\nB" becomes "A\nB".
    /// </summary>
    public static string CenteredFooterText(string value) =>
        string.Join("\n", value.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Select(line => line.Trim()));

    public static FrameworkElement Visual(CardSet set, int card, Settings settings, bool numbered = false,
        double width = 720, double height = 480)
    {
        // The numbered layout gets only settings.NumberCards, not the whole settings object.
        if (!numbered) return JukeboxVisual(set, card, settings, width, height);
        return NumberedVisual(set, card, settings.NumberCards, width, height);
    }

    /// <summary>
    /// When PrintPromo is set, the image is loaded on every call, and a missing or unreadable file
    /// throws InvalidOperationException from LoadPromoImage.
    /// </summary>
    public static FrameworkElement JukeboxVisual(CardSet set, int card, Settings settings, double width, double height)
        => JukeboxVisual(set, card, settings, width, height, settings.PrintPromo ? LoadPromoImage(settings.PromoImage) : null);

    internal static BitmapImage LoadPromoImage(string path)
    {
        // File.Exists is false for a null or empty path as well, so an unchosen image reports this
        // message.
        if (!File.Exists(path)) throw new InvalidOperationException("Choose a promotional image in Jukebox Bingo Cards before using Print Promo.");
        // Only the four listed exception types are wrapped with the friendly message; any other
        // exception propagates unchanged.
        try { return Ui.Bitmap(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException)
        {
            throw new InvalidOperationException("The promotional image could not be opened. Choose a readable JPG, PNG, or BMP image.", ex);
        }
    }

    static FrameworkElement JukeboxVisual(CardSet set, int card, Settings settings, double width, double height,
        ImageSource? promoImage, IEnumerable<CardCell>? cells = null)
    {
        var root = new Grid { Width = width, Height = height, Background = Brushes.White };
        // Fixed band heights in DIPs: header is the logo image band, top the title line, logo the
        // header-text band, then inset, footer spacing and the promo/footer band.
        double header = 67.2, top = 16, logo = 67.2, inset = 19.2, footer = 48, promo = 67.2;

        // The grid is square, with its side set by the tighter dimension. At 720x480, height minus
        // the bands is 480 - 284.8 = 195.2 and width minus 24 is 696, so the side is 195.2; Max(1)
        // keeps it positive on tiny sizes.
        double availableWidth = width - 24,
               availableHeight = height - header - top - logo - inset - footer - promo;
        double cardWidth = Math.Max(1, Math.Min(availableWidth, availableHeight));
        var stack = new StackPanel { Width = cardWidth, HorizontalAlignment = HorizontalAlignment.Center };
        root.Children.Add(stack);
        // Falls back to the bundled header asset. If neither file exists, the Image gets no source
        // but keeps its height, so the layout below does not move.
        string logoPath = File.Exists(settings.CardLogo) ? settings.CardLogo : Path.Combine(AppContext.BaseDirectory, "Assets", "a_card_header.png");
        stack.Children.Add(new Image { Source = File.Exists(logoPath) ? Ui.Bitmap(logoPath) : null, Height = header, Stretch = Stretch.Fill });
        var title = Text($"Set {set.SetNumber} Card {card}", 10, true);
        title.Height = top;
        stack.Children.Add(title);
        stack.Children.Add(new Border { Height = logo, Child = Text(settings.CardHeader, settings.CardHeaderFont) });
        stack.Children.Add(new Border { Height = inset });
        var grid = new Grid { Width = cardWidth, Height = cardWidth };
        // One equal star row and one equal star column per Size, so every cell is the same square.
        for (int i = 0; i < set.Size; i++) { grid.ColumnDefinitions.Add(new ColumnDefinition()); grid.RowDefinitions.Add(new RowDefinition()); }
        // Callers may pass cells already fetched, as Document does, to avoid calling set.Card
        // again.
        foreach (var cell in cells ?? set.Card(card))
        {
            // Smaller boards get larger text: +4 pt for 3x3, +2 pt for 4x4, none otherwise.
            var t = Text(cell.Caption, settings.CardCellFont + (set.Size == 3 ? 4 : set.Size == 4 ? 2 : 0));
            t.Margin = new Thickness(3);
            // Cell borders are zero width because the CardGridLines overlay draws every line.
            var border = new Border
            {
                BorderBrush = Brushes.Black, BorderThickness = new Thickness(0),
                Background = cell.Free ? new SolidColorBrush(Color.FromRgb(238, 238, 238)) : Brushes.White,
                Child = t
            };
            Grid.SetRow(border, cell.Row);
            Grid.SetColumn(border, cell.Column);
            grid.Children.Add(border);
        }
        var lines = new CardGridLines(set.Size, settings.GridThickness);
        // The overlay spans the whole grid and is added after the cells, so it renders on top of
        // them.
        Grid.SetRowSpan(lines, set.Size); Grid.SetColumnSpan(lines, set.Size);
        grid.Children.Add(lines); stack.Children.Add(grid);
        stack.Children.Add(new Border { Height = footer });

        // With a promo image, the bottom band splits into two equal columns, image left and footer
        // right. Without one, the footer fills a band of the same height, so the grid position
        // does not change.
        if (promoImage is not null)
        {
            var bottom = new Grid { Height = promo };
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottom.Children.Add(new Image { Source = promoImage, Stretch = Stretch.Uniform, Margin = new Thickness(6) });
            var footerText = Text(CenteredFooterText(settings.CardFooter), settings.CardFooterFont, true);
            Grid.SetColumn(footerText, 1);
            bottom.Children.Add(footerText);
            stack.Children.Add(bottom);
        }
        else stack.Children.Add(new Border { Height = promo, Child = Text(CenteredFooterText(settings.CardFooter), settings.CardFooterFont, true) });
        return root;
    }

    public static FixedDocument Document(CardSet set, Settings settings, bool numbered, double width = 816, double height = 1056)
    {
        if (numbered) return NumberedDocument(set, settings.NumberCards, width, height);
        // The promo image is loaded once for the whole document, so a bad file fails before any
        // page is built.
        var promoImage = settings.PrintPromo ? LoadPromoImage(settings.PromoImage) : null;
        // Forces landscape: 816x1056 becomes 1056x816.
        if (width < height) (width, height) = (height, width);
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(width, height);
        // Cards are ordered by the card number of their first cell.
        var cards = set.OrderedCards().OrderBy(cardCells => cardCells[0].Card).ToArray();
        // Margin settings are scaled by 0.96. With zero margins on 1056x816, cardWidth = (1056 -
        // 48 - 20) / 2 = 494 and cardHeight = 816 - 24 - 24 = 768.
        double top = 24 + settings.PrintTopMargin * 0.96,
               left = 24,
               gap = 20,
               cardWidth = (width - left * 2 - settings.PrintRightMargin * 0.96 - gap) / 2,
               cardHeight = height - top - 24;
        // Two cards per page. An odd count leaves the last page with only the left slot filled.
        for (var index = 0; index < cards.Length; index += 2)
        {
            var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
            for (var slot = 0; slot < 2 && index + slot < cards.Length; slot++)
            {
                var visual = JukeboxVisual(set, cards[index + slot][0].Card, settings, cardWidth, cardHeight, promoImage, cards[index + slot]);
                // Slot 1 starts at 24 + 494 + 20 = 538 with the example sizes above.
                FixedPage.SetLeft(visual, left + slot * (cardWidth + gap));
                FixedPage.SetTop(visual, top);
                page.Children.Add(visual);
            }
            document.Pages.Add(new PageContent { Child = page });
        }
        return document;
    }

    // Numbered cards.
    public static FrameworkElement NumberedVisual(CardSet set, int card, NumberCardSettings settings,
        double width, double height, IEnumerable<CardCell>? cells = null)
    {
        var root = new Grid { Width = width, Height = height, Background = Brushes.White };
        // scale doubles header and footer fonts when two cards share a page. Band height is points
        // × 96/72 × 1.6, so an 18 pt header takes 38.4 DIPs. The cell size is the tighter of
        // width/5 and the remaining height/6, because the board is five columns by six rows.
        double scale = settings.PerPage == 2 ? 2 : 1,
               header = string.IsNullOrWhiteSpace(settings.Header) ? 0 : settings.HeaderFont * scale * 96.0 / 72 * 1.6,
               footer = string.IsNullOrWhiteSpace(settings.Footer) ? 0 : settings.FooterFont * scale * 96.0 / 72 * 1.6,
               cell = Math.Min(width / 5, (height - header - footer) / 6);
        var stack = new StackPanel { Width = cell * 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        root.Children.Add(stack);
        if (header > 0) { var t = Header(settings.Header, settings.HeaderFont * scale); t.FontWeight = FontWeights.Bold; stack.Children.Add(t); }

        var board = new Grid { Width = cell * 5, Height = cell * 6 };
        for (int i = 0; i < 5; i++) board.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < 6; i++) board.RowDefinitions.Add(new RowDefinition());
        // Padding is at least 3 and at least 2 beyond the line width; space is the inner box a
        // glyph must fit, never below 1.
        double padding = Math.Max(3, settings.LineWidth + 2), space = Math.Max(1, cell - padding * 2);
        // Measures text at 100 DIPs and scales linearly to fit space both ways. If "88" measures
        // 110x120 and space is 60, min(60/110, 60/120) × 100 = 50.
        double AutoFit(string value, bool bold)
        {
            var formatted = new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Microsoft Sans Serif"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                100, Brushes.Black, 1);
            return Math.Max(1, 100 * Math.Min(space / Math.Max(1, formatted.WidthIncludingTrailingWhitespace), space / Math.Max(1, formatted.Height)));
        }
        // "88" serves as a wide two-digit sample. The letter size is the smallest fit across B, I,
        // N, G and O, capped at 1.1 × numberFont, so all five letters match.
        double numberFont = AutoFit("88", true), letterFont = Math.Min(numberFont * 1.1, "BINGO".Min(letter => AutoFit(letter.ToString(), true)));
        void Cell(string value, int row, int col, double font, bool bold, bool shaded)
        {
            var t = Header(value, font); t.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal; t.VerticalAlignment = VerticalAlignment.Center;
            if (settings.AutoFitNumbers)
            {
                // With AutoFitNumbers, the passed font is ignored and FontSize is set directly in
                // DIPs. Row 0 uses letterFont, multi-line text such as the free label uses the
                // smaller of 35% of numberFont and its own fit, and everything else uses
                // numberFont.
                t.FontSize = row == 0 ? letterFont : value.Contains('\n') ? Math.Min(numberFont * .35, AutoFit(value, false)) : numberFont;
                t.TextWrapping = TextWrapping.NoWrap; t.Margin = new Thickness(padding);
            }
            var border = new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0),
                Background = shaded ? new SolidColorBrush(Color.FromRgb(238, 238, 238)) : Brushes.White, Child = t };
            Grid.SetRow(border, row);
            Grid.SetColumn(border, col);
            board.Children.Add(border);
        }
        // Row 0 holds the shaded, bold letters at CellFont + 4 pt.
        for (int col = 0; col < 5; col++) Cell("BINGO"[col].ToString(), 0, col, settings.CellFont + 4, true, true);
        // Card rows shift down by one below the letters. A free cell shows its set and card number
        // at 10 pt, unbolded and shaded, instead of its caption.
        foreach (var item in cells ?? set.Card(card)) Cell(item.Free ? $"Set {set.SetNumber}\nCard {card}" : item.Caption, item.Row + 1, item.Column, item.Free ? 10 : settings.CellFont, !item.Free, item.Free);
        var lines = new CardGridLines(6, 5, settings.LineWidth); Grid.SetRowSpan(lines, 6); Grid.SetColumnSpan(lines, 5);
        board.Children.Add(lines); stack.Children.Add(board);
        if (footer > 0) stack.Children.Add(Header(CenteredFooterText(settings.Footer), settings.FooterFont * scale));
        return root;
    }

    public static FixedDocument NumberedDocument(CardSet set, NumberCardSettings settings, double width = 816, double height = 1056)
    {
        // A PerPage other than 2, 4 or 6 falls back to 6. Four per page prints landscape; the
        // others print portrait.
        int perPage = settings.PerPage is 2 or 4 or 6 ? settings.PerPage : 6; bool portrait = perPage != 4;
        if (portrait && width < height || !portrait && width > height) (width, height) = (height, width);
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(width, height);
        // 6 per page is 3 columns × 2 rows, 4 is 2 × 2, and 2 is 2 columns × 1 row.
        int columns = perPage == 6 ? 3 : 2, rows = perPage == 2 ? 1 : 2;
        double left = 24, top = 20 + settings.TopMargin * .96, gap = 24, rowGap = 10,
            cardWidth = (width - left * 2 - settings.RightMargin * .96 - gap * (columns - 1)) / columns,
            cardHeight = (height - top - 20 - rowGap * (rows - 1)) / rows;
        // Groups cells by card and orders each group row-major. Cards come out in ascending
        // number, read straight from set.Cells.
        var cellsByCard = set.Cells.GroupBy(c => c.Card).ToDictionary(g => g.Key, g => g.OrderBy(c => c.Row).ThenBy(c => c.Column).ToArray());
        var cards = cellsByCard.Keys.Order().ToArray();
        for (int page = 0; page < cards.Length; page += perPage)
        {
            var fixedPage = new FixedPage { Width = width, Height = height, Background = Brushes.White };
            for (int slot = 0; slot < perPage && page + slot < cards.Length; slot++)
            {
                var visual = NumberedVisual(set, cards[page + slot], settings, cardWidth, cardHeight, cellsByCard[cards[page + slot]]);
                // slot % columns gives the column and slot / columns the row; slot 4 of 6 lands in
                // column 1, row 1.
                FixedPage.SetLeft(visual, left + slot % columns * (cardWidth + gap));
                FixedPage.SetTop(visual, top + slot / columns * (cardHeight + rowGap));
                fixedPage.Children.Add(visual);
            }
            document.Pages.Add(new PageContent { Child = fixedPage });
        }
        return document;
    }

    public static CardSet Numbered(int count, int setNumber, bool free)
    {
        var set = new CardSet { Size = 5 };
        for (int card = 1; card <= count; card++)
        {
            var grid = new int[5, 5];
            for (int column = 0; column < 5; column++)
            {
                // Column c shuffles 15c+1 to 15c+15 and keeps the first five, so numbers are
                // distinct within a column and columns never overlap: 1–15, 16–30 … 61–75.
                var values = Enumerable.Range(column * 15 + 1, 15).ToArray();
                Random.Shared.Shuffle(values);
                for (int row = 0; row < 5; row++) grid[row, column] = values[row];
            }
            for (int row = 0; row < 5; row++) for (int column = 0; column < 5; column++)
            {
                // When free is set, the centre cell's drawn number is discarded for "FREESPACE"
                // and the two-line caption.
                bool middle = free && row == 2 && column == 2;
                string value = grid[row, column].ToString();
                set.Cells.Add(new CardCell(setNumber, card, middle ? "FREESPACE" : value, row, column, middle ? "FREE\nSPACE" : value));
            }
        }
        return set;
    }

    /// <summary>
    /// Converts points to DIPs (12 pt → 16), and wraps and centers the text both ways.
    /// </summary>
    internal static TextBlock Text(string value, double points, bool bold = false) => new()
    {
        Text = value, FontFamily = new FontFamily("Microsoft Sans Serif"), FontSize = points * 96.0 / 72,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Like Text but without weight or vertical alignment, which callers set themselves; font is
    /// also in points.
    /// </summary>
    internal static TextBlock Header(string value, double font) => new()
    {
        Text = value, FontFamily = new FontFamily("Microsoft Sans Serif"), FontSize = font * 96.0 / 72,
        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
    };
}
