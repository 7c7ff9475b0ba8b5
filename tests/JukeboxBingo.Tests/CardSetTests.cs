using JukeboxBingo.Core;

namespace JukeboxBingo.Tests;

public class CardSetTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("jbb-cards").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Paths, artists and titles contain the '|' field separator, quotes and '+', so Save and Load
    /// must keep them without splitting a line.
    /// </summary>
    static List<Track> Tracks(int n) => Enumerable.Range(0, n).Select(i =>
        new Track($"/music/so|ng \"{i}\".mp3", $"Band|{i} \"Live\"", $"Up + Down {i}")).ToList();

    [Theory]
    [InlineData(3, 1)]
    [InlineData(4, 2)]
    [InlineData(5, 2)]
    public void CreateSaveLoadKeepsEveryCell(int size, int center)
    {
        // "Artist + Title" puts artist and title on separate lines, as the pattern below expects,
        // while the '+' inside a title stays as it is.
        var set = CardSet.Create(Tracks(30), size, 4, 12, true, "Artist + Title", new Random(5));
        foreach (var card in set.OrderedCards())
        {
            // The free cell sits at Size / 2 on both axes: 3 gives 1, and 4 and 5 both give 2.
            Assert.Equal((center, center), card.Single(c => c.Free) is var f ? (f.Row, f.Column) : default);
            // Apart from the free cell, no track repeats on a card: 3x3 needs 8 distinct paths and
            // 5x5 needs 24.
            Assert.Equal(size * size - 1, card.Where(c => !c.Free).Select(c => c.Path).Distinct().Count());
        }
        var path = Path.Combine(dir, "set.dat");
        set.Save(path);
        var loaded = CardSet.Load(path);
        Assert.Equal(size, loaded.Size);
        Assert.Equal(12, loaded.SetNumber);
        Assert.Equal(set.Cells, loaded.Cells);
        Assert.All(loaded.Cells.Where(c => !c.Free), c => Assert.Matches("^Band\\|\\d+ \"Live\"\nUp \\+ Down \\d+$", c.Caption));
    }

    [Fact]
    public void CaptionLineBreaksSurviveWithoutPlus()
    {
        // The set is built by hand so that a CRLF inside a caption can be checked; it loads back
        // as a single LF.
        var set = new CardSet { Size = 3, Cells = Enumerable.Range(0, 9).Select(i =>
            new CardCell(1, 1, $"t{i}.mp3", i / 3, i % 3, i == 0 ? "Line one\r\nLine two" : "plain")).ToList() };
        var path = Path.Combine(dir, "breaks.dat");
        set.Save(path);
        Assert.Equal("Line one\nLine two", CardSet.Load(path).Cells[0].Caption);
    }

    /// <summary>
    /// Line numbers in the messages count from 1. All lines must share one set number, and four
    /// cells give a card size Load refuses.
    /// </summary>
    [Theory]
    [InlineData("1|1|a.mp3|0|0|A\n1|1|b.mp3|0|1", "line 2 must contain six fields")]
    [InlineData("1|1|a.mp3|0|0\n1|1|b.mp3|0|1|B", "line 1 must contain six fields")]
    [InlineData("1|1|a.mp3|0|0|A\n2|1|b.mp3|0|1|B", "multiple card sets")]
    [InlineData("1|1|a.mp3|0|0|A\n1|1|b.mp3|0|1|B\n1|1|c.mp3|1|0|C\n1|1|d.mp3|1|1|D", "Unsupported card size")]
    public void LoadRejectsBrokenFiles(string text, string message)
    {
        var path = Path.Combine(dir, "bad.dat");
        File.WriteAllText(path, text);
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => CardSet.Load(path)).Message);
    }

    [Fact]
    public void CreateNeedsEnoughDistinctTracks()
    {
        var tracks = Tracks(8);
        // This path differs from the first one only in letter case and counts as a duplicate, so
        // there are still only 8 distinct tracks.
        tracks.Add(tracks[0] with { Path = tracks[0].Path.ToUpperInvariant() });
        // A 3x3 card with a free centre needs 8 tracks. Without the free cell it needs 9, which 8
        // distinct tracks cannot supply.
        Assert.Equal(9, CardSet.Create(tracks.Take(8).ToList(), 3, 1, 1, true, "Title").Card(1).Length);
        Assert.Throws<InvalidOperationException>(() => CardSet.Create(tracks, 3, 1, 1, false, "Title"));
        // Size 6 is refused even when there are enough tracks.
        Assert.Throws<ArgumentOutOfRangeException>(() => CardSet.Create(Tracks(40), 6, 1, 1, false, "Title"));
    }
}
