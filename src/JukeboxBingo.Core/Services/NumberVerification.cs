/*
 * Validate rejects card sets that are not 5x5 cards numbered by column, CardNumber turns a typed
 * entry into a card number in the set, and Check marks a card against the called numbers and tests
 * it for a win; cell Path strings hold the numbers.
 */
namespace JukeboxBingo.Core;

public sealed record NumberClaim(CardCell[] Cells, bool[] Called, HashSet<int> PatternCells, bool Winner);

public static class NumberVerification
{
    public static void Validate(CardSet set)
    {
        // Only the centre cell (row 2, column 2) may be free; column c must hold c*15+1 to
        // (c+1)*15, so column 0 takes 1-15 and column 4 takes 61-75.
        if (set.Size != 5 || set.Cells.Any(c => c.Free ? c.Row != 2 || c.Column != 2 : !int.TryParse(c.Path, out var n) || n<c.Column*15+1 || n >(c.Column+1)*15))
            throw new InvalidDataException("Select a numbered Bingo DAT file matching your printed cards.");
        if (set.Cells.GroupBy(c=>c.Card).Any(g=>g.Where(c=>!c.Free).Select(c=>c.Path).Distinct().Count()!=g.Count(c=>!c.Free)))
            throw new InvalidDataException("Bingo card contains duplicate numbers.");
    }
    public static int CardNumber(CardSet set, string entry)
    {
        // An entry like "3.12" means set 3, card 12; a plain "12" skips the set check, and more
        // than one dot is rejected below.
        var m = entry.Trim().Split('.');
        if (m.Length==2){
            if(!int.TryParse(m[0],out var selected)||selected!=set.SetNumber)throw new InvalidOperationException("That set number does not match the selected DAT file.");
            entry=m[1];
        }
        if(m.Length>2||!int.TryParse(entry,out var n)||!set.CardNumbers.Contains(n))throw new InvalidOperationException("Card number not found in the selected set.");
        return n;
    }
    public static NumberClaim Check(CardSet set,int card,IEnumerable<int> calls,string pattern)
    {
        var cells=set.Card(card); if(cells.Length!=25)throw new InvalidOperationException("Card number not found in the selected set.");
        var called=new HashSet<int>(calls); var marked=cells.Select(c=>c.Free||called.Contains(int.Parse(c.Path))).ToArray();
        HashSet<int>[] masks;
        if(pattern=="None")masks=Patterns.Masks(5,"1 Line (H,V,D)",null);
        else{
            if(!NumberPatterns.Values.TryGetValue(pattern,out var bits))throw new InvalidOperationException("Select a valid Bingo pattern.");
            // Each pattern character maps to a cell index; any character other than '0' adds that
            // index to the mask.
            masks=new[]{bits.Select((bit,i)=>(bit,i)).Where(x=>x.bit!='0').Select(x=>x.i).ToHashSet()};
        }
        // An empty mask never counts as a win.
        return new(cells,marked,masks.SelectMany(m=>m).ToHashSet(),masks.Any(m=>m.Count>0&&m.All(i=>marked[i])));
    }
}
