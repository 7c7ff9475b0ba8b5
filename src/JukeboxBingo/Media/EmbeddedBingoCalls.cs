/*
 * Ships the 75 Bingo call recordings as assembly resources, returns them by number and writes a
 * checked copy to disk so playback can open a file path. EnsureFile calls Read, hashes the bytes,
 * and keeps an existing copy only when its hash matches; otherwise it writes a temp file and moves
 * it over the final name. EmbeddedCallTests checks this path and related packaging behaviour:
 * resource count and WAV headers, cache repair and re-creation, custom sound discovery in the
 * options window, and installer overlay and path rejection through ShippingContent.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace JukeboxBingo.Wpf;

// Bingo announcements are release content, not customer media or user-editable
// Assets. Keep them inside the executable so a bad cache, configuration
// directory, AppContext.BaseDirectory move, or installer asset mistake cannot
// silence or partially replace the release voice.
public static class EmbeddedBingoCalls
{
    /// <summary>
    /// Resource names are this prefix plus AudienceWindow.NumberName(n) plus ".wav". The tests
    /// filter by this prefix using ordinal comparison, so the prefix must match the embedded names
    /// exactly.
    /// </summary>
    public const string ResourcePrefix = "JukeboxBingo.BingoCalls.";

    public static byte[] Read(int number)
    {
        // Only 1 through 75 are accepted, and the check runs before any resource lookup.
        if (number is < 1 or > 75)
        {
            throw new ArgumentOutOfRangeException(nameof(number));
        }
        var resource = ResourcePrefix + AudienceWindow.NumberName(number) + ".wav";
        // GetManifestResourceStream returns null for an unknown name; that becomes an
        // InvalidDataException naming the missing resource.
        using var source = typeof(EmbeddedBingoCalls).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException("Embedded Bingo call is missing: " + resource);
        // Copying into a MemoryStream gives the caller a standalone array after both streams are
        // disposed.
        using var data = new MemoryStream();
        source.CopyTo(data);
        return data.ToArray();
    }

    public static string EnsureFile(int number, string dataFolder)
    {
        var data = Read(number);
        // The digest names the cache folder and is compared against any existing copy below.
        var digest = System.Security.Cryptography.SHA256.HashData(data);
        // The folder is the first 16 of the 64 uppercase hex characters of the SHA-256. A changed
        // embedded recording therefore lands in a new folder instead of matching an old copy.
        var folder = Path.Combine(dataFolder, "Cache", "BingoCalls", Convert.ToHexString(digest)[..16]);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, AudienceWindow.NumberName(number) + ".wav");
        // Recreate only incomplete or corrupted copies, then publish by
        // replacing the final file.
        if (File.Exists(path))
        {
            // This handle is scoped to the if block, so it is closed before File.Move replaces the
            // same file.
            using var existing = File.OpenRead(path);
            if (digest.AsSpan().SequenceEqual(System.Security.Cryptography.SHA256.HashData(existing)))
            {
                return path;
            }
        }
        // A random suffix beside the target keeps concurrent callers from sharing a partial file
        // and keeps the move inside one directory.
        var partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(partial, data);
            // Overwrite is true so a mismatched existing copy is replaced.
            File.Move(partial, path, true);
        }
        finally
        {
            // After a successful move the partial name no longer exists, so this only removes
            // leftovers when the write or move threw.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
        return path;
    }
}

// Focused self-test for the production packaging contract: the shared calls,
// installer contents, stock-content protection, and media path.
internal static class EmbeddedCallTests
{
    public static void Run(string output, Action<string, bool> check)
    {
        var resources = typeof(EmbeddedBingoCalls).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(EmbeddedBingoCalls.ResourcePrefix, StringComparison.Ordinal)).ToArray();
        // Requires exactly 75 prefixed resources and a matching name for each number, so extra or
        // misnamed resources fail.
        check("All 75 Bingo announcements are embedded in the published application",
            resources.Length == 75 && Enumerable.Range(1, 75)
                .All(n => resources.Contains(EmbeddedBingoCalls.ResourcePrefix + AudienceWindow.NumberName(n) + ".wav")));
        var playableAssets = true;
        foreach (var n in Enumerable.Range(1, 75))
        {
            var bytes = EmbeddedBingoCalls.Read(n);
            // More than 44 bytes (the size of a canonical WAV header), "RIFF" at offset 0 and
            // "WAVE" at offset 8.
            playableAssets &= bytes.Length > 44 && System.Text.Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF"
                && System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == "WAVE";
        }
        check("Every embedded Bingo announcement contains a complete WAV payload", playableAssets);
        check("Bingo calls do not ship as loose Assets WAV files",
            !Enumerable.Range(1, 75).Any(n =>
                File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", AudienceWindow.NumberName(n) + ".wav"))));

        var data = Path.Combine(output, "embedded-calls-data");
        var fifteen = EmbeddedBingoCalls.EnsureFile(15, data);
        var original = System.Security.Cryptography.SHA256.HashData(EmbeddedBingoCalls.Read(15));
        check("Embedded voice is automatically available to the media decoder",
            File.Exists(fifteen)
            && System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(fifteen)).SequenceEqual(original));
        // The junk text has a different hash, so the next EnsureFile rewrites the file at the same
        // path.
        File.WriteAllText(fifteen, "broken cached data");
        EmbeddedBingoCalls.EnsureFile(15, data);
        check("A corrupted voice cache is repaired from the embedded original",
            System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(fifteen)).SequenceEqual(original));

        // Custom sound discovery is a UI contract: a WAV placed beside the
        // app appears in Bingo options without a rebuild or code update.
        var custom = Path.Combine(AppContext.BaseDirectory, "program_sounds");
        Directory.CreateDirectory(custom);
        var customName = "Packaging Custom " + Guid.NewGuid().ToString("N");
        var customPath = Path.Combine(custom, customName + ".wav");
        try
        {
            File.WriteAllBytes(customPath, EmbeddedBingoCalls.Read(1));
            // The window gets its own data folder so it does not reuse the cache folder above.
            var main = new MainWindow(Path.Combine(output, "custom-sound-data"));
            var conversion = main.CreateLegacyBingoOptions();
            check("Dropping a custom WAV into program_sounds populates the sound dropdown",
                LogicalDescendants((FrameworkElement)conversion.Content).OfType<ComboBox>()
                    .Any(c => c.Items.Cast<object>().Any(item => item.ToString() == customName)));
            conversion.Close();
            main.Close();
        }
        finally
        {
            if (File.Exists(customPath))
            {
                File.Delete(customPath);
            }
        }

        // Installer shared assets must overlay an existing deployment without
        // overwriting a customer's replacement sound with a shipped file.
        var dest = Path.Combine(output, "stock-deployment");
        Directory.CreateDirectory(dest);
        File.WriteAllText(Path.Combine(dest, "JukeboxBingo.exe"), "test install marker");
        var zip = Path.Combine(output, "stock-content-test.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("program_sounds/Example.wav").Open())) writer.Write("stock");
        ShippingContent.Install(zip, dest);
        var sample = Path.Combine(dest, "program_sounds", "Example.wav");
        File.WriteAllText(sample, "customer replacement");
        // The second install runs over the file the first install created and that was then
        // changed to simulate a customer replacement.
        ShippingContent.Install(zip, dest);
        check("Installer stock content preserves customer sound replacements",
            File.ReadAllText(sample) == "customer replacement" && Directory.Exists(Path.Combine(dest, "validation files", "Bingo")));

        // A malformed package must not be allowed to escape the selected
        // destination and partially install unverified content.
        var badZip = Path.Combine(output, "bad-stock-content.zip");
        using (var archive = ZipFile.Open(badZip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("program_sounds/../../outside.txt").Open())) writer.Write("invalid");
        var rejected = false;
        // Only InvalidDataException counts as rejection; any other exception propagates out of
        // Run.
        try { ShippingContent.Install(badZip, dest); }
        catch (InvalidDataException) { rejected = true; }
        check("Installer rejects stock paths outside the install directory",
            rejected && !File.Exists(Path.Combine(output, "outside.txt")));
        // With the cached file gone, File.Exists is false and EnsureFile writes it again from the
        // resource.
        File.Delete(fifteen);
        EmbeddedBingoCalls.EnsureFile(15, data);
        check("Deleting the voice cache does not remove the shipped announcement",
            File.Exists(fifteen)
            && System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(fifteen)).SequenceEqual(original));
    }

    /// <summary>
    /// Yields the root first, then each subtree depth-first. Logical children that are not
    /// FrameworkElements, such as plain strings, are skipped.
    /// </summary>
    internal static IEnumerable<FrameworkElement> LogicalDescendants(FrameworkElement root)
    {
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<FrameworkElement>())
        {
            foreach (var item in LogicalDescendants(child))
            {
                yield return item;
            }
        }
    }
}
