/*
 * Tests for grid win patterns at sizes 3 to 5, including custom and retired names, and for
 * CardWatch, which ranks the cards of a set by how close they are to winning. Marked turns a list
 * of cell indices into a row-major array of marks.
 */
using JukeboxBingo.Core;

namespace JukeboxBingo.Tests;

public class PatternTests
{
    static bool[] Marked(int size, params int[] cells) => Enumerable.Range(0, size * size).Select(cells.Contains).ToArray();

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    [InlineData(5)]
    public void LineCornersAndBlackoutWin(int size)
    {
        int last = size * size - 1;
        Assert.Equal("Select Pattern", Patterns.Names[0]);
        // Names[0] is the placeholder and Names[1] is tested as a line pattern; the marked cells
        // 0..size-1 form the top row.
        Assert.True(Patterns.Winner(size, Patterns.Names[1], Marked(size, Enumerable.Range(0, size).ToArray())));
        // These cells are the anti-diagonal: for size 3, i * 3 + 2 - i gives 2, 4, 6.
        Assert.True(Patterns.Winner(size, "1 Line (H,V,D)", Marked(size, Enumerable.Range(0, size).Select(i => i * size + size - 1 - i).ToArray())));
        // Cells 1..size run into the next row (for size 3: 1, 2, 3), so they form no line.
        Assert.False(Patterns.Winner(size, "1 Line (H,V,D)", Marked(size, Enumerable.Range(1, size).ToArray())));
        // The corner cells are 0, size-1, last-size+1 and last; for size 5 these are 0, 4, 20 and
        // 24.
        Assert.True(Patterns.Winner(size, "4 Corners", Marked(size, 0, size - 1, last - size + 1, last)));
        Assert.False(Patterns.Winner(size, "4 Corners", Marked(size, 0, size - 1, last)));
        Assert.True(Patterns.Winner(size, "Blackout", Enumerable.Repeat(true, size * size).ToArray()));
        Assert.False(Patterns.Winner(size, "Blackout", Marked(size, Enumerable.Range(0, last).ToArray())));
        Assert.Empty(Patterns.Masks(size, "Select Pattern"));
    }

    [Fact]
    public void CustomNeedsCells()
    {
        var all = Enumerable.Repeat(true, 9).ToArray();
        Assert.True(Patterns.Winner(3, "Custom", Marked(3, 0, 1, 2), new HashSet<int> { 0, 1, 2 }));
        Assert.False(Patterns.Winner(3, "Custom", Marked(3, 0, 3), new HashSet<int> { 0, 1, 2 }));
        // A custom pattern with a null cell set has no masks, and with an empty set even a full
        // card loses.
        Assert.Empty(Patterns.Masks(3, "Custom", null));
        Assert.False(Patterns.Winner(3, "Custom", all, new HashSet<int>()));
    }

    [Fact]
    public void RetiredTwoLinesNeverWins()
    {
        Assert.DoesNotContain(Patterns.Names, n => n.Contains("2 Lines"));
        Assert.Empty(Patterns.Masks(5, "2 Lines (H,V,D)"));
        Assert.False(Patterns.Winner(5, "2 Lines (H,V,D)", Enumerable.Repeat(true, 25).ToArray()));
    }

    static CardSet Watch()
    {
        // Card 1 holds b0..b8 with a0 and a1 in its first two cells, card 2 holds a0..a8, and card
        // 3 holds c0..c8; each caption is the path.
        string[] Paths(string p) => Enumerable.Range(0, 9).Select(i => $"{p}{i}.mp3").ToArray();
        var one = Paths("b"); one[0] = "a0.mp3"; one[1] = "a1.mp3";
        var cards = new[] { one, Paths("a"), Paths("c") };
        return new CardSet { Size = 3, Cells = cards.SelectMany((paths, c) => paths.Select((p, i) => new CardCell(1, c + 1, p, i / 3, i % 3, p))).ToList() };
    }

    [Fact]
    public void CardWatchRanksWinnersThenOneAway()
    {
        // The played paths are upper-case while the cells are lower-case, so matching ignores
        // case. Card 2's top row a0, a1, a2 wins, card 1 has a0 and a1 and is one cell away, and
        // card 3 has none. Winners are listed first.
        var game = new GameState { GridSize = 3, Pattern = "1 Line (H,V,D)", Played = ["A0.MP3", "A1.MP3", "A2.MP3"] };
        var alerts = CardWatch.Analyze(Watch(), game);
        Assert.Equal([new CardAlert(2, 0), new CardAlert(1, 1)], alerts);
        Assert.Equal("WINNER: CARD #2", alerts[0].Caption);
        game.Pattern = "Select Pattern";
        Assert.Empty(CardWatch.Analyze(Watch(), game));
        Assert.Empty(CardWatch.Analyze(null, game));
    }
}
