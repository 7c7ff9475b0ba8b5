/*
 * Tests for the Store: games are saved and loaded by key, the database passes its integrity check,
 * and a game is imported from the legacy program's SQLite recovery file. Legacy writes that file,
 * adding an older save and a newer one when columns are given, and Saved fills the newer save's
 * columns.
 */
using JukeboxBingo.Core;
using JukeboxBingo.Wpf;
using Microsoft.Data.Sqlite;

namespace JukeboxBingo.Tests;

public class StoreTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("jbb-store").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SaveLoadAndIntegrity()
    {
        var store = new Store(Path.Combine(dir, "data"));
        var game = new GameState { Tracks = [new("/m/a.mp3", "A", "One", 3), new("/m/b.mp3", "B", "Two")], GridSize = 4 };
        game.Next();
        store.Save("game", new GameState());
        // Saving again under the same key replaces the empty game, and after one Next the loaded
        // Current is 0.
        store.Save("game", game);
        var loaded = store.Load<GameState>("game")!;
        Assert.Equal(game.Tracks, loaded.Tracks);
        Assert.Equal((0, 4, game.Log), (loaded.Current, loaded.GridSize, loaded.Log));
        Assert.Equal(game.Played, loaded.Played);
        Assert.Null(store.Load<GameState>("missing"));
        // A key that is missing loads as the default of its type, here false, even from a new
        // Store opened on the same folder.
        Assert.False(new Store(store.Folder).Load<bool>("numbered-game-started"));
        Assert.Equal("ok", store.Integrity());
    }

    // The legacy program's recovery database: one "data" table, a row per save, lists joined with '|'.
    string Legacy(params (string Column, object Value)[] row)
    {
        var path = Path.Combine(dir, "legacy.db3");
        // The file is deleted first so each call starts from an empty database.
        File.Delete(path);
        SQLitePCL.Batteries_V2.Init();
        // Pooling is off so the file is closed when the connection is disposed, and the import can
        // then open it.
        using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        c.Open();
        using var m = c.CreateCommand();
        m.CommandText = "CREATE TABLE data (id INTEGER PRIMARY KEY, saved_Questions_file TEXT, saved_Questions_artist TEXT, saved_Questions_title TEXT, saved_videogoodcnt INTEGER, saved_CurrentQ INTEGER, saved_ComboBox_jbb TEXT, saved_verification_file TEXT, saved_winnertext TEXT, saved_number_of_rows_per_card INTEGER, saved_list_of_played TEXT)";
        m.ExecuteNonQuery();
        // With no columns given the table stays empty, with not even the older save in it.
        if (row.Length == 0) return path;
        m.CommandText = "INSERT INTO data VALUES (1, 'old.mp3', 'Old', 'Old', 1, 0, 'Old', '', '', 25, '');"
            + $"INSERT INTO data (id, {string.Join(", ", row.Select(r => r.Column))}) VALUES (2, {string.Join(", ", row.Select((_, i) => "$p" + i))})";
        for (var i = 0; i < row.Length; i++) m.Parameters.AddWithValue("$p" + i, row[i].Value);
        m.ExecuteNonQuery();
        return path;
    }

    static (string, object)[] Saved(string files, string artists, string titles, int count, int current, int rows) =>
        [("saved_Questions_file", files), ("saved_Questions_artist", artists), ("saved_Questions_title", titles), ("saved_videogoodcnt", count),
         ("saved_CurrentQ", current), ("saved_ComboBox_jbb", "Four Corners"), ("saved_verification_file", "/v/set1.dat"),
         ("saved_winnertext", DBNull.Value), ("saved_number_of_rows_per_card", rows), ("saved_list_of_played", "a.mp3||C.MP3|")];

    [Fact]
    public void ImportLegacyTakesTheNewestSaveAndSkipsBlankTracks()
    {
        // A count of 3 takes a, blank and c; the blank track is dropped, so the saved current
        // index 2 (c) becomes 1. Sixteen rows per card give a 4x4 grid, and the newer save (id 2)
        // is the one read.
        var game = Store.ImportLegacy(Legacy(Saved("a.mp3||c.mp3|d.mp3", "A||C|D", "One||Three|Four", 3, 2, 16)));
        Assert.Equal([new Track("a.mp3", "A", "One"), new Track("c.mp3", "C", "Three")], game.Tracks);
        Assert.Equal(1, game.Current);
        Assert.Equal(("Four Corners", "/v/set1.dat", "", 4), (game.Pattern, game.VerificationFile, game.Log, game.GridSize));
        Assert.True(game.Played.SetEquals(["a.mp3", "c.mp3"]));
    }

    [Theory]
    [InlineData(0, 9, 9, 3, 3)]    // no saved count: every saved path; current clamped to the last track
    [InlineData(2, 36, -5, 5, -1)] // unknown card rows fall back to 5x5; current before the first track
    public void ImportLegacyCountRowsAndCurrent(int count, int rows, int current, int grid, int expected)
    {
        var game = Store.ImportLegacy(Legacy(Saved("a|b|c|d", "A|B|C|D", "1|2|3|4", count, current, rows)));
        Assert.Equal(count == 0 ? 4 : count, game.Tracks.Count);
        Assert.Equal(grid, game.GridSize);
        Assert.Equal(expected, game.Current);
    }

    [Fact]
    public void ImportLegacyRefusesEmptyOrInconsistentSaves()
    {
        // Messages differ for a file with no save at all, for a save whose tracks are all blank,
        // and for lists of different lengths (two artists for three files).
        Assert.Contains("No saved legacy game", Assert.Throws<InvalidDataException>(() => Store.ImportLegacy(Legacy())).Message);
        Assert.Contains("No saved tracks", Assert.Throws<InvalidDataException>(() => Store.ImportLegacy(Legacy(Saved("|", "|", "|", 0, 0, 25)))).Message);
        Assert.Contains("inconsistent", Assert.Throws<InvalidDataException>(() => Store.ImportLegacy(Legacy(Saved("a|b|c", "A|B", "1|2|3", 3, 0, 25)))).Message);
    }
}
