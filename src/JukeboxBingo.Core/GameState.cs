using System;
using System.Collections.Generic;
using System.Linq;

namespace JukeboxBingo.Core;

/// <summary>A Jukebox Bingo game in progress, saved as JSON in the store.</summary>
public sealed class GameState
{
    public List<Track> Tracks { get; set; } = [];
    public int Current { get; set; } = -1;    // last recorded track, -1 = none
    public HashSet<string> Played { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Pattern { get; set; } = "Select Pattern";
    public HashSet<int> Custom { get; set; } = [];
    public int GridSize { get; set; } = 5;
    public string VerificationFile { get; set; } = "";
    public string PlayType { get; set; } = "Individual Rounds";
    public string Log { get; set; } = "";
    public Dictionary<string, int> Claims { get; set; } = [];
    public DateTimeOffset? RoundStartedUtc { get; set; }
    public List<string> ProgressivePatterns { get; set; } = [];
    public int ProgressiveStage { get; set; }

    /// <summary>Records and returns the next track, or null at the end of the list.</summary>
    public Track? Next() => Current + 1 < Tracks.Count ? RecordPlayback(Current + 1) : null;

    /// <summary>Marks a track as played once its audio has started, with one history line.</summary>
    public Track RecordPlayback(int index)
    {
        // Throws for an index outside Tracks. The log line is 1-based: index 2 of 40 writes "Song
        // 3 of 40: ...".
        var track = Tracks[index];
        Current = index;
        // Played matches paths ignoring case.
        Played.Add(track.Path);
        Log += $"Song {index + 1} of {Tracks.Count}: {track.Artist} - {track.Title}\n";
        return track;
    }

    /// <summary>Repairs a loaded or imported game: empty collections, no missing tracks, a current pattern.</summary>
    public void Normalize()
    {
        var count = Tracks?.Count ?? 0;
        // Keeps Current on the same track after null entries are removed. With [A, null, B] and
        // Current 2, two non-null tracks lie at or before it, so Current becomes 1. Out-of-range
        // values are clamped first.
        var position = Math.Clamp(Current, -1, count - 1);
        Current = (Tracks ?? []).Take(position + 1).Count(t => t != null) - 1;
        Tracks = (Tracks ?? []).Where(t => t != null).ToList();
        // Rebuilt so that the set always compares paths ignoring case.
        Played = new(Played ?? [], StringComparer.OrdinalIgnoreCase);
        Claims ??= [];
        Custom ??= [];
        ProgressivePatterns ??= [];
        Log ??= "";
        VerificationFile ??= "";
        if (!Patterns.Names.Contains(Pattern)) Pattern = "Select Pattern";
        // Only 3x3 to 5x5 cards exist.
        if (GridSize is < 3 or > 5) GridSize = 5;
    }
}
