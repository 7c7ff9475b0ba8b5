using System.Text.Json;
using JukeboxBingo.Core;

namespace JukeboxBingo.Tests;

public class GameStateTests
{
    static readonly Track A = new("/m/a.mp3", "Artist-A", "First-song"), B = new("/m/b.mp3", "Artist B", "Second song");

    [Fact]
    public void NextRecordsEachTrackOnceAndStopsAtTheEnd()
    {
        var game = new GameState { Tracks = [A, B] };
        Assert.Same(A, game.Next());
        Assert.Same(B, game.Next());
        // Past the end, Next returns null and leaves Current on the last index.
        Assert.Null(game.Next());
        Assert.Equal(1, game.Current);
        Assert.True(game.Played.SetEquals([A.Path, B.Path]));
        // Each song is logged once, so splitting on the marker gives two parts, and each entry
        // ends with its own newline.
        Assert.Equal(2, game.Log.Split("Song 1 of 2").Length);
        Assert.Contains("First-song", game.Log);
        Assert.Equal(2, game.Log.Count(c => c == '\n'));
    }

    [Fact]
    public void NormalizeDropsNullTracksAndRetiredPattern()
    {
        // Normalize runs twice to show that a second pass changes nothing. Current 99 is clamped
        // to the last index left after the null entry is dropped.
        var game = new GameState { Tracks = [A, null!, B], Current = 99, Played = null!, Claims = null!, Custom = null!, Pattern = "2 Lines (H,V,D)" };
        game.Normalize();
        game.Normalize();
        Assert.Equal([A, B], game.Tracks);
        Assert.Equal(1, game.Current);
        Assert.Empty(game.Played);
        Assert.Empty(game.Claims);
        Assert.Equal("Select Pattern", game.Pattern);
        // Current 1 points at the null entry that gets dropped. Afterwards it is 0.
        var midway = new GameState { Tracks = [A, null!, B], Current = 1 };
        midway.Normalize();
        Assert.Equal(0, midway.Current);
    }

    [Fact]
    public void JsonRoundTripKeepsCaseInsensitivePlayed()
    {
        var game = new GameState { Tracks = [A], Pattern = "X Pattern" };
        game.Next();
        var loaded = JsonSerializer.Deserialize<GameState>(JsonSerializer.Serialize(game))!;
        // The check comes after Normalize, so Played has to compare paths case-insensitively only
        // once Normalize has run.
        loaded.Normalize();
        Assert.Contains(A.Path.ToUpperInvariant(), loaded.Played);
        Assert.Equal(("X Pattern", 0, game.Log), (loaded.Pattern, loaded.Current, loaded.Log));
    }

    [Fact]
    public void ProgressivePlanAdvancesToItsLastStage()
    {
        var game = new GameState { Tracks = [A, B], Current = 1, GridSize = 3, Played = [A.Path] };
        // Start sets the first stage and stage 1 but keeps Current, GridSize and the played
        // tracks.
        ProgressivePlay.Start(game, ["4 Corners", "Plus Sign", "Blackout"]);
        Assert.Equal(("4 Corners", 1, 1, 3), (game.Pattern, game.ProgressiveStage, game.Current, game.GridSize));
        game.Claims["2"] = 1;
        // Advancing clears claims but keeps played tracks.
        ProgressivePlay.Advance(game);
        Assert.Equal(("Plus Sign", 2), (game.Pattern, game.ProgressiveStage));
        Assert.Empty(game.Claims);
        Assert.Single(game.Played);
        ProgressivePlay.Advance(game);
        Assert.Equal(("Blackout", 3), (game.Pattern, game.ProgressiveStage));
        Assert.False(ProgressivePlay.CanAdvance(game));
        Assert.Throws<InvalidOperationException>(() => ProgressivePlay.Advance(game));
        // A game that has no plan and is already on Blackout cannot advance.
        Assert.False(ProgressivePlay.CanAdvance(new GameState { Pattern = "Blackout" }));
    }

    [Fact]
    public void SavedGameWithoutPlanUsesTheLegacyThreeStages()
    {
        // Without a stored plan, stages run 1 Line, Plus Sign, Blackout. Naming Blackout from
        // stage 1 throws, while naming Plus Sign is accepted.
        var game = new GameState { Pattern = "1 Line (H,V,D)", ProgressiveStage = 1 };
        Assert.Throws<ArgumentException>(() => ProgressivePlay.Advance(game, "Blackout"));
        ProgressivePlay.Advance(game, "Plus Sign");
        ProgressivePlay.Advance(game);
        Assert.Equal(("Blackout", 3), (game.Pattern, game.ProgressiveStage));
        Assert.False(ProgressivePlay.CanAdvance(game));
    }

    [Theory]
    [InlineData("Blackout")]
    [InlineData("Blackout", "Blackout")]
    [InlineData("Custom", "Blackout")]
    [InlineData("Select Pattern", "Blackout")]
    [InlineData("2 Lines (H,V,D)", "Blackout")]
    public void ProgressiveRejectsUnusablePlans(params string[] plan)
    {
        var game = new GameState();
        Assert.Throws<ArgumentException>(() => ProgressivePlay.Start(game, plan));
        Assert.Equal(("Select Pattern", 0), (game.Pattern, game.ProgressiveStage));
    }
}
