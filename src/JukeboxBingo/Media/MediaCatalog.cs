/*
 * Reads artist, title and duration from MP3 and MP4 files with TagLib into Track records, and can
 * write artist and title back. Scan and InspectCards both walk a folder through EnumerateTracks
 * and call Read on each file. Read errors are caught only when IsUnreadableMedia accepts them:
 * Scan records them in an error list, InspectCards records them in its results, and ReadCardTracks
 * rethrows them. The same placeholder rules decide which tracks can appear on cards, and
 * TrackReport turns inspection results into a plain-text report.
 */
using System.IO;
using JukeboxBingo.Core;
using TagLib;

namespace JukeboxBingo.Wpf;

/// <summary>
/// Track is null when the file could not be read; Reason holds the problems joined by "; " and is
/// empty when Good is true.
/// </summary>
public record TrackInspection(string Path, Track? Track, bool Good, string Reason);

public static class MediaCatalog {
    static bool IsVideo(string path) => Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase);
    static bool IsSupportedTrack(string path) => IsVideo(path) || Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// With fallback on, a blank artist or title is taken from the file name instead.
    /// </summary>
    public static Track Read(string path, bool fallback = true) {
        string artist; string title; double duration;
        using(TagLib.File f=TagLib.File.Create(path)){ artist=f.Tag.FirstPerformer?.Trim()??""; title=f.Tag.Title?.Trim()??""; duration=f.Properties.Duration.TotalSeconds; }
        // "Artist - Song" gives artist "Artist" and title "Song"; "Artist-Song" with exactly one
        // hyphen splits the same way; "A-B-C" is not split, so the whole name fills any blank
        // field.
        if(fallback && (artist.Length==0 || title.Length==0)) { string name=Path.GetFileNameWithoutExtension(path); string[] parts=name.Split(" - ",2,StringSplitOptions.TrimEntries); if(parts.Length==1 && name.Count(c=>c=='-')==1) parts=name.Split('-',2,StringSplitOptions.TrimEntries); if(artist.Length==0) artist=parts.Length==2?parts[0]:name; if(title.Length==0) title=parts.Length==2?parts[1]:name; }
        // The stored path is made absolute, and artist and title are cut to 255 characters.
        return new(Path.GetFullPath(path), artist.Length>255?artist[..255]:artist, title.Length>255?title[..255]:title, duration);
    }
    public static string ReadComment(string path) {
        // ReadStyle.None skips reading audio properties; any failure except running out of memory
        // gives an empty comment.
        try { using TagLib.File file=TagLib.File.Create(path, ReadStyle.None); return file.Tag.Comment?.Trim()??""; }
        catch(Exception error) when(error is not OutOfMemoryException) { return ""; }
    }
    public static bool SuitableForCards(Track track) {
        // A value is rejected if it is blank, equals "other", or contains "unknown" or the field
        // word, as in "Unknown Artist" or "Track 01".
        bool Invalid(string value, string word)=>string.IsNullOrWhiteSpace(value)||value.Equals("other",StringComparison.OrdinalIgnoreCase)||value.Contains("unknown",StringComparison.OrdinalIgnoreCase)||value.Contains(word,StringComparison.OrdinalIgnoreCase);
        return !Invalid(track.Artist,"artist")&&!Invalid(track.Title,"track");
    }
    public static List<Track> Scan(string folder, bool subfolders, bool cardsOnly, out List<string> errors) {
        if(!Directory.Exists(folder)) throw new DirectoryNotFoundException("Media folder is unavailable: "+folder+". Choose an existing folder in Jukebox Bingo → Options.");
        errors=[]; List<Track> tracks=[];
        // With cardsOnly the file-name fallback is off, so untagged files fail the check; && binds
        // tighter than ||, so duration is tested only in card mode.
        foreach(string file in EnumerateTracks(folder, subfolders)) try { Track track=Read(file,!cardsOnly); if(!cardsOnly || SuitableForCards(track) && track.Duration>0) tracks.Add(track); else errors.Add(file+": unsuitable tags or duration."); } catch(Exception error) when(IsUnreadableMedia(error)) { errors.Add(file+": "+error.Message); }
        return tracks;
    }
    public static List<TrackInspection> InspectCards(string folder, bool subfolders, Action<int,int>? progress=null) {
        if(!Directory.Exists(folder)) throw new DirectoryNotFoundException("Media folder is unavailable: "+folder+". Choose an existing folder in Jukebox Bingo → Options.");
        // Sorting without regard to case gives the report a stable order, and the array gives
        // progress its total.
        string[] all=EnumerateTracks(folder,subfolders).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase).ToArray(); List<TrackInspection> result=[];
        for(int i=0;i<all.Length;i++){ string path=Path.GetFullPath(all[i]);
            bool video=IsVideo(path);
            try { Track track=Read(path,false); List<string> reasons=[];
                // Uses the same rules as SuitableForCards, but reports a blank field apart from a
                // placeholder.
                void Tag(string value,string field,string placeholder){ if(string.IsNullOrWhiteSpace(value)) reasons.Add(field+" is blank"); else if(value.Equals("other",StringComparison.OrdinalIgnoreCase)||value.Contains("unknown",StringComparison.OrdinalIgnoreCase)||value.Contains(placeholder,StringComparison.OrdinalIgnoreCase)) reasons.Add(field+" contains a placeholder"); }
                Tag(track.Artist,"Artist","artist"); Tag(track.Title,"Title","track"); if(track.Duration<=0) reasons.Add("No readable duration"); result.Add(new(path,track,reasons.Count==0,string.Join("; ",reasons))); }
            catch(Exception error) when(IsUnreadableMedia(error)) { result.Add(new(path,null,false,"Cannot read "+(video?"MP4":"MP3")+": "+error.Message)); }
            // Progress runs from (1, N) to (N, N) and is also reported for files that failed.
            progress?.Invoke(i+1,all.Length);
        }
        return result;
    }
    /// <summary>
    /// Free cells are skipped, and paths differing only in case count as one file.
    /// </summary>
    public static string[] CardPaths(CardSet set)=>set.Cells.Where(cell=>!cell.Free).Select(cell=>Path.GetFullPath(cell.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    public static List<Track> ReadCardTracks(IEnumerable<string> paths) {
        List<Track> tracks = [];
        foreach (string path in paths) {
            if (!IsSupportedTrack(path)) throw new InvalidDataException("The card set requires an unsupported media file: " + path);
            // The default fallback is on here; a zero duration throws inside the try and is
            // rethrown with the path attached.
            try { Track track=Read(path); if(track.Duration<=0) throw new InvalidDataException("No readable duration."); tracks.Add(track); }
            catch(Exception error) when(IsUnreadableMedia(error)){ throw new InvalidDataException("Cannot read media required by this card set: "+path,error); }
        }
        return tracks;
    }
    /// <summary>
    /// Every exception except out-of-memory, cancellation and access violation counts as a bad
    /// media file.
    /// </summary>
    static bool IsUnreadableMedia(Exception error)=>error is not (OutOfMemoryException or OperationCanceledException or AccessViolationException);
    static IEnumerable<string> EnumerateTracks(string folder, bool subfolders) {
        // Reparse points are skipped so links are not followed, and recursion is done by hand with
        // the stack below.
        EnumerationOptions options=new(){IgnoreInaccessible=true,MatchCasing=MatchCasing.CaseInsensitive,RecurseSubdirectories=false,ReturnSpecialDirectories=false,AttributesToSkip=FileAttributes.Device|FileAttributes.ReparsePoint};
        // Folders are walked depth-first in file-system order; only InspectCards sorts the result.
        Stack<string> pending=[]; pending.Push(folder);
        while(pending.Count>0){ foreach(FileSystemInfo entry in new DirectoryInfo(pending.Pop()).GetFileSystemInfos("*",options)){
            if((entry.Attributes&FileAttributes.Directory)!=0){if(subfolders)pending.Push(entry.FullName);}else if(IsSupportedTrack(entry.FullName))yield return entry.FullName; } }
    }
    /// <summary>
    /// Blank or missing artists and titles print as BLANK, and reasons are listed only for bad
    /// tracks.
    /// </summary>
    public static string TrackReport(string folder, IReadOnlyList<TrackInspection> tracks)=>$"Jukebox Bingo - Game Track Suitability\nFolder: {Path.GetFullPath(folder)}\nMP3 and MP4 tracks: {tracks.Count}; Good: {tracks.Count(t=>t.Good)}; Bad: {tracks.Count(t=>!t.Good)}\n\n"+string.Join("\n\n",tracks.Select(t=>$"[{(t.Good?"Good":"Bad")}] {t.Path}\nArtist: {(string.IsNullOrWhiteSpace(t.Track?.Artist)?"BLANK":t.Track!.Artist)}    Title: {(string.IsNullOrWhiteSpace(t.Track?.Title)?"BLANK":t.Track!.Title)}"+(t.Good?"":"\n"+t.Reason)))+"\n";
    /// <summary>
    /// Replaces every existing performer with the single artist and saves the file in place.
    /// </summary>
    public static void SaveTags(string path,string artist,string title){using TagLib.File f=TagLib.File.Create(path);f.Tag.Performers=[artist];f.Tag.Title=title;f.Save();}
}
