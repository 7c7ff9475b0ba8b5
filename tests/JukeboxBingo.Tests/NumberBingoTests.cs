/*
 * Unit tests for number bingo: card sets are built in memory, then card-set validation, "set.card"
 * parsing, pattern win checks and the allowed call numbers are run against them. Numbered gives
 * cards whose cell numbers are easy to predict, and With changes a single cell so one rule can be
 * broken at a time.
 */
using JukeboxBingo.Core;

namespace JukeboxBingo.Tests;

public class NumberBingoTests
{
    // Card n of set 4: column c holds c*15+1.. in rows, card n shifted by n-1, free centre.
    static CardSet Numbered(params int[] cards) => new()
    {
        Size = 5,
        Cells = cards.SelectMany(card => Enumerable.Range(0, 25).Select(i => (r: i / 5, c: i % 5)).Select(x =>
            new CardCell(4, card, x == (2, 2) ? "FREESPACE" : (x.c * 15 + x.r + card).ToString(), x.r, x.c, ""))).ToList()
    };

    /// <summary>
    /// Always builds a one-card set, then keeps only that card's cells with the cell at index
    /// (row-major, index = row * 5 + column) given a new path.
    /// </summary>
    static CardSet With(int card, int index, string path)
    {
        var set = Numbered(1);
        var cells = set.Card(card);
        set.Cells = cells.Select((c, i) => i == index ? c with { Path = path } : c).ToList();
        return set;
    }

    [Fact]
    public void ValidateRejectsWrongRangesAndDuplicates()
    {
        NumberVerification.Validate(Numbered(1, 2));
        // Index 0 is row 0, column 0, which must hold 1..15, so "16" is out of range.
        Assert.Throws<InvalidDataException>(() => NumberVerification.Validate(With(1, 0, "16")));
        // A free cell is accepted only at the centre, so "FREESPACE" at a corner is rejected.
        Assert.Throws<InvalidDataException>(() => NumberVerification.Validate(With(1, 0, "FREESPACE")));
        // Index 5 is row 1, column 0, which holds 0 * 15 + 1 + 1 = 2; setting it to "1" repeats
        // the number at index 0.
        Assert.Contains("duplicate", Assert.Throws<InvalidDataException>(() => NumberVerification.Validate(With(1, 5, "1"))).Message);
        // A 3x3 set with an audio path in place of a number is not a valid number set.
        Assert.Throws<InvalidDataException>(() => NumberVerification.Validate(new CardSet { Size = 3, Cells = [new CardCell(1, 1, "a.mp3", 0, 0, "")] }));
    }

    [Fact]
    public void CardNumberReadsSetDotCard()
    {
        var set = Numbered(1, 2);
        // Surrounding spaces are trimmed and "4.2" names set 4, card 2; a bare "1" is read as card
        // 1.
        Assert.Equal(2, NumberVerification.CardNumber(set, " 4.2 "));
        Assert.Equal(1, NumberVerification.CardNumber(set, "1"));
        Assert.Contains("set number", Assert.Throws<InvalidOperationException>(() => NumberVerification.CardNumber(set, "5.2")).Message);
        // "7" is not a card in the set, and "4.1.1" has too many parts.
        Assert.Throws<InvalidOperationException>(() => NumberVerification.CardNumber(set, "7"));
        Assert.Throws<InvalidOperationException>(() => NumberVerification.CardNumber(set, "4.1.1"));
    }

    [Fact]
    public void CheckWinsOnlyWithEveryPatternCell()
    {
        var set = Numbered(1);
        var card = set.Card(1);
        foreach (var (name, bits) in NumberPatterns.Values)
        {
            // Each pattern string has one character per cell, and a non-'0' character marks a
            // required cell; for "None" the test calls the top row instead. The centre is left out
            // because the free cell needs no call.
            var calls = card.Where((c, i) => !c.Free && (name == "None" ? c.Row == 0 : bits[i] != '0')).Select(c => int.Parse(c.Path)).ToList();
            Assert.True(NumberVerification.Check(set, 1, calls, name).Winner, name);
            calls.RemoveAt(0);
            // Dropping one required number must turn the win into a loss, so the check cannot pass
            // on a partial pattern.
            Assert.False(NumberVerification.Check(set, 1, calls, name).Winner, name);
        }
        Assert.Throws<InvalidOperationException>(() => NumberVerification.Check(set, 1, [], "Nonsense"));
        Assert.Throws<InvalidOperationException>(() => NumberVerification.Check(set, 3, [], "None"));
    }

    [Fact]
    public void MarkedLetterBLeavesOutTheOColumn()
    {
        // With the pattern marked, "Letter B" allows only 1..60, which leaves out the O column
        // (61..75); without marking, or with "None", all 75 numbers stay allowed.
        Assert.Equal(Enumerable.Range(1, 60), NumberRules.Allowed(new Settings { NumberPattern = "Letter B", MarkNumberPattern = true }));
        Assert.Equal(75, NumberRules.Allowed(new Settings { NumberPattern = "Letter B" }).Count());
        Assert.Equal(75, NumberRules.Allowed(new Settings { NumberPattern = "None", MarkNumberPattern = true }).Count());
    }
}
