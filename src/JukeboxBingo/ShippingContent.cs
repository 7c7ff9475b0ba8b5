/*
 * Extracts a stock-content zip archive into an existing installation. Only entries under a fixed
 * set of top-level folders are accepted. Sizes, entry counts and path segments are checked, and
 * every directory chain is checked for reparse points before anything is created. Files that
 * already exist are left unchanged. Afterwards every allowed folder, plus validation files\Bingo,
 * exists.
 */
namespace JukeboxBingo.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

public static class ShippingContent
{
    static readonly HashSet<string> Folders = new(StringComparer.OrdinalIgnoreCase)
    {
        "background_images", "message_images", "program_sounds", "slides", "music", "video", "validation files"
    };

    /// <summary>
    /// Walks from the directory up through each existing ancestor and throws if any of them is a
    /// reparse point. Only then does it create the directory.
    /// </summary>
    static void SafeDirectory(string directory)
    {
        for (var item = new DirectoryInfo(directory); item is not null; item = item.Parent)
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Content deployment cannot follow redirected directories.");
            }
        }
        Directory.CreateDirectory(directory);
    }

    public static void Install(string archive, string destination)
    {
        // The trailing separator makes the later prefix check exact: for a root of C:\App\, a
        // target under C:\AppX does not match.
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!File.Exists(Path.Combine(root, "JukeboxBingo.exe")))
        {
            throw new IOException("The application must be installed before stock content.");
        }
        SafeDirectory(root);
        using var zip = ZipFile.OpenRead(archive);
        // Entry Length is the uncompressed size stored in the archive. Both limits, 4096 entries
        // and 268,435,456 bytes (256 MiB) in total, are checked before anything is extracted.
        if (zip.Entries.Count > 4096 || zip.Entries.Sum(e => e.Length) > 268_435_456)
        {
            throw new InvalidDataException("Stock content archive is unexpectedly large.");
        }
        foreach (var entry in zip.Entries)
        {
            // Backslashes become slashes and empty segments are removed, so "music//a.mp3" gives
            // [music, a.mp3]. An entry that reduces to no segments is skipped.
            var parts = entry.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                continue;
            }
            // The folder match ignores case. A segment is rejected if it is "." or "..", contains
            // a colon, has leading or trailing whitespace, or ends in a dot.
            if (!Folders.Contains(parts[0]) || parts.Any(p => p is ".." or "." || p.Contains(':') || p.Trim() != p || p.EndsWith('.')))
            {
                throw new InvalidDataException("Invalid stock content path.");
            }
            var target = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Stock content leaves the install directory.");
            }
            // Directory entries are recognised by a trailing '/' in the raw entry name.
            if (entry.FullName.EndsWith('/'))
            {
                SafeDirectory(target);
                continue;
            }
            // Each file is also limited to 64 MiB, as declared by the entry.
            if (entry.Length > 64 * 1024 * 1024)
            {
                throw new InvalidDataException("Stock content file is unexpectedly large.");
            }
            SafeDirectory(Path.GetDirectoryName(target)!);
            // Existing files are skipped. CreateNew also throws if the file appears between this
            // check and the open.
            if (File.Exists(target))
            {
                continue;
            }
            using var input = entry.Open();
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }
        // These folders are created even when the archive has no entries for them.
        foreach (var folder in Folders)
        {
            SafeDirectory(Path.Combine(root, folder));
        }
        SafeDirectory(Path.Combine(root, "validation files", "Bingo"));
    }
}
