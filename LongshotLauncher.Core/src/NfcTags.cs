namespace LongshotLauncher.Core;

/// <summary>What happened to one file brought into the collection.</summary>
public sealed record NfcTagAdded(string Source, NfcTagOutcome Outcome, string FileName, string Reason)
{
    /// <summary>True when this file was written into the collection, under the name asked for or under another.</summary>
    public bool Copied => Outcome is NfcTagOutcome.Added or NfcTagOutcome.Numbered;
}

/// <summary>NFC tags and dumps: their names, checking them, and the folder they live in.</summary>
public static class NfcTags
{
    /// <summary>The environment variable that points at another folder to keep them in.</summary>
    public const string Variable = "LONGSHOT_NFC_DIR";

    /// <summary>How many tags the game keeps.</summary>
    public const int Most = 256;

    // The sizes of a dump the game will take without telling someone off.
    public const int TagBytes = 540;                          // an NTAG215
    private const int LargestNfc = 1024 * 1024;               // more than this is not a tag somebody copied out

    private const int Pages = 135;
    private const int FewestPages = 130;

    /// <summary>The folder these live in in the collection.</summary>
    public static string Folder(Platform platform, Func<string, string?>? getenv = null, string? gameFolder = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;

        var collection = getenv(Variable);
        // An empty variable counts as unset.
        if (!string.IsNullOrEmpty(collection))
        {
            // A full path is used as it is. A relative one is used only when a game folder is
            // given to resolve it against; otherwise the default folder is used.
            if (Path.IsPathFullyQualified(collection))
                return Path.GetFullPath(collection);

            if (gameFolder is { Length: > 0 })
                return Path.GetFullPath(collection, Path.GetFullPath(gameFolder));
        }

        // On Windows this is LocalAppData\Longshot\nfc. Elsewhere it is
        // $XDG_DATA_HOME/longshot/nfc, or ~/.local/share/longshot/nfc when that variable is empty
        // or unset.
        return platform == Platform.Windows
            ? Path.GetFullPath(Path.Combine(LauncherLayout.LocalAppData(getenv), "Longshot", "nfc"))
            : Path.GetFullPath(Path.Combine(
                getenv("XDG_DATA_HOME") is { Length: > 0 } data ? data : Path.Combine(LauncherHome.Home(getenv), ".local", "share"),
                "longshot", "nfc"));
    }

    /// <summary>The kind of tag file a name is, null if it has another kind.</summary>
    public static string? Format(string fileName)
    {
        // The extension is compared lowercased, so ".BIN" counts as ".bin".
        var extension = Path.GetExtension(fileName).ToLowerInvariant();

        return extension is ".bin" or ".nfc" ? extension : null;
    }

