using JukeboxBingo.Core;
using JukeboxBingo.Wpf;

namespace JukeboxBingo.Tests;

public class MediaCatalogTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("jbb-media").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    // 40 silent MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, 417 bytes each): about one second of audio.
    string Mp3(string name, string? artist = null, string? title = null)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var frame = new byte[417];
        // Only the four header bytes are set; the rest of each frame is zero.
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0xC4;
        File.WriteAllBytes(path, Enumerable.Repeat(frame, 40).SelectMany(f => f).ToArray());
        // Empty strings still write empty tags, which makes Read fall back to the file name.
        if (artist != null) MediaCatalog.SaveTags(path, artist, title!);
        return path;
    }

    [Fact]
    public void SaveTagsIsReadBack()
    {
        var path = Mp3("song.mp3", "Performer", "Song");
        var track = MediaCatalog.Read(path, false);
        Assert.Equal(("Performer", "Song"), (track.Artist, track.Title));
        // 40 frames of 1152 samples at 44100 Hz come to about 1.045 s.
        Assert.InRange(track.Duration, 0.9, 1.2);
    }

    [Theory]
    [InlineData("Real Singer - Valid Song", "Real Singer", "Valid Song")]
    [InlineData("Singer-Song", "Singer", "Song")]
    [InlineData("one-two-three", "one-two-three", "one-two-three")]
    public void ReadFallsBackToTheFileName(string name, string artist, string title)
    {
        var track = MediaCatalog.Read(Mp3(name + ".mp3", "", ""));
        Assert.Equal((artist, title), (track.Artist, track.Title));
        // Passing false turns the file-name fallback off, so the blank tag comes back as it is.
        Assert.Equal("", MediaCatalog.Read(track.Path, false).Artist);
    }

    [Fact]
    public void ScanListsMediaAndSortsOutUnsuitableTracks()
    {
        Mp3("good.mp3", "Performer", "Song");
        Mp3("Real Singer - Valid Song.mp3", "", "");
        Mp3("placeholder.mp3", "Unknown Singer", "Track 01");
        Mp3("nested/extra.mp3", "Nested", "Song");
        File.WriteAllText(Path.Combine(dir, "corrupt.mp3"), "not an MP3");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not media");

        // With both flags off, the nested file is skipped and placeholder tags are kept. The
        // unreadable file is reported as "path: message", and non-media files are ignored.
        var all = MediaCatalog.Scan(dir, false, false, out var errors);
        Assert.Equal(["good.mp3", "placeholder.mp3", "Real Singer - Valid Song.mp3"], all.Select(t => Path.GetFileName(t.Path)).Order());
        Assert.Contains(errors, e => e.StartsWith(Path.Combine(dir, "corrupt.mp3") + ": "));
        // Turning both flags on adds the nested file and drops the placeholder and blank-tag
        // tracks. Each dropped track joins the unreadable file in the errors, three in all.
        var cards = MediaCatalog.Scan(dir, true, true, out errors);
        Assert.Equal(["extra.mp3", "good.mp3"], cards.Select(t => Path.GetFileName(t.Path)).Order());
        Assert.Equal(3, errors.Count);
        Assert.Equal(2, errors.Count(e => e.EndsWith(": unsuitable tags or duration.")));
        Assert.Throws<DirectoryNotFoundException>(() => MediaCatalog.Scan(Path.Combine(dir, "gone"), false, false, out _));
    }

    [Theory]
    [InlineData("Band", "Song", true)]
    [InlineData(" ", "Song", false)]
    [InlineData("Other", "Song", false)]
    [InlineData("Band", "Unknown", false)]
    [InlineData("Artist 1", "Song", false)]
    [InlineData("Band", "Track 01", false)]
    public void SuitableForCardsRefusesPlaceholders(string artist, string title, bool suitable) =>
        Assert.Equal(suitable, MediaCatalog.SuitableForCards(new Track("x.mp3", artist, title)));

    [Fact]
    public void InspectCardsAndReportGiveEachReason()
    {
        var good = Mp3("good.mp3", "Performer", "Song");
        Mp3("Real Singer - Valid Song.mp3", "", "");
        Mp3("placeholder.mp3", "Unknown Singer", "Track 01");
        Mp3("nested/extra.mp3", "Nested", "Song");
        File.WriteAllText(Path.Combine(dir, "corrupt.mp3"), "not an MP3");
        var steps = new List<(int, int)>();

        // Progress reports a 1-based index and the total. Without recursion there are four
        // top-level MP3s, and the unreadable one counts too.
        var inspections = MediaCatalog.InspectCards(dir, false, (i, n) => steps.Add((i, n)));
        Assert.Equal([(1, 4), (2, 4), (3, 4), (4, 4)], steps);
        Assert.Equal(good, inspections.Single(t => t.Good).Path);
        Assert.StartsWith("Cannot read MP3: ", inspections.Single(t => t.Path.EndsWith("corrupt.mp3")).Reason);
        // Several reasons are joined with "; " in a fixed order, artist before title.
        Assert.Equal("Artist contains a placeholder; Title contains a placeholder", inspections.Single(t => t.Path.EndsWith("placeholder.mp3")).Reason);
        Assert.Equal("Artist is blank; Title is blank", inspections.Single(t => t.Path.EndsWith("Valid Song.mp3")).Reason);
        Assert.Equal(5, MediaCatalog.InspectCards(dir, true).Count);

        var report = MediaCatalog.TrackReport(dir, inspections);
        // The report counts Good and Bad, and shows blank fields as BLANK.
        Assert.Contains("MP3 and MP4 tracks: 4; Good: 1; Bad: 3", report);
        Assert.Contains($"[Good] {good}\nArtist: Performer    Title: Song\n", report);
        Assert.Contains("Artist: BLANK    Title: BLANK\nArtist is blank", report);
    }

    [Fact]
    public void ReadCardTracksRefusesMissingOrUnsupportedMedia()
    {
        var good = Mp3("good.mp3", "Performer", "Song");
        var set = new CardSet { Size = 3, Cells = [new(1, 1, good, 0, 0, "a"), new(1, 1, "FREESPACE", 1, 1, "FREE"), new(1, 2, good, 0, 0, "a")] };
        // CardPaths skips FREESPACE and repeated paths.
        Assert.Equal([good], MediaCatalog.CardPaths(set));
        Assert.Equal("Performer", MediaCatalog.ReadCardTracks([good]).Single().Artist);
        // The extension is checked before the file is read. A missing file gives a separate
        // message.
        Assert.Contains("unsupported", Assert.Throws<InvalidDataException>(() => MediaCatalog.ReadCardTracks([Path.Combine(dir, "a.wav")])).Message);
        Assert.Contains("Cannot read media", Assert.Throws<InvalidDataException>(() => MediaCatalog.ReadCardTracks([Path.Combine(dir, "missing.mp3")])).Message);
    }
}
