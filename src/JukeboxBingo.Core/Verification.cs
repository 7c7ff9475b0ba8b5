/*
 * Represents bingo verification cards as a flat list of cells, generates card sets by shuffling a
 * track pool, and reads and writes them as pipe-delimited text. Load accepts only one set of
 * square cards, 3 to 5 per side, with every position filled once, and takes Size from the first
 * card. Save quotes awkward fields and encodes captions so multi-line text survives a round trip
 * through Load. OrderedCards and Card return cells row by row, the index layout CardWatch.Analyze
 * uses with pattern masks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace JukeboxBingo.Core;

/// <summary>One square on a verification card.</summary>
public record CardCell(int Set, int Card, string Path, int Row, int Column, string Caption)
{
    /// <summary>
    /// Create writes this marker path for the centre square, and CardWatch counts such cells as
    /// already covered.
    /// </summary>
    public bool Free => Path == "FREESPACE";
}

/// <summary>A numbered verification card set.</summary>
public sealed class CardSet
{
    public List<CardCell> Cells { get; set; } = [];
    public int Size { get; set; }          // board dimension (3, 4, or 5)
    public string FilePath { get; set; } = "";

    /// <summary>
    /// Load ensures all cells share one set number, so the first cell is enough; an empty set gives
    /// 0.
    /// </summary>
    public int SetNumber => Cells.FirstOrDefault()?.Set ?? 0;
    public IEnumerable<int> CardNumbers => Cells.Select(c => c.Card).Distinct().Order();
    private const string CaptionPrefix = "~JBB-caption-v1~";

    /// <summary>Loads the verification CSV (Card Set, Card, Track, Row, Column, Caption; pipe-delimited).</summary>
    public static CardSet Load(string path)
    {
        var set = new CardSet { FilePath = System.IO.Path.GetFullPath(path) };
        using var parser = new TextFieldParser(path);
        parser.SetDelimiters("|");
        // Lets values quoted by Csv, which may hold pipes or line breaks, parse back as single
        // fields.
        parser.HasFieldsEnclosedInQuotes = true;
        while (!parser.EndOfData)
        {
            var f = parser.ReadFields()!;
            if (f.Length != 6) throw new System.IO.InvalidDataException($"Verification line {set.Cells.Count + 1} must contain six fields.");
            // Invariant culture makes the numbers parse the same way under any locale; non-numeric
            // text throws FormatException.
            set.Cells.Add(new CardCell(int.Parse(f[0], CultureInfo.InvariantCulture), int.Parse(f[1], CultureInfo.InvariantCulture), f[2],
                int.Parse(f[3], CultureInfo.InvariantCulture), int.Parse(f[4], CultureInfo.InvariantCulture), DecodeCaption(f[5])));
        }
        if (set.Cells.Count == 0) throw new System.IO.InvalidDataException("Verification file is empty.");
        if (set.Cells.Select(c => c.Set).Distinct().Count() != 1) throw new System.IO.InvalidDataException("Verification file contains multiple card sets.");
        // For example, 25 cells give Size 5. A card of 24 cells gives Size 4, and since 16 is not
        // 24 the file is rejected.
        int squares = set.Cells.GroupBy(c => c.Card).First().Count();
        set.Size = (int)Math.Sqrt(squares);
        if (set.Size is < 3 or > 5 || squares != set.Size * set.Size) throw new System.IO.InvalidDataException("Unsupported card size.");
        // Equal counts, distinct positions and in-range indexes together mean each card fills
        // every row and column slot exactly once.
        foreach (var card in set.Cells.GroupBy(c => c.Card))
            if (card.Count() != squares || card.Select(c => (c.Row, c.Column)).Distinct().Count() != squares || card.Any(c => c.Row < 0 || c.Row >= set.Size || c.Column < 0 || c.Column >= set.Size))
                throw new System.IO.InvalidDataException($"Card {card.Key} has inconsistent cells.");
        return set;
    }

    public void Save(string path)
    {
        System.IO.File.WriteAllLines(path, Cells.Select(c =>
        string.Join('|', c.Set, c.Card, Csv(c.Path), c.Row, c.Column, Csv(EncodeCaption(c.Caption)))));
        FilePath = System.IO.Path.GetFullPath(path);
    }
    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes when it holds a pipe, quote or line
    /// break, so a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string s) => s.IndexOfAny(new[] { '|', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    // Delimiters and line breaks cannot occur in a raw pipe-delimited line, so captions
    // that contain them are stored as one encoded value.  Ordinary captions retain the
    // original format.
    private static string EncodeCaption(string caption)
    {
        // Line breaks are normalized first so each one becomes a single '+'.
        caption = caption.Replace("\r\n", "\n").Replace('\r', '\n');
        // The plain form stores each newline as '+', so a caption already containing '+' or
        // starting with the prefix would load wrongly. Such captions are Base64-encoded instead:
        // "A\nB" becomes "A+B", while "A+B" gets the prefix.
        return caption.Contains('+') || caption.StartsWith(CaptionPrefix, StringComparison.Ordinal)
            ? CaptionPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(caption))
            : caption.Replace('\n', '+');
    }
    private static string DecodeCaption(string caption)
    {
        // Text after the prefix that is not valid Base64 falls through to plain decoding, with the
        // prefix kept.
        if (caption.StartsWith(CaptionPrefix, StringComparison.Ordinal))
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(caption[CaptionPrefix.Length..])); }
            catch (FormatException) { }
        return caption.Replace('+', '\n');
    }

    /// <summary>Generates cards by shuffling a track pool. Detail is Artist, Title, Artist+Title.</summary>
    public static CardSet Create(IReadOnlyList<Track> tracks, int size, int count, int setNumber,
                                 bool free, string detail, Random? random = null)
    {
        if (size is not (3 or 4 or 5) || count is < 1 or > 10_000)
            throw new ArgumentOutOfRangeException(nameof(count));
        // Paths are deduplicated ignoring case, so a 5x5 card with a free space needs 24 distinct
        // tracks.
        var pool = tracks.DistinctBy(t => t.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        if (pool.Length < size * size - (free ? 1 : 0))
            throw new InvalidOperationException("Not enough distinct tracks for this grid size.");
        random ??= Random.Shared;

        var set = new CardSet { Size = size };
        for (int card = 1; card <= count; card++)
        {
            // Each card shuffles a fresh copy of the whole pool, so tracks never repeat within a
            // card but may repeat across cards.
            var shuffled = (Track[])pool.Clone();
            random.Shuffle(shuffled);
            int i = 0;
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    // A 4x4 card has no true centre, so its free square falls at row 2, column 2.
                    int center = size == 3 ? 1 : 2;
                    if (free && row == center && col == center)
                    {
                        set.Cells.Add(new CardCell(setNumber, card, "FREESPACE", row, col, "FREE\nSPACE"));
                        continue;
                    }
                    var t = shuffled[i++];
                    // Any detail other than "Artist" or "Title" gives a two-line artist and title
                    // caption.
                    string caption = detail == "Artist" ? t.Artist : detail == "Title" ? t.Title : t.Artist + "\n" + t.Title;
                    set.Cells.Add(new CardCell(setNumber, card, t.Path, row, col, caption));
                }
        }
        return set;
    }

    /// <summary>
    /// Cards come out in order of first appearance, not sorted by number.
    /// </summary>
    public IEnumerable<CardCell[]> OrderedCards() =>
        Cells.GroupBy(c => c.Card).Select(g => g.OrderBy(c => c.Row).ThenBy(c => c.Column).ToArray());
    public CardCell[] Card(int card) => Cells.Where(c => c.Card == card).OrderBy(c => c.Row).ThenBy(c => c.Column).ToArray();
}
