using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LongshotLauncher.Core;

/// <summary>
/// One launcher per home folder.  A second one would write the same builds list, settings and account file
/// the first one does, with neither knowing of the other.
///
/// It is taken once at startup and held until the process ends: on Windows by a named mutex, elsewhere by a
/// lock file inside the folder that no other process may open while this one holds it.
/// </summary>
public sealed class InstanceLock : IDisposable
{
    public const string LockName = "launcher.lock";
    public const string PokeName = "launcher.show";

    private readonly Mutex? mutex;
    private readonly FileStream? file;

    private InstanceLock(Mutex? mutex, FileStream? file)
    {
        this.mutex = mutex;
        this.file = file;
    }

    /// <summary>
    /// Named for the folder, so two roots under test, or a second install, are two names rather than one.
    /// </summary>
    public static string MutexName(string root)
    {
        // Full, trimmed and upper-cased, so "C:\L" and "c:\l\" map to one name, as Windows treats
        // them as one folder.
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant();
        // The hash keeps the folder's separators out of the mutex name. The 32 hex characters used
        // are the first 128 bits.
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(folder)));
        // The Local\ prefix scopes the mutex to the user's session.
        return @"Local\LongshotLauncher-" + hash[..32];
    }

    public static InstanceLock? TryAcquire(string root, Platform platform)
    {
        // The folder has to exist before the lock file can be opened in it.
        Directory.CreateDirectory(root);
        if (platform == Platform.Windows)
        {
            // The mutex is not owned at creation. Ownership comes only from WaitOne.
            Mutex mutex = new(false, MutexName(root));
            try
            {
                // No waiting: a launcher that holds it already is the one to use.
                if (mutex.WaitOne(0))
                {
                    return new InstanceLock(mutex, null);
                }
            }
            catch (AbandonedMutexException)
            {
                // One that ended without letting go does not stop the next.
                return new InstanceLock(mutex, null);
            }
            // Only this handle is closed. The launcher that owns the mutex keeps it.
            mutex.Dispose();
            return null;
        }

        // Held open without sharing: a second launcher cannot open it while this one runs.
        try
        {
            // The stream stays open for the life of the lock. The file is left behind on dispose,
            // and OpenOrCreate reuses it next time.
            return new InstanceLock(null, new FileStream(Path.Combine(root, LockName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// "Show yourself" to the running instance, written as a file beside it.  Best-effort, because the file
    /// only ever says what the second start already meant.
    /// </summary>
    public static void Poke(string root)
    {
        try
        {
            string path = Path.Combine(root, PokeName);
            DateTimeOffset stamp = DateTimeOffset.UtcNow;
            // The time stamp makes each poke's content differ from the last one.
            AtomicFile.Write(path, stamp.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Watches for pokes and runs <paramref name="poked"/> for each one.  A file still there from the last
    /// poke changes or is replaced rather than being created again, so <c>Changed</c> and <c>Renamed</c> are
    /// handled as well as <c>Created</c>.
    /// </summary>
    public static IDisposable Watch(string root, Action poked)
    {
        FileSystemWatcher watcher = new(root, PokeName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
        };
        watcher.Created += (_, _) => poked();
        watcher.Changed += (_, _) => poked();
        // A rename is reported when either the old or the new name matches, so only a rename into
        // the poke name counts.
        watcher.Renamed += (_, e) => { if (e.Name == PokeName) poked(); };
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    public void Dispose()
    {
        if (mutex is not null)
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Only the thread that took it may release it.
            }
            mutex.Dispose();
        }
        file?.Dispose();
    }
}