    /// <summary>True for the keys a What-If dump carries — they merge with the tag it came from, and are not a tag.</summary>
    public static bool IsKeyFile(string fileName) => Path.GetFileName(fileName).StartsWith("key_", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a file somebody may put in the collection.</summary>
    public static bool IsCandidate(string fileName) => Format(fileName) is not null && !IsKeyFile(fileName);

    /// <summary>
    /// The 540 bytes of an NTAG215 from a raw dump — exact, with the PACK and reserved bytes added when it was cut to fit an app's view.
    /// </summary>
    public static byte[]? TagOfBin(byte[] file, out string? problem)
    {
        problem = null;

        // A raw dump is accepted at 532, 540 or 572 bytes (TagBytes - 8, TagBytes, TagBytes + 32);
        // every other size is refused.
        if (file.Length is not (TagBytes - 8 or TagBytes or TagBytes + 32))
        {
            problem = $"it is {file.Length} bytes, and a .bin dump is {TagBytes - 8}, {TagBytes} or {TagBytes + 32}";
            return null;
        }

        var tag = new byte[TagBytes];
        // A 532-byte dump leaves its last 8 bytes zero, and a 572-byte dump is cut to its first
        // 540.
        file.AsSpan(0, Math.Min(file.Length, TagBytes)).CopyTo(tag);
        return tag;
    }

    /// <summary>
    /// The bytes of an NTAG215 from a Flipper .nfc file — whichever of its pages it carries.
    /// </summary>
    public static byte[]? TagOfNfc(byte[] file, out string? problem)
    {
        problem = null;

        // Latin-1 maps every byte to a character, so any file decodes.
        var text = System.Text.Encoding.Latin1.GetString(file);
        if (!text.StartsWith("Filetype:", StringComparison.Ordinal))
        {
            problem = "it is not a Flipper NFC file (it does not start with Filetype:)";
            return null;
        }

        var tag = new byte[TagBytes];
        var found = new bool[Pages];
        foreach (var raw in text.Split('\n'))
        {
            // Trim also drops the \r of CRLF lines.
            var line = raw.Trim();
            if (!line.StartsWith("Page ", StringComparison.Ordinal))
                continue;

            var colon = line.IndexOf(':');
            if (colon < 0)
                continue;

            var number = line[5..colon];
            // At most four digits, so int.Parse cannot overflow.
            if (number.Length is > 4 or 0 || !number.All(char.IsAsciiDigit))
                continue;

            var page = int.Parse(number, System.Globalization.CultureInfo.InvariantCulture);
            var words = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (page >= Pages || words.Length != 4 || !words.All(static (w) => w.Length == 2 && w.All(char.IsAsciiHexDigit)))
                continue;

            // The highest index is 134 * 4 + 3 = 539, the tag's last byte.
            for (var word = 0; word < 4; word++)
                tag[page * 4 + word] = byte.Parse(words[word], System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);

            // A page listed twice counts once, and its later line's bytes win.
            found[page] = true;
        }

        // A dump cuts at the last thing a scan reads, so what the app's dumps carry is cut at the reserved pages rather than at the page that called for them.
        var got = found.Count(static (present) => present);
        // 130 of 135 pages are enough, and pages the file lacks stay zero.
        if (got >= FewestPages)
            return tag;

        problem = got == 0 ? "it has no pages" : $"it has {got} of the tag's {Pages} pages, and a dump needs {FewestPages}";
        return null;
    }

    /// <summary>Why a dump cannot be read back as a figure, null when it can.</summary>
    public static string? Check(byte[] tag) =>
        tag.Length != TagBytes ? "it is not an NTAG215 dump"
        : !tag.AsSpan(12, 4).SequenceEqual(new byte[] { 0xF1, 0x10, 0xFF, 0xEE }) ? "it is not an NTAG215 tag"
        : tag[91] != 2 ? "the tag has no figure on it"
        : null;

    /// <summary>The tag's model — the 64 bits a character's unlocks are read from.</summary>
    public static string Model(byte[] tag) => Convert.ToHexString(tag, 84, 8);

    /// <summary>The tag's UID.</summary>
    public static string Uid(byte[] tag) => Convert.ToHexString(tag, 0, 3) + Convert.ToHexString(tag, 4, 4);

    /// <summary>
    /// The tag inside a dump, checked.
    /// </summary>
    public static byte[]? Read(string fileName, byte[] file, out string? problem)
    {
        if (Format(fileName) is not { } format)
        {
            problem = "it is not a .bin or .nfc file";
            return null;
        }

        if (IsKeyFile(fileName))
        {
            problem = "it is a key file (key_…), not an NFC tag";
            return null;
        }

        if ((format == ".bin" ? TagOfBin(file, out problem) : TagOfNfc(file, out problem)) is not { } tag)
            return null;

        problem = Check(tag);
        return problem is null ? tag : null;
    }

    /// <summary>The bytes of a .bin or .nfc file in the collection, or why it is not one.</summary>
    private static byte[]? Bytes(string path, out string? problem)
    {
        problem = null;
        var bin = Format(path) == ".bin";
        // A .bin is read only as far as its largest size, 572 bytes, and an .nfc only as far as 1
        // MiB.
        var bytes = ReadAtMost(path, bin ? TagBytes + 32 : LargestNfc);

        if (bin && bytes.Length is not (TagBytes - 8 or TagBytes or TagBytes + 32))
            problem = bytes.Length > TagBytes + 32
                ? $"it is more than {TagBytes + 32} bytes, and a .bin dump is {TagBytes - 8}, {TagBytes} or {TagBytes + 32}"
                : $"it is {bytes.Length} bytes, and a .bin dump is {TagBytes - 8}, {TagBytes} or {TagBytes + 32}";
        else if (bytes.Length > LargestNfc)
            problem = "it is too large to be a Flipper NFC file";

        return problem is null ? bytes : null;
    }

    /// <summary>
    /// The bytes of a file a list names, whose size it does not know — read no further than a dump can be, so a file swapped for a
    /// larger one while it is being listed cannot take the memory of the machine listing it.
    /// </summary>
    private static byte[] ReadAtMost(string path, int most)
    {
        var recorded = new FileInfo(path);
        // A link is followed to its final target. A broken link throws FileNotFoundException, an
        // IOException, which Describe and Add catch.
        var resolved = recorded.LinkTarget is null ? recorded : recorded.ResolveLinkTarget(returnFinalTarget: true) as FileInfo;
        if (resolved is not { Exists: true })
            throw new FileNotFoundException("the file it leads to is not there", path);

        if (resolved.Length == 0)
            return Array.Empty<byte>();

        // Other processes may keep writing or deleting the file while it is read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bytes = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        // This reads at most most + 1 bytes, so an oversized file shows as one byte too many. For
        // a .bin, reading stops at 573 bytes and Bytes reports "more than 572".
        while (bytes.Length <= most && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, most + 1 - bytes.Length))) > 0)
            bytes.Write(buffer, 0, read);

        return bytes.ToArray();
    }

    private static byte[]? Load(string path, out byte[]? tag, out string? problem)
    {
        var fileName = Path.GetFileName(path);
        tag = null;
        if (!IsCandidate(fileName))
        {
            // For a wrong extension or a key file, Read gives the reason without anything being
            // read from disk.
            _ = Read(fileName, Array.Empty<byte>(), out problem);
            return null;
        }

        if (Bytes(path, out problem) is not { } file)
            return null;

        tag = Read(fileName, file, out problem);
        // The dump's own bytes are returned, not the 540-byte tag, so the collection keeps a copy
        // of the file as it came.
        return tag is null ? null : file;
    }

    /// <summary>What is on one tag file in the collection.</summary>
    public static NfcTagFile Describe(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // A file with another extension still reports that extension, lowercased.
        var format = Format(path) ?? Path.GetExtension(path).ToLowerInvariant();

        try
        {
            _ = Load(path, out var tag, out var problem);
            return tag is not null
                ? new NfcTagFile(path, name, format, Model(tag), Uid(tag), null)
                : new NfcTagFile(path, name, format, null, null, problem);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new NfcTagFile(path, name, format, null, null, $"it could not be read: {ex.Message}");
        }
    }

    /// <summary>The tag files in a folder, in name order.</summary>
    public static IReadOnlyList<string> FilesIn(string folder) =>
        !Directory.Exists(folder)
            ? Array.Empty<string>()
            : Directory.EnumerateFiles(folder)
                .Where(IsCandidate)
                .OrderBy(static (path) => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
                .ThenBy(static (path) => Path.GetFileName(path), StringComparer.Ordinal)
                .ToList();

    /// <summary>
    /// Every tag file at or under a folder, recursing into folders inside it.
    /// </summary>
    public static IReadOnlyList<string> FilesUnder(string folder)
    {
        if (!Directory.Exists(folder))
            return Array.Empty<string>();

        // Recursion is done by hand so that linked folders can be skipped.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System,
        };

        var found = new List<string>();
        var folders = new Stack<DirectoryInfo>();
        folders.Push(new DirectoryInfo(folder));

        while (folders.Count > 0)
        {
            var current = folders.Pop();
            try
            {
                // A folder that cannot be read is skipped with everything under it, and the walk
                // goes on.
                found.AddRange(current.EnumerateFiles("*", options).Select(static (file) => file.FullName).Where(IsCandidate));
                // Links to folders are not followed, so a link loop cannot keep the walk going.
                foreach (var child in current.EnumerateDirectories("*", options))
                    if (!child.Attributes.HasFlag(FileAttributes.ReparsePoint) || child.LinkTarget is null)
                        folders.Push(child);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }
        }
        return found.OrderBy(static (path) => path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The collection's tag files, in the order to show them in.
    /// </summary>
    public static IReadOnlyList<NfcTagFile> List(string folder) => FilesIn(folder).Select(Describe).ToList();

    /// <summary>Brings tag files into a folder.</summary>
    public static IReadOnlyList<NfcTagAdded> Add(string folder, IEnumerable<string> sources)
    {
        var added = new List<NfcTagAdded>();
        foreach (var source in sources)
        {
            try
            {
                var name = Path.GetFileName(source);
                // Size and figure checks happen here, before anything is written.
                var bytes = Load(source, out _, out var problem);
                if (bytes is null)
                {
                    added.Add(new NfcTagAdded(source, NfcTagOutcome.Refused, null, problem));
                    continue;
                }

                var (outcome, fileName) = Place(folder, name, bytes);
                added.Add(new NfcTagAdded(source, outcome, fileName, null));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                added.Add(new NfcTagAdded(source, NfcTagOutcome.Refused, null, $"it could not be copied: {ex.Message}"));
            }
        }
        return added;
    }

    /// <summary>Brings bytes that already lost their place on a disk into the collection under the name that place gave them.</summary>
    public static NfcTagAdded AddBytes(string folder, string fileName, byte[] file)
    {
        // A name with a folder part is refused, so Place only writes directly in folder.
        if (fileName != Path.GetFileName(fileName))
            return new NfcTagAdded(fileName, NfcTagOutcome.Refused, null, "its name is not a file name");

        if (Read(fileName, file, out var problem) is null)
            return new NfcTagAdded(fileName, NfcTagOutcome.Refused, null, problem);

        try
        {
            var (outcome, placed) = Place(folder, fileName, file);
            return new NfcTagAdded(fileName, outcome, placed, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new NfcTagAdded(fileName, NfcTagOutcome.Refused, null, $"it could not be saved: {ex.Message}");
        }
    }

    /// <summary>Copies a tag's bytes into the folder, under the name asked for — or one of their own if that name is taken by another.</summary>
    private static (NfcTagOutcome Outcome, string FileName) Place(string folder, string fileName, byte[] file)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);

        // The loop ends only when a write succeeds or a file with the same bytes is found.
        for (var copies = 1; ; copies++)
        {
            // The first try uses the name as given, the next ones a number. When "mario.bin" is
            // taken, the next try is "mario (2).bin".
            var candidate = copies == 1 ? fileName : $"{name} ({copies}){extension}";
            var path = Path.Combine(folder, candidate);

            // A folder under that name counts as taken too.
            if (File.Exists(path) || Directory.Exists(path))
            {
                // Identical content counts as already there and nothing is written. Different
                // content moves on to the next number.
                if (Same(path, file))
                    return (NfcTagOutcome.Same, candidate);

                continue;
            }

            // When WriteNew returns false, the name is checked the same way as a taken one.
            if (AtomicFile.WriteNew(path, file))
                return (copies == 1 ? NfcTagOutcome.Added : NfcTagOutcome.Numbered, candidate);

            if (Same(path, file))
                return (NfcTagOutcome.Same, candidate);
        }
    }

    /// <summary>
    /// This reads at most bytes.Length + 1 bytes, so a longer file compares unequal without being
    /// read whole. For a 540-byte tag, it reads at most 541.
    /// </summary>
    private static bool Same(string path, byte[] bytes) => File.Exists(path) && ReadAtMost(path, bytes.Length).AsSpan().SequenceEqual(bytes);

    /// <summary>Deletes tag files that live in the folder itself.</summary>
    public static IReadOnlyList<string> Delete(string folder, IEnumerable<string> fileNames)
    {
        var deleted = new List<string>();
        foreach (var name in fileNames)
        {
            // Only bare names with a tag extension are deleted; others are skipped without being
            // reported.
            if (name != Path.GetFileName(name) || !IsCandidate(name))
                continue;

            var path = Path.Combine(folder, name);
            // Names that are not there are left out of the result.
            if (!File.Exists(path))
                continue;

            File.Delete(path);
            deleted.Add(name);
        }
        return deleted;
    }
}
