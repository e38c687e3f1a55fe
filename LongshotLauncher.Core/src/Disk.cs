using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace LongshotLauncher.Core;

/// <summary>
/// Drives, free space and sizes on disk: what the launcher must know before it writes tens of gigabytes, and what it
/// tells the player deleting would give back.
/// </summary>
public static class Disk
{
    /// <summary>One kind of file the builder keeps in the work folder, in the folder named, relative to it.
    /// <see cref="Name"/> and <see cref="About"/> are English, translated where shown.</summary>
    public sealed record WorkGroup(string Name, string About, string Folder);

    /// <summary>
    /// What the builder keeps in the work folder, named by the build stage that makes it. Only these folders are
    /// measured and freed, never the rest of the work folder: the player may have chosen a folder of his own for it.
    /// </summary>
    public static readonly IReadOnlyList<WorkGroup> WorkGroups =
    [
        new(Tr.N("Read game files"), Tr.N("Longshot as read from your game files, so a build from the same file does not read it again."), "read"),
        new(Tr.N("Translation store"), Tr.N("The game's code as each version's tools translated it, so a rebuild or going back does not translate it again."), "lift"),
        new(Tr.N("Compile store"), Tr.N("Compiled code, reused by every build that compiles the same code."), "compile"),
    ];

    /// <summary>The bytes each of <see cref="WorkGroups"/> takes in the work folder, in the same order.</summary>
    public static IReadOnlyList<long> GroupBytes(string work) =>
        [.. WorkGroups.Select(g => FilesIn(Path.Combine(work, g.Folder)).Sum(file => file.Length))];

    /// <summary>The bytes the work folder holds that <see cref="FreeWork"/> would free.</summary>
    public static long WorkBytes(string work) => GroupBytes(work).Sum();

    /// <summary>Deletes what the builder keeps in the work folder; the next build makes it again.</summary>
    /// <exception cref="IOException">A file is in use or could not be deleted; what went before it is gone.</exception>
    public static void FreeWork(string work)
    {
        foreach (WorkGroup group in WorkGroups)
        {
            Toolchains.DeleteTree(Path.Combine(work, group.Folder));
        }
    }

    /// <summary>One folder's size: every file once (<see cref="Bytes"/>); only what no folder before it in the same
    /// measurement holds too, so the figures add up to what the folders take together (<see cref="Counted"/>); and
    /// only the files no other folder has a link to, which is what deleting it gives back (<see cref="Frees"/>).</summary>
    public sealed record FolderSize(long Bytes, long Counted, long Frees);

    /// <summary>The sizes of the folders, in their order. Links to other folders are not followed, and a file
    /// linked under several names counts once. A folder that cannot be read measures what could be.</summary>
    public static IReadOnlyList<FolderSize> Measure(IReadOnlyList<string> folders)
    {
        var seen = new HashSet<(ulong Device, ulong File)>();
        var sizes = new List<FolderSize>();
        // A file whose identity cannot be read gets a key of its own, so it counts as unshared.
        ulong unknown = 0;
        foreach (string folder in folders)
        {
            var here = new Dictionary<(ulong Device, ulong File), (long Size, uint Links, int Found)>();
            foreach (FileInfo file in FilesIn(folder))
            {
                var (key, links) = Identity(file.FullName) is { } id ? ((id.Device, id.File), id.Links) : ((ulong.MaxValue, unknown++), 1u);
                here[key] = here.TryGetValue(key, out var had) ? had with { Found = had.Found + 1 } : (file.Length, links, 1);
            }

            sizes.Add(new FolderSize(
                here.Values.Sum(f => f.Size),
                here.Where(f => seen.Add(f.Key)).Sum(f => f.Value.Size),
                here.Values.Where(f => f.Found >= f.Links).Sum(f => f.Size)));
        }
        return sizes;
    }

