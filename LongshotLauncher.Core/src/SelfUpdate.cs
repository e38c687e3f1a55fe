using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace LongshotLauncher.Core;

/// <summary>
/// Finds the launcher's own tag and file, decides whether a release is offered, and downloads,
/// checks, swaps in and rolls back a new copy. Also clears what an interrupted update left behind.
/// </summary>
public static class SelfUpdate
{
    /// <summary>
    /// The release tag the running launcher was built from, stamped in at build time. A build without the
    /// stamp (a `dotnet run` during development) reports as "dev", which no release is newer than, so a
    /// development launcher never offers to overwrite its own source tree.
    /// </summary>
    public const string TagKey = "LongshotTag";

    /// <summary>
    /// The argument a launcher started with answers with its tag and exits, before it shows a window. The
    /// relauncher runs the new copy like this and looks for the tag on its output: a copy that cannot start
    /// cannot answer.
    /// </summary>
    public const string CheckArgument = "--self-check";

    public const string RollbackArgument = "--rollback";

    /// <summary>
    /// The variable the relauncher sets the new copy's path in. .NET's own process marker never reaches
    /// the child: whatever exe the child opens takes it over, and a checker that found only the others
    /// would answer for them.
    /// </summary>
    public const string StartVariable = "LONGSHOT_LAUNCHER_EXE";

