/*
 * Turns pattern names into sets of winning cell indices and checks marked cards against them. The
 * jukebox patterns cover 3x3 to 5x5 cards. The 75-ball patterns are 25-character strings, and
 * NumberRules uses them to decide which columns, and so which numbers, can be called.
 * ProgressivePlay moves a GameState through an ordered plan of pattern names. Each step sets
 * GameState.Pattern and clears Claims, so Masks and Winner follow the new stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JukeboxBingo.Core;

/// <summary>Jukebox Bingo winning patterns on 3x3, 4x4 and 5x5 cards (cells row-major).</summary>
public static class Patterns
{
    /// <summary>
    /// The order here is the order a picker shows. GameState.Normalize resets any Pattern not in
    /// this list to "Select Pattern".
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
        ["Select Pattern", "1 Line (H,V,D)", "4 Corners", "L Pattern", "T Pattern", "Plus Sign", "X Pattern", "H Pattern", "Blackout", "Custom"];

    /// <summary>The alternative winning masks of a pattern; empty when nothing can win.</summary>
    public static HashSet<int>[] Masks(int size, string name, IEnumerable<int>? custom = null)
    {
        // Any other card size has no winning pattern, so Winner is false for every card.
        if (size is < 3 or > 5) return [];
        // Blackout needs every cell, for example cells 0 to 24 on a 5x5 card.
        if (name == "Blackout") return [Enumerable.Range(0, size * size).ToHashSet()];
        // Custom cells outside the card are dropped. If none are left, the result is empty rather
        // than a mask that no card could match.
        if (name == "Custom") return custom?.Where(i => i >= 0 && i < size * size).ToHashSet() is { Count: > 0 } cells ? [cells] : [];
        // The key joins size and name, for example "4:4 Corners". Each stored mask string gives
        // one alternative, and each '1' at position i adds cell i.
        return LegacyMasks.Values.TryGetValue($"{size}:{name}", out var masks)
            ? masks.Select(m => Enumerable.Range(0, m.Length).Where(i => m[i] == '1').ToHashSet()).ToArray() : [];
    }

    /// <summary>
    /// marked is row-major with at least size*size entries. Any single mask fully marked wins. An
    /// empty mask never counts.
    /// </summary>
    public static bool Winner(int size, string name, bool[] marked, IEnumerable<int>? custom = null) =>
        Masks(size, name, custom).Any(m => m.Count > 0 && m.All(i => marked[i]));
}

/// <summary>75-ball claim patterns: 25 characters row-major, '0' = not in the pattern.</summary>
public static class NumberPatterns
{
    public static IReadOnlyDictionary<string, string> Values { get; } = new Dictionary<string, string>
    {
        ["None"] = "0000000000000000000000000",
        ["Four Corners"] = "1000100000000000000010001",
        ["Postage Stamp"] = "1100011000000000000000000",
        ["Small Diamond"] = "0000000100010100010000000",
        ["Letter X"] = "1000101010001000101010001",
        ["Letter T"] = "1111100100001000010000100",
        ["Letter L"] = "1000010000100001000011111",
        ["Letter B"] = "1110010010111001001011100",
        ["Letter H"] = "1000110001111111000110001",
        ["Plus Sign"] = "0010000100111110010000100",
        ["Picture Frame"] = "1111110001100011000111111",
        ["Kite"] = "0001100011001010100010000",
        ["Airplane"] = "0010001110111110010001110",
        ["Full House"] = "1111111111111111111111111",
    };
}

/// <summary>Which 75-ball numbers can be called under the current pattern.</summary>
public static class NumberRules
{
    /// <summary>
    /// column runs 0 to 4, left to right. Every column is active when marking is off, the pattern
    /// name is unknown or the pattern is all '0'. Otherwise a column is active if any of its five
    /// rows is in the pattern. For "Four Corners", column 2 holds only '0' at indices 2, 7, 12, 17
    /// and 22, so it is inactive.
    /// </summary>
    public static bool ActiveColumn(Settings settings, int column) =>
        !settings.MarkNumberPattern || !NumberPatterns.Values.TryGetValue(settings.NumberPattern ?? "", out var bits) || bits.All(c => c == '0')
        || Enumerable.Range(0, 5).Any(row => bits[row * 5 + column] != '0');

    /// <summary>
    /// Each column holds 15 numbers: (n - 1) / 15 maps 31 to 45 onto column 2. Under "Four Corners"
    /// with marking on, that gives 60 allowed numbers.
    /// </summary>
    public static IEnumerable<int> Allowed(Settings settings) =>
        Enumerable.Range(1, 75).Where(n => ActiveColumn(settings, (n - 1) / 15));
}

/// <summary>Progressive Play: one game moving through an ordered plan of patterns.</summary>
public static class ProgressivePlay
{
    /// <summary>
    /// Excludes the placeholder and Custom, so a plan can only use patterns that Masks builds from
    /// fixed masks.
    /// </summary>
    public static IReadOnlyList<string> AvailablePatterns { get; } = Patterns.Names.Where(n => n is not ("Select Pattern" or "Custom")).ToArray();

    public static void Start(GameState game, IEnumerable<string> plan)
    {
        var patterns = plan.ToList();
        // Rejects plans with fewer than two patterns, a repeated pattern, or a name that is not
        // available.
        if (patterns.Count < 2 || patterns.Distinct().Count() != patterns.Count || patterns.Any(p => !AvailablePatterns.Contains(p)))
            throw new ArgumentException("A progressive game needs two or more different patterns.", nameof(plan));
        game.ProgressivePatterns = patterns;
        // Stages count from 1, so ProgressiveStage also indexes the next plan entry in Advance.
        game.ProgressiveStage = 1;
        game.Pattern = patterns[0];
    }

    /// <summary>
    /// A game with no plan, or a plan of fewer than two, is a legacy game capped at three stages. A
    /// stage of 0 means progressive play has not started.
    /// </summary>
    public static bool CanAdvance(GameState game) =>
        game.ProgressiveStage >= 1 && game.ProgressiveStage < (game.ProgressivePatterns?.Count >= 2 ? game.ProgressivePatterns.Count : 3);

    /// <summary>Moves to the next pattern; a legacy game (no plan) goes to the chosen X Pattern or Plus Sign, then Blackout.</summary>
    public static void Advance(GameState game, string? choice = null)
    {
        if (!CanAdvance(game)) throw new InvalidOperationException("The game is already on its final pattern.");
        // With the plan [Line, X, Blackout] at stage 1, this picks plan[1], X, and the stage
        // becomes 2. After Blackout the stage is 3 and CanAdvance is false.
        if (game.ProgressivePatterns?.Count >= 2) game.Pattern = game.ProgressivePatterns[game.ProgressiveStage];
        else if (game.ProgressiveStage == 2) game.Pattern = "Blackout";
        else game.Pattern = choice is "X Pattern" or "Plus Sign" ? choice : throw new ArgumentException("Choose between the X Pattern and the Plus Sign.", nameof(choice));
        game.ProgressiveStage++;
        // Claims from the finished stage must not carry into the new pattern.
        game.Claims = [];
    }
}
