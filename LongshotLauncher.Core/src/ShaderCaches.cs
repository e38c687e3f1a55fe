namespace LongshotLauncher.Core;

/// <summary>What keeping one build's shader caches for another did: <see cref="What"/> says whether they were kept
/// or why not; when kept, whether they were <see cref="Moved"/> rather than copied, and how many files and bytes.
/// For <see cref="CachesKept.NoSpace"/>, the bytes a copy would have needed.</summary>
public sealed record CachesResult(CachesKept What, bool Moved, int Files, long Bytes);

/// <summary>
/// The shader caches a game folder keeps in <see cref="Folder"/>: the shaders the build's last stage prepared and
/// those the game prepared since. They are the output of the tools' shader translator, so they can serve another
/// version only where its tools translate shaders the same way: each toolchain names its translator in
/// <see cref="TranslatorFile"/> under its nx2 folder. The game holds them open while it runs, so they are neither
/// cleared nor taken then.
/// </summary>
public static class ShaderCaches
{
    /// <summary>The caches' folder in a game folder.</summary>
    public const string Folder = "shader_cache";

    /// <summary>A toolchain's nx2 file naming its shader translator on its first line. Two toolchains whose names
    /// match make caches either can use; a toolchain without the file shares its caches with no other.</summary>
    public const string TranslatorFile = "shader_translator.txt";

    /// <summary>The bytes <see cref="Clear"/> would free in a game folder.</summary>
    public static long ClearableBytes(string game) => Disk.FilesIn(Path.Combine(game, Folder)).Sum(f => f.Length);

    /// <summary>
    /// Deletes a game folder's shader caches; the game prepares them again at its next start. Returns the bytes freed,
    /// or null, with nothing deleted, while Longshot runs (<paramref name="running"/>, by default asked of the system).
    /// With <paramref name="log"/>, what was cleared is written to the launcher's log, as a build that clears them
    /// wants for its report.
    /// </summary>
    /// <exception cref="IOException">A cache file could not be deleted.</exception>
    public static long? Clear(string game, bool log = false, Func<bool>? running = null)
    {
        if ((running ?? GameRunning)())
        {
            return null;
        }

        // Measured first, since the folder is gone afterwards.
        long bytes = ClearableBytes(game);
        Toolchains.DeleteTree(Path.Combine(game, Folder));
        if (log)
        {
            LauncherLog.Add($"shader caches: {bytes >> 20} MB cleared in {game}");
        }
        return bytes;
    }

    /// <summary>
    /// Takes the shader caches of the build in <paramref name="from"/> into the folder <paramref name="to"/>, where
    /// another version is about to be built, so the game need not prepare its shaders again. On one drive they are
    /// moved; across drives copied, when the drive has room for them and a build. Nothing is taken when the old
    /// folder has none, the new one has its own, the old version's tools (<paramref name="fromTools"/>, null when
    /// they are gone) translate shaders otherwise than <paramref name="tools"/>, or Longshot runs.
    /// <paramref name="free"/> gives the free bytes of a path's drive (by default <see cref="Disk.FreeBytes"/>), and
    /// <paramref name="progress"/> is told the files done of all as it copies.
    /// </summary>
    /// <exception cref="IOException">The move or a copy failed; a part copy is taken away again.</exception>
    /// <exception cref="OperationCanceledException">Cancelled while copying; the part copy is taken away again.</exception>
    public static CachesResult Keep(string from, string to, Toolchain? fromTools, Toolchain tools,
        Func<bool>? running = null, Func<string, long?>? free = null, Action<int, int>? progress = null,
        CancellationToken cancel = default)
    {
        string source = Path.Combine(from, Folder);
        string target = Path.Combine(to, Folder);
        List<FileInfo> files = [.. Disk.FilesIn(source)];
        if (files.Count == 0)
        {
            return new CachesResult(CachesKept.NoCaches, false, 0, 0);
        }

        if (Disk.FilesIn(target).Any())
        {
            return new CachesResult(CachesKept.HasCaches, false, 0, 0);
        }

        if (fromTools is null || !SameTranslator(fromTools, tools))
        {
            return new CachesResult(CachesKept.OtherTranslator, false, 0, 0);
        }

        if ((running ?? GameRunning)())
        {
            return new CachesResult(CachesKept.Running, false, 0, 0);
        }

        long bytes = files.Sum(f => f.Length);
        // An empty cache folder the new one already has would be in the way.
        Toolchains.DeleteTree(target);
        Directory.CreateDirectory(to);
        if (Disk.DriveName(from) == Disk.DriveName(to))
        {
            try
            {
                Directory.Move(source, target);
                progress?.Invoke(files.Count, files.Count);
                return new CachesResult(CachesKept.Kept, true, files.Count, bytes);
            }
            // One name for two file systems (a bind mount, say): the rename is refused before anything moves, and the
            // caches are copied instead.
            catch (IOException) when (Directory.Exists(source) && !Directory.Exists(target))
            {
            }
        }

        if ((free ?? Disk.FreeBytes)(to) is { } room && room < bytes + SystemRequirements.BuildSpace)
        {
            return new CachesResult(CachesKept.NoSpace, false, files.Count, bytes);
        }

        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                string copy = Path.Combine(target, Path.GetRelativePath(source, files[i].FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                files[i].CopyTo(copy);
                progress?.Invoke(i + 1, files.Count);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Half the caches would be worse than none: the game would trust them.
            try { Toolchains.DeleteTree(target); }
            catch (Exception left) when (left is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Add($"shader caches: the part copy in {target} could not be taken away: {left.Message}");
            }
            throw;
        }
        return new CachesResult(CachesKept.Kept, false, files.Count, bytes);
    }

    /// <summary>
    /// Undoes <see cref="Keep"/> for a build that did not finish: moved caches go back to <paramref name="from"/>,
    /// copied ones are taken out of <paramref name="to"/>. Returns how many cache files the old folder holds again,
    /// none when something new took their place there meanwhile or they could not go back (written to the log).
    /// </summary>
    public static int Undo(string from, string to, CachesResult kept)
    {
        if (kept.What != CachesKept.Kept)
        {
            return 0;
        }

        string source = Path.Combine(from, Folder);
        string target = Path.Combine(to, Folder);
        try
        {
            if (!kept.Moved)
            {
                Toolchains.DeleteTree(target);
                return Disk.FilesIn(source).Count();
            }

            if (!Directory.Exists(target) || Disk.FilesIn(source).Any())
            {
                return 0;
            }

            Toolchains.DeleteTree(source);
            Directory.Move(target, source);
            return Disk.FilesIn(source).Count();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LauncherLog.Add($"shader caches: not put back from {to} to {from}: {e.Message}");
            return 0;
        }
    }

    /// <summary>Whether two toolchains make the same shaders: they are one, or both name the same translator.</summary>
    private static bool SameTranslator(Toolchain a, Toolchain b) =>
        BuildRegistry.SameFolder(a.Folder, b.Folder) || (Translator(a) is { } name && name == Translator(b));

    /// <summary>The translator a toolchain names, or null when it names none.</summary>
    private static string? Translator(Toolchain tools)
    {
        try
        {
            string path = Path.Combine(tools.ToolsRoot, "nx2", TranslatorFile);
            return File.Exists(path) ? File.ReadLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether Longshot runs, as the system's process list says.</summary>
    private static bool GameRunning() =>
        Saves.Running(Platforms.Current).Any(n => n.Contains(Saves.Longshot.Display, StringComparison.Ordinal));
}