    /// <summary>
    /// The tag is used only when it is non-empty and a valid tag name; a missing entry assembly or
    /// stamp also gives "dev".
    /// </summary>
    public static string OwnTag(Assembly? assembly = null) =>
        (assembly ?? Assembly.GetEntryAssembly())?
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == TagKey)?.Value is { Length: > 0 } tag
        && Versions.IsTagName(tag)
            ? tag
            : "dev";

    /// <summary>
    /// The line a copy answers a check with: its own name, then its tag. The relauncher matches this
    /// exact line rather than any line carrying a release's address - anything printed by the shell
    /// that started the copy would otherwise pass for an answer. Shared, so the two agree on it.
    /// </summary>
    public static string CheckLine(string tag) => $"LongshotLauncher {tag}";

    /// <summary>
    /// Which release channel a launcher follows: the one chosen, when it is a channel, else the track its
    /// own tag is on.
    /// </summary>
    public static string ChannelOf(string own, string? chosen) =>
        Versions.IsChannel(chosen) ? chosen! : Versions.TrackOf(own);

    /// <summary>
    /// The release tag to fetch, or null when own is already newest or the release carries no launcher
    /// for this platform. When channel differs from own's track a release is offered whatever its number;
    /// otherwise only a newer one is. A development launcher offers nothing.
    /// </summary>
    public static string? UpdateTo(string own, ReleaseInfo? newest, Platform platform, string? channel = null, string? key = null)
    {
        // The platform key names the launcher this platform needs; an explicit key takes its
        // place.
        if (newest is null || newest.Version == own || !newest.Launcher.ContainsKey(key ?? ReleaseManifest.PlatformKey(platform)))
            return null;
        var track = Versions.TrackOf(own);
        // Only a release tag or a nightly build is offered updates; every other own tag gets
        // nothing.
        if (!(Versions.IsRelease(own, Versions.LauncherFirstMajor) || track == "nightly"))
            return null;
        // Switching channel offers the release even when its number is lower, so a channel change
        // can step down.
        if (channel is not null && channel != track)
            return newest.Version;
        return Versions.Newer(newest.Version, own, Versions.LauncherFirstMajor) ? newest.Version : null;
    }

    /// <summary>
    /// How an offered tag compares with a launcher's own: 1 when the offered one is newer, -1 when it is
    /// older, 0 otherwise.
    /// </summary>
    public static int Compare(string offered, string own) =>
        Versions.Newer(offered, own, Versions.LauncherFirstMajor) ? 1 :
        Versions.Newer(own, offered, Versions.LauncherFirstMajor) ? -1 :
        0;

    /// <summary>
    /// The launcher a request was made of: the path a relauncher set for the copy it starts, else the
    /// AppImage that spawned the process, else the process's own executable.
    /// </summary>
    public static string StartPath(Func<string, string?>? getenv = null, string? processPath = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        processPath ??= Environment.ProcessPath;
        // Precedence: the relauncher's variable, then APPIMAGE, then the process path. Empty
        // values count as unset.
        return getenv(StartVariable) is { Length: > 0 } given
            ? given
            : getenv("APPIMAGE") is { Length: > 0 } image
                ? image
                : processPath ?? "LongshotLauncher";
    }

    /// <summary>
    /// The file a running copy would have to overwrite to change itself: the AppImage that launched it on
    /// Linux - not the unpacked copy dotnet reports as the process image, which goes when the process does -
    /// or the runtime host's own executable on Windows. Null only where there is no launcher to update.
    /// </summary>
    public static string? CurrentFile(Platform platform, Func<string, string?>? getenv = null, string? processPath = null)
    {
        getenv ??= Environment.GetEnvironmentVariable;
        processPath ??= Environment.ProcessPath;
        if (platform == Platform.Linux)
        {
            // Only an absolute APPIMAGE path counts; outside an AppImage there is nothing to
            // overwrite.
            return getenv("APPIMAGE") is { Length: > 0 } image && image.StartsWith('/') ? image : null;
        }
        if (processPath is null)
        {
            return null;
        }
        // Both separators are split on, so "C:\Games\LongshotLauncher.exe" is kept while a
        // launcher run through "dotnet.exe" gives null.
        var leaf = processPath.Split(['/', '\\']).Last();
        return leaf.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !leaf.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)
            ? processPath
            : null;
    }

    /// <summary>
    /// Whatever a previous update left unfinished: a launcher put back whose names the swap left free,
    /// and the working files of a download cut short, which would otherwise sit in the apps folder
    /// forever. Returns the line to tell the player once, or null when there is nothing to tell.
    /// </summary>
    public static string? Recover(string current)
    {
        string? told = null;
        var backup = Backup(current);
        // Only the current file missing beside its .old: a swap renamed it aside and stopped
        // before the new one took its name.
        if (!File.Exists(current) && File.Exists(backup))
        {
            File.Move(backup, current);
            LauncherLog.Add($"launcher update cut short: {backup} put back as {current}");
            told = $"The last update of the launcher was cut short; the launcher before it is back as {Path.GetFileName(current)}.";
        }
        // Staged + ".part" is both the plain download's working file and the file a zip is
        // unpacked into.
        foreach (var leftover in new[] { Staged(current), Staged(current) + ".part", Staged(current) + ".zip.part" })
        {
            if (File.Exists(leftover))
            {
                File.Delete(leftover);
                LauncherLog.Add($"launcher update cut short: deleted {leftover}");
                told ??= "The files of an update cut short were removed.";
            }
        }
        return told;
    }

    /// <summary>
    /// Whether a path names a leftover another copy made of itself - the `.old` a swap parks the copy it
    /// replaced beside the new one, the `.new` a relauncher builds it in - and the path of the copy those
    /// beside. Null for everything else.
    /// </summary>
    public static string? LeftoverOf(string file)
    {
        // Case-insensitive: "Launcher.exe.OLD" also counts.
        if (!file.EndsWith(".old", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".new", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Both suffixes are four characters, e.g. "Launcher.exe.new" gives "Launcher.exe".
        return file[..^4];
    }

    public static string Staged(string current) => current + ".new";
    public static string Backup(string current) => current + ".old";

    /// <summary>
    /// Fetch a release's launcher next to the running copy, verify it against the digest its release
    /// manifest names and keep it only when that matches - the working file is deleted on every other
    /// path, whatever goes wrong, and the verified file is left at its destination even if the caller
    /// is gone by then: a finished download stays, for the later run.
    /// </summary>
    public static async Task<string> DownloadAsync(IFetcher fetcher, FileRef file, string current,
        Action<double>? progress = null, CancellationToken cancel = default, string? zipEntry = null)
    {
        var staged = Staged(current);
        // The zip download uses its own name, so the file unpacked into staged + ".part" never
        // overwrites the archive being read.
        var part = staged + (zipEntry is null ? ".part" : ".zip.part");
        try
        {
            using (var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await fetcher.DownloadAsync(file.Url, to, have =>
                {
                    // Stops as soon as more arrives than declared, before an oversized body is
                    // written out whole.
                    if (have > file.Size)
                    {
                        throw new InvalidDataException("The new launcher is larger than its release says.");
                    }
                    // A zero size reports the download done rather than dividing by zero.
                    progress?.Invoke(file.Size == 0 ? 1 : (double)have / file.Size);
                }, cancel).ConfigureAwait(false);
                // Flushed to disk before the file is checked and moved, so a crash cannot leave a
                // short file under the staged name.
                to.Flush(true);
            }
            // Size and SHA-256 are checked on the file as read back from disk, not on what was
            // received.
            using (var written = File.OpenRead(part))
            {
                if (written.Length != file.Size)
                {
                    throw new InvalidDataException("The new launcher is not the size its release says.");
                }
                if (Convert.ToHexStringLower(await SHA256.HashDataAsync(written, cancel).ConfigureAwait(false)) != file.Sha256)
                {
                    throw new InvalidDataException("The new launcher is not the file its release names (SHA-256).");
                }
            }
            if (zipEntry is not null)
            {
                var unpacked = staged + ".part";
                try
                {
                    Unzip(part, zipEntry, unpacked);
                    File.Move(unpacked, staged, overwrite: true);
                }
                finally
                {
                    // File.Delete does nothing for a missing file, so after a successful move this
                    // is a no-op.
                    File.Delete(unpacked);
                }
                return staged;
            }
            // Mode 0755: readable by all, writable by the owner, executable by all.
            if (!OperatingSystem.IsWindows())
            {
                // Made executable before it is moved into place.
                File.SetUnixFileMode(part, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            File.Move(part, staged, overwrite: true);
            return staged;
        }
        finally
        {
            // After a successful move the part is gone and this does nothing; on any failure it
            // removes the partial file.
            File.Delete(part);
        }
    }

    private static void Unzip(string zip, string entry, string to)
    {
        using var archive = ZipFile.OpenRead(zip);
        // The entry name must match exactly, case included.
        var e = archive.Entries.FirstOrDefault(x => x.FullName == entry) ?? throw new InvalidDataException($"The portable launcher's zip has no {entry}.");
        // Bounded, whatever the entry says about itself: no launcher executable is bigger than this.
        if (e.Length > 1L << 30) throw new InvalidDataException($"The portable launcher's {entry} is larger than any launcher.");
        using (var from = e.Open())
        using (var dest = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            from.CopyTo(dest);
            dest.Flush(true);
        }
        // Catches a stream that ends before the length the entry declares.
        if (new FileInfo(to).Length != e.Length)
        {
            throw new InvalidDataException($"The portable launcher's {entry} did not unpack whole.");
        }
    }

    /// <summary>
    /// Whether a downloaded launcher is one this platform can run at all: it starts, answers with its own
    /// check line and exits cleanly, all inside the time limit, with no window to show.
    /// </summary>
    public static async Task<bool> SelfCheckAsync(string staged, string tag, TimeSpan timeout)
    {
        // All three streams are redirected, so the child shares no console with the launcher.
        var start = new System.Diagnostics.ProcessStartInfo(staged, CheckArgument)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        // One token bounds the wait and both reads together; when the limit passes they throw, the
        // copy is ended and the check answers false.
        using var source = new CancellationTokenSource(timeout);
        try
        {
            using var process = System.Diagnostics.Process.Start(start)!;
            // A copy still running when the limit passes is ended, not left behind.
            using var end = source.Token.Register(() =>
            {
                try { process.Kill(true); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            });
            // Both reads start before the wait, so a full output pipe cannot stall the child short
            // of exiting.
            var read = process.StandardOutput.ReadToEndAsync(source.Token);
            var error = process.StandardError.ReadToEndAsync(source.Token);
            await process.WaitForExitAsync(source.Token).ConfigureAwait(false);
            await read.ConfigureAwait(false);
            await error.ConfigureAwait(false);
            // A pass needs exit code 0 and one output line that, trimmed, equals the check line
            // exactly.
            return process.ExitCode == 0 && (await read.ConfigureAwait(false)).Split(['\r', '\n']).Any(l => l.Trim() == CheckLine(tag));
        }
        catch (Exception e) when (LauncherLog.Fails(e))
        {
            return false;
        }
    }

    /// <summary>
    /// Put a verified launcher in place of the running one. On Linux the running file is copied aside and
    /// then replaced, so its path never names nothing; on Windows, where it is locked, it is renamed aside.
    /// The copy it replaces stays as `current.old`, recovered from by the next launcher that starts.
    /// </summary>
    public static void Swap(string current, string staged, Platform platform)
    {
        var backup = Backup(current);
        void Swapped() => LauncherLog.Add($"launcher update: the new launcher put in place at {current}, the one before kept as {backup}");
        // Linux: the copy goes to a .part first, so the .old is always either whole or the one
        // before. The move replaces the current file's name, while the running process keeps the
        // file it opened.
        if (platform == Platform.Linux)
        {
            // Copy rather than move first, so the player's launcher path never names nothing in between.
            File.Copy(current, backup + ".part", overwrite: true);
            File.Move(backup + ".part", backup, overwrite: true);
            File.Move(staged, current, overwrite: true);
            Swapped();
            return;
        }
        // Windows: the running copy's executable is locked against deletion and overwriting, but renaming
        // it works (its file content stays mapped), and the new file is then free to take its place.
        File.Move(current, backup, overwrite: true);
        try
        {
            File.Move(staged, current);
        }
        catch (Exception e) when (!File.Exists(current))
        {
            File.Move(backup, current);
            LauncherLog.Add($"launcher update: the new launcher could not take the place of {current} ({e.GetType().Name}: {e.Message}); the one before is back");
            throw;
        }
        Swapped();
    }

    /// <summary>
    /// Put back the launcher a swap set aside as `current.old`, keeping the one it replaced as
    /// `current.rolledback` - so the player can go back to the one before when the one they see is worse,
    /// without losing it. False when there is nothing set aside: no update has gone through here yet, or
    /// the `.old` was already taken.
    /// </summary>
    public static bool Rollback(string current, Platform platform)
    {
        var backup = Backup(current);
        if (!File.Exists(backup))
        {
            return false;
        }
        // An earlier .rolledback is overwritten.
        var stepped = current + ".rolledback";
        if (platform == Platform.Linux)
        {
            // Copied aside rather than moved, as in a forward swap, so the current path always
            // names a launcher.
            File.Copy(current, stepped, overwrite: true);
            File.Move(backup, current, overwrite: true);
            LauncherLog.Add($"launcher rollback: {backup} put back as {current}, the one it replaced kept as {stepped}");
            return true;
        }
        // Windows: the running executable can be renamed but not overwritten.
        File.Move(current, stepped, overwrite: true);
        try
        {
            File.Move(backup, current);
        }
        catch (Exception) when (!File.Exists(current))
        {
            // The same risk a forward swap names: put the one stepped off back before failing.
            File.Move(stepped, current);
            throw;
        }
        LauncherLog.Add($"launcher rollback: {backup} put back as {current}, the one it replaced kept as {stepped}");
        return true;
    }
}
