using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace LongshotLauncher.Core;

/// <summary>
/// The toolchains installed under the launcher's toolchains folder, one folder per tag. Every install is put
/// together in a scratch folder beside them and moved into place whole, so a half-done install is never found.
/// </summary>
public sealed class Toolchains(string root, IFetcher fetcher)
{
    /// <summary>The folder the toolchains are in.</summary>
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>What the tools are downloaded through; a pull request's source comes through it too.</summary>
    public IFetcher Fetcher { get; } = fetcher;

    /// <summary>
    /// The toolchain installed for a tag, or null. The family is read off the folder: the builder's executable
    /// marks the Windows tools, anything else is an unpacked builder image.
    /// </summary>
    public Toolchain? Find(string tag)
    {
        if (!Versions.IsTagName(tag)) return null;
        var folder = Path.Combine(Root, tag);
        if (!Directory.Exists(folder)) return null;
        return File.Exists(Path.Combine(folder, ToolsLock.Run))
            ? new Toolchain(tag, folder, ListKind.Setup, ToolsLock.Run)
            : new Toolchain(tag, folder, ListKind.Linux, null);
    }

    /// <summary>Whether a tag's toolchain is installed: what a prefetch need not fetch.</summary>
    public bool IsInstalled(string tag) => Find(tag) is not null;

    /// <summary>
    /// Installs the Linux builder image: downloaded and checked against its release, then unpacked by
    /// <paramref name="extract"/>(image, folder), which leaves the image's root (usr/…) in folder. Without one the
    /// image unpacks itself, as AppImages do with --appimage-extract.
    /// </summary>
    public async Task<Toolchain> InstallAppImageAsync(string tag, FileRef image,
        Func<string, string, CancellationToken, Task>? extract, Action<ToolsDownloadProgress> progress,
        CancellationToken cancel)
    {
        var scratch = Scratch(tag);
        try
        {
            var file = Path.Combine(scratch, "builder.AppImage");
            // The download fills nine tenths of the way; the unpacking is the rest.
            await DownloadAsync(image.Url, [], image.Sha256, image.Size, file,
                have => progress(new(image.Size == 0 ? 1 : 0.9 * have / image.Size, image.Size)), cancel).ConfigureAwait(false);
            var unpacked = Path.Combine(scratch, "squashfs-root");
            await (extract ?? ExtractAsync)(file, unpacked, cancel).ConfigureAwait(false);
            var chain = Place(tag, unpacked);
            progress(new(1, image.Size));
            return chain;
        }
        finally { DeleteTree(scratch); }
    }

    /// <summary>
    /// An AppImage's own unpacking: run with --appimage-extract in the folder above <paramref name="into"/>, it
    /// writes squashfs-root (<paramref name="into"/>) there.
    /// </summary>
    static async Task ExtractAsync(string image, string into, CancellationToken cancel)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(image, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var above = Path.GetDirectoryName(into)!;
        var start = new ProcessStartInfo(image) { WorkingDirectory = above, CreateNoWindow = true };
        start.ArgumentList.Add("--appimage-extract");
        var last = "";
        // It names every file it writes; only the last word on standard error is worth keeping.
        var code = await MakeGameRun.RunAsync(start, _ => { }, l => { if (!string.IsNullOrWhiteSpace(l)) last = l; }, cancel).ConfigureAwait(false);
        var made = Path.Combine(above, "squashfs-root");
        if (code != 0 || !Directory.Exists(made))
            throw new IOException(Tr.F("The build tools could not be unpacked (exit code {0}): {1}", code, last));
    }