    /// <summary>
    /// The drive a path is on, as the player knows it: "C:" on Windows, elsewhere the mount point the path lies under
    /// ("/", "/home", "/mnt/games"). Two paths on one drive give the same name. A path that cannot be read comes back
    /// as it is.
    /// </summary>
    public static string DriveName(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            if (OperatingSystem.IsWindows())
            {
                // "C:\" gives "C:", a share's "\\server\share" stays as it is.
                return (Path.GetPathRoot(full) ?? full).TrimEnd('\\', '/');
            }

            // The deepest mount point the path lies in is its drive.
            return DriveInfo.GetDrives().Select(d => d.Name)
                .Where(m => m == "/" || full == m.TrimEnd('/') || full.StartsWith(m.TrimEnd('/') + "/", StringComparison.Ordinal))
                .MaxBy(m => m.Length) ?? "/";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return path;
        }
    }

    /// <summary>The bytes free to this user on the drive a path is on; the path need not exist yet. Null when it
    /// cannot be told.</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            // The nearest folder that is there stands for the path, which a build is still to make.
            string? at = Path.GetFullPath(path);
            while (at is not null && !Directory.Exists(at))
            {
                at = Path.GetDirectoryName(at);
            }

            if (at is null)
            {
                return null;
            }

            // Windows wants the drive's root; elsewhere the folder itself is asked, so a mount under it counts.
            return new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(at)! : at).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The outermost folder above <paramref name="folder"/> that cannot be listed, or null when every one can. Windows
    /// refuses programs a look inside some folders (a user's Cookies, say), and tools started below one fail
    /// strangely. <paramref name="listable"/> asks about one folder; by default it is tried.
    /// </summary>
    public static string? Unlistable(string folder, Func<string, bool>? listable = null)
    {
        listable ??= Listable;
        string? found = null;
        try
        {
            for (string? d = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
            {
                if (!listable(d))
                {
                    found = d;
                }
            }
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }
        return found;
    }

    /// <summary>Whether a folder lets its entries be read; one that is not there is not refused.</summary>
    private static bool Listable(string folder)
    {
        try
        {
            using IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>Every file under a folder, links neither counted nor followed; a folder that cannot be read is
    /// passed over.</summary>
    internal static IEnumerable<FileInfo> FilesIn(string folder)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(folder));
        while (pending.Count > 0)
        {
            FileSystemInfo[] entries;
            try
            {
                DirectoryInfo next = pending.Pop();
                // A link given as the folder itself is not followed either.
                if (!next.Exists || IsLink(next))
                {
                    continue;
                }

                entries = next.GetFileSystemInfos();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (FileSystemInfo entry in entries)
            {
                if (IsLink(entry))
                {
                    continue;
                }

                if (entry is DirectoryInfo d)
                {
                    pending.Push(d);
                }
                else if (entry is FileInfo f)
                {
                    yield return f;
                }
            }
        }
    }

    /// <summary>Whether an entry is a link or junction. Only a reparse point is asked, so plain files cost nothing;
    /// one that cannot be asked counts as a link and is left alone.</summary>
    private static bool IsLink(FileSystemInfo entry)
    {
        try
        {
            return (entry.Attributes & FileAttributes.ReparsePoint) != 0 && entry.LinkTarget is not null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>The identity of a file (its device and its number there) and how many names it has, or null where
    /// that cannot be read.</summary>
    private static (ulong Device, ulong File, uint Links)? Identity(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return WindowsIdentity(path);
            }

            if (OperatingSystem.IsLinux())
            {
                return LinuxIdentity(path);
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return null;
    }

    private const int AtFdCwd = -100, AtSymlinkNoFollow = 0x100;
    private const uint StatxNlink = 0x4, StatxIno = 0x100;

    /// <summary>statx(2): its struct has one layout on every architecture, unlike stat's, so it can be read as
    /// bytes: nlink at 16, ino at 32, the device's major and minor at 136 and 140.</summary>
    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int StatX(int dirfd, string path, int flags, uint mask, byte[] buffer);

    private static (ulong, ulong, uint)? LinuxIdentity(string path)
    {
        var buffer = new byte[256];
        if (StatX(AtFdCwd, path, AtSymlinkNoFollow, StatxNlink | StatxIno, buffer) != 0
            || (BitConverter.ToUInt32(buffer, 0) & (StatxNlink | StatxIno)) != (StatxNlink | StatxIno))
        {
            return null;
        }

        ulong device = ((ulong)BitConverter.ToUInt32(buffer, 136) << 32) | BitConverter.ToUInt32(buffer, 140);
        return (device, BitConverter.ToUInt64(buffer, 32), BitConverter.ToUInt32(buffer, 16));
    }

    /// <summary>What GetFileInformationByHandle fills in; the times are left as pairs of halves.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint Attributes;
        public uint Created1, Created2, Accessed1, Accessed2, Written1, Written2;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    [SupportedOSPlatform("windows")]
    private static (ulong, ulong, uint)? WindowsIdentity(string path)
    {
        // Attributes only (FILE_READ_ATTRIBUTES), shared every way, so a file the game holds open can be asked too;
        // OPEN_EXISTING, and a reparse point opened as itself.
        using SafeFileHandle file = CreateFile(path, 0x80, 0x7, 0, 3, 0x02000000 | 0x00200000, 0);
        if (file.IsInvalid || !GetFileInformationByHandle(file, out FileInformation info))
        {
            return null;
        }

        return (info.VolumeSerial, ((ulong)info.IndexHigh << 32) | info.IndexLow, info.Links);
    }
}
