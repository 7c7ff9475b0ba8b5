/*
 * Pairs a media path with artist and title, showing hyphens in names as spaces.
 */
namespace JukeboxBingo.Core;

/// <summary>A song/video pairing.</summary>
public record Track(string Path, string Artist, string Title, double Duration = 0)
{
    public string Display => Artist.Replace('-', ' ') + " - " + Title.Replace('-', ' ');
    public override string ToString() => Display;
}