    /// <summary>
    /// Installs the Windows tools from their list: each part downloaded (its mirrors tried in turn), checked
    /// against its size and SHA-256, and put in place. A part at "." is an archive unpacked at the root; one
    /// with a From takes that file or folder out of its archive as Dest/To; any other is saved as it is at Dest.
    /// </summary>
    public async Task<Toolchain> InstallAsync(PartsList list, Action<ToolsDownloadProgress> progress, CancellationToken cancel)
    {
        var scratch = Scratch(list.Tag);
        try
        {
            var into = Path.Combine(scratch, "root");
            Directory.CreateDirectory(into);
            long total = list.Parts.Sum(p => p.Size), before = 0;
            for (var i = 0; i < list.Parts.Count; i++)
            {
                var part = list.Parts[i];
                var file = Path.Combine(scratch, "part" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var done = before;
                await DownloadAsync(part.Url, part.Mirrors ?? [], part.Sha, part.Size, file,
                    have => progress(new(total == 0 ? 1 : 0.9 * (done + have) / total, total)), cancel).ConfigureAwait(false);
                before += part.Size;
                if (part.From is { } from) Take(file, from, Inside(into, Path.Combine(part.Dest, part.To ?? "")));
                else if (part.Dest == ".") Unzip(file, into);
                else
                {
                    var to = Inside(into, part.Dest);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Move(file, to, overwrite: true);
                }
                File.Delete(file);
            }
            var chain = Place(list.Tag, into);
            progress(new(1, total));
            return chain;
        }
        finally { DeleteTree(scratch); }
    }

    /// <summary>
    /// A pull request's toolchain: a copy of <paramref name="tools"/> (the newest nightly's) with the pull
    /// request's files written over its tools folder, executables marked so where the platform has the mark.
    /// </summary>
    public Toolchain InstallPullRequest(string tag, Toolchain tools, IReadOnlyList<SourceFile> files, Platform platform, CancellationToken cancel)
    {
        var scratch = Scratch(tag);
        try
        {
            var into = Path.Combine(scratch, "root");
            CopyTree(tools.Folder, into, cancel);
            var toolsRoot = (tools with { Folder = into }).ToolsRoot;
            foreach (var f in files)
            {
                cancel.ThrowIfCancellationRequested();
                var to = Inside(toolsRoot, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // The copy may hold a link here: it is replaced, never written through.
                File.Delete(to);
                File.WriteAllBytes(to, f.Bytes);
                if (f.Executable && platform != Platform.Windows && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(to, File.GetUnixFileMode(to) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
            return Place(tag, into);
        }
        finally { DeleteTree(scratch); }
    }

    /// <summary>
    /// Deletes every toolchain whose tag is not kept, and whatever an install cut short left behind. The caller
    /// makes sure no install is running.
    /// </summary>
    public void Prune(IEnumerable<string> keep)
    {
        if (!Directory.Exists(Root)) return;
        var kept = new HashSet<string>(keep, StringComparer.Ordinal);
        foreach (var folder in Directory.EnumerateDirectories(Root))
            if (!kept.Contains(Path.GetFileName(folder)))
                DeleteTree(folder);
    }

    /// <summary>
    /// Deletes a folder and all in it; a missing one is nothing to do. Links are removed, never followed, and
    /// read-only files are made writable first, as Windows will not delete them otherwise.
    /// </summary>
    public static void DeleteTree(string folder)
    {
        var top = new DirectoryInfo(folder);
        if (!top.Exists) return;
        if (top.LinkTarget is not null) { top.Delete(); return; }
        foreach (var entry in top.EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo sub && sub.LinkTarget is null) { DeleteTree(sub.FullName); continue; }
            Writable(entry);
            entry.Delete();
        }
        Writable(top);
        top.Delete();
    }

    static void Writable(FileSystemInfo entry)
    {
        if (OperatingSystem.IsWindows() && entry.Attributes.HasFlag(FileAttributes.ReadOnly)) entry.Attributes &= ~FileAttributes.ReadOnly;
    }

    /// <summary>A fresh scratch folder beside the toolchains, so the finished one moves into place within a volume.</summary>
    string Scratch(string tag)
    {
        if (!Versions.IsTagName(tag)) throw new ArgumentException("Not a version name: " + tag, nameof(tag));
        var scratch = Path.Combine(Root, "~" + tag + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(scratch);
        return scratch;
    }

    /// <summary>Moves a finished toolchain into place; when another install got there first, that one stands.</summary>
    Toolchain Place(string tag, string from)
    {
        var to = Path.Combine(Root, tag);
        if (!Directory.Exists(to)) Directory.Move(from, to);
        return Find(tag)!;
    }

    /// <summary>Downloads one file into <paramref name="to"/>, from its address or else its mirrors, checked against its size and SHA-256.</summary>
    async Task DownloadAsync(string url, IReadOnlyList<string> mirrors, string sha256, long size, string to, Action<long> progress, CancellationToken cancel)
    {
        Exception? failed = null;
        foreach (var from in mirrors.Prepend(url))
        {
            try
            {
                await using (var stream = new FileStream(to, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    await Fetcher.DownloadAsync(from, stream, have =>
                    {
                        // Stops as soon as more arrives than the list says, not after.
                        if (have > size) throw new InvalidDataException(Tr.F("{0} is larger than expected.", from));
                        progress(have);
                    }, cancel).ConfigureAwait(false);
                    stream.Position = 0;
                    if (stream.Length != size || Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancel).ConfigureAwait(false)) != sha256)
                        throw new InvalidDataException(Tr.F("{0} is not the file its release names (size or SHA-256).", from));
                }
                return;
            }
            catch (Exception e) when (e is FetchException or InvalidDataException) { failed = e; }
        }
        throw failed!;
    }

    /// <summary>A path under <paramref name="root"/> for a relative name, refused when it would lead out of it.</summary>
    static string Inside(string root, string name)
    {
        var full = Path.GetFullPath(Path.Combine(root, name));
        if (!Saves.Inside(root, full))
            throw new InvalidDataException(Tr.F("A tools file would be written outside its folder: {0}", name));
        return full;
    }

    static void Unzip(string zip, string into)
    {
        using var archive = ZipFile.OpenRead(zip);
        foreach (var e in archive.Entries) Extract(e, Inside(into, e.FullName));
    }

    /// <summary>Takes the file <paramref name="from"/>, or the folder of that name with all in it, out of a zip as <paramref name="to"/>.</summary>
    static void Take(string zip, string from, string to)
    {
        using var archive = ZipFile.OpenRead(zip);
        var found = false;
        foreach (var e in archive.Entries)
        {
            var name = e.FullName.Replace('\\', '/');
            if (name == from) { Extract(e, to); found = true; }
            else if (name.StartsWith(from + "/", StringComparison.Ordinal))
            {
                var rest = name[(from.Length + 1)..];
                if (rest.Length == 0) Directory.CreateDirectory(to);
                else Extract(e, Inside(to, rest));
                found = true;
            }
        }
        if (!found) throw new InvalidDataException(Tr.F("The tools archive has no {0}.", from));
    }

    static void Extract(ZipArchiveEntry e, string to)
    {
        // A name ending in a slash is a folder.
        if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\')) { Directory.CreateDirectory(to); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        e.ExtractToFile(to, overwrite: true);
    }

    /// <summary>Copies a toolchain as it is: links stay links, and files keep their modes.</summary>
    static void CopyTree(string from, string to, CancellationToken cancel)
    {
        Directory.CreateDirectory(to);
        foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos())
        {
            cancel.ThrowIfCancellationRequested();
            var target = Path.Combine(to, entry.Name);
            if (entry.LinkTarget is { } link)
            {
                if (entry is DirectoryInfo) Directory.CreateSymbolicLink(target, link);
                else File.CreateSymbolicLink(target, link);
            }
            else if (entry is DirectoryInfo) CopyTree(entry.FullName, target, cancel);
            else File.Copy(entry.FullName, target);
        }
    }
}
