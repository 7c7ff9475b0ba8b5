using System;
using System.Collections.Generic;
using System.Linq;

namespace JukeboxBingo.Core;

/// <summary>A card one or zero squares from completing the active game pattern.</summary>
public record CardAlert(int Card, int Missing)
{
    public string Caption => Missing == 0 ? $"WINNER: CARD #{Card}" : $"ONE AWAY: CARD #{Card}";
}

public static class CardWatch
{
    /// <summary>Returns every card zero or one squares short of the pattern. Free space and played tracks count as down. A card at zero missing is a bingo winner.</summary>
    public static List<CardAlert> Analyze(CardSet set, GameState game)
    {
        if (set == null) return [];
        var masks = Patterns.Masks(set.Size, game.Pattern, game.Custom);
        if (masks.Length == 0) return [];
        // Played paths match card cells case-insensitively.
        var played = game.Played.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var list = new List<CardAlert>();
        foreach (var cells in set.OrderedCards())
        {
            var card = cells[0].Card;
            // A card's distance is its closest mask. A mask needing 2 more squares and one needing
            // 1 give 1, so the card is one away.
            int missing = masks.Min(mask => mask.Count(i => !cells[i].Free && !played.Contains(cells[i].Path)));
            if (missing <= 1) list.Add(new CardAlert(card, missing));
        }
        // Winners (0 missing) come before one-away cards, each group ordered by card number.
        return list.OrderBy(a => a.Missing).ThenBy(a => a.Card).ToList();
    }
}
