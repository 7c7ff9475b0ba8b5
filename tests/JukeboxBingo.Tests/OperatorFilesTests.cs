/*
 * Tests for file operations: stock content is unpacked from a zip into an install folder, saved
 * validation files are copied into a new folder, and numbered cards are generated. Every test
 * works inside its own temporary folder, which Dispose deletes recursively afterwards. Zip builds
 * an archive from entry names and their text.
 */
using System.IO.Compression;
using JukeboxBingo.Wpf;

namespace JukeboxBingo.Tests;

public class OperatorFilesTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("jbb-files").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    string Zip(string name, params (string Entry, string Text)[] entries)
    {
        var path = Path.Combine(dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry writer is disposed before the next entry is created, because an archive in
        // Create mode can have only one entry open for writing at a time.
        foreach (var (entry, text) in entries) using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
        return path;
    }

    [Fact]
    public void ShippingContentKeepsTheCustomersFiles()
    {
        var install = Directory.CreateDirectory(Path.Combine(dir, "install")).FullName;
        var zip = Zip("stock.zip", ("program_sounds/Example.wav", "stock"), ("slides\\One.png", "slide"));
        // Install refuses a folder that has no JukeboxBingo.exe in it.
        Assert.Throws<IOException>(() => ShippingContent.Install(zip, install));
        File.WriteAllText(Path.Combine(install, "JukeboxBingo.exe"), "marker");
        // The backslash in "slides\One.png" is still read as a folder separator, as the next
        // assert shows.
        ShippingContent.Install(zip, install);
        var sound = Path.Combine(install, "program_sounds", "Example.wav");
        Assert.Equal("slide", File.ReadAllText(Path.Combine(install, "slides", "One.png")));
        File.WriteAllText(sound, "customer");
        // A second install leaves a file the customer has changed untouched, and it also creates
        // the "validation files/Bingo" and "music" folders.
        ShippingContent.Install(zip, install);
        Assert.Equal("customer", File.ReadAllText(sound));
        Assert.True(Directory.Exists(Path.Combine(install, "validation files", "Bingo")));
        Assert.True(Directory.Exists(Path.Combine(install, "music")));
    }

    [Theory]
    [InlineData("program_sounds/../../outside.txt")]
    [InlineData("other/outside.txt")]
    [InlineData("slides/name./x.png")]
    public void ShippingContentRefusesPathsOutsideItsFolders(string entry)
    {
        var install = Directory.CreateDirectory(Path.Combine(dir, "install")).FullName;
        File.WriteAllText(Path.Combine(install, "JukeboxBingo.exe"), "marker");
        // Each entry must fail before anything is written. The install folder is dir/install, so
        // "program_sounds/../.." would reach dir/outside.txt; "other" is not an allowed top
        // folder, and "name." is a folder name ending in a dot.
        Assert.Throws<InvalidDataException>(() => ShippingContent.Install(Zip("bad.zip", (entry, "invalid")), install));
        Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
        Assert.Equal(["JukeboxBingo.exe"], Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
    }

    [Fact]
    public void CopyExistingPreservesBothSidesOfAConflict()
    {
        var source = Directory.CreateDirectory(Path.Combine(dir, "old")).FullName;
        var target = Path.Combine(dir, "new");
        File.WriteAllText(Path.Combine(source, "set9.dat"), "old set 9");
        File.WriteAllText(Path.Combine(source, "set10.dat"), "old set 10");
        File.WriteAllText(Path.Combine(source, "readme.txt"), "not a set");
        // An absent source still leaves the target folder in place, which the next write depends
        // on.
        ValidationFiles.CopyExisting(Path.Combine(dir, "absent"), target);
        File.WriteAllText(Path.Combine(target, "set9.dat"), "customer set 9");
        // The second call shows that a repeat adds no more copies. The customer's set9.dat stays,
        // the old one is kept as preserved_1_set9.dat, and readme.txt is not copied.
        ValidationFiles.CopyExisting(source, target);
        ValidationFiles.CopyExisting(source, target);
        Assert.Equal(["preserved_1_set9.dat", "set10.dat", "set9.dat"], Directory.GetFiles(target).Select(Path.GetFileName).Order());
        Assert.Equal("customer set 9", File.ReadAllText(Path.Combine(target, "set9.dat")));
        Assert.Equal("old set 9", File.ReadAllText(Path.Combine(target, "preserved_1_set9.dat")));
        Assert.Equal("old set 10", File.ReadAllText(Path.Combine(target, "set10.dat")));
    }

    [Fact]
    public void NumberedCardsKeepColumnRangesAndUniqueNumbers()
    {
        // Ten cards in set 3 with a free centre gives 10 * 25 = 250 cells. Every other cell keeps
        // its column's 15-number range (column 2: 31..45), and the 24 numbers on each card are all
        // different.
        var set = Cards.Numbered(10, 3, true);
        Assert.Equal((5, 3, 250), (set.Size, set.SetNumber, set.Cells.Count));
        Assert.Equal(Enumerable.Range(1, 10), set.CardNumbers);
        Assert.All(set.Cells.Where(c => !c.Free), c => Assert.InRange(int.Parse(c.Path), c.Column * 15 + 1, c.Column * 15 + 15));
        Assert.All(set.CardNumbers, card => Assert.Equal(24, set.Card(card).Where(c => !c.Free).Select(c => c.Path).Distinct().Count()));
        Assert.All(set.Cells.Where(c => c.Free), c => Assert.Equal((2, 2, "FREE\nSPACE"), (c.Row, c.Column, c.Caption)));
        Assert.Equal(10, set.Cells.Count(c => c.Free));
        Assert.DoesNotContain(Cards.Numbered(1, 1, false).Cells, c => c.Free);
    }
}
