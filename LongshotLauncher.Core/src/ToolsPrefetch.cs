namespace LongshotLauncher.Core;

using System.Threading;

/// <summary>
/// Fetches toolchains in the background, one at a time and one fetch per tag, so a launch can pick up a download
/// that is already under way.
/// </summary>
public sealed class ToolsPrefetch
{
    /// <summary>
    /// One fetch of one tag's toolchain and the watchers of its progress.
    /// </summary>
    public sealed class Fetch
    {
        readonly CancellationTokenSource cancel;
        Action<ToolsDownloadProgress>? watchers;
        readonly object gate = new();
        /// <summary>The latest progress reported; a new watcher is handed it at once.</summary>
        public ToolsDownloadProgress Last { get; private set; } = new(0, 0);

        internal Fetch(string tag, bool early, CancellationToken stop)
        {
            Tag = tag;
            Early = early;
            // Linked to the prefetcher's stop token, so stopping it cancels every fetch while
            // Cancel reaches only this one.
            cancel = CancellationTokenSource.CreateLinkedTokenSource(stop);
        }

        public string Tag { get; }
        /// <summary>Started as an early guess; an ordinary request for another tag cancels it while it runs,
        /// unless an ordinary request for its own tag has taken it over.</summary>
        public bool Early { get; }
        internal bool TakenOver { get; set; }
        /// <summary>
        /// Set in Get under the gate before the fetch is stored, so readers holding the gate always
        /// see it.
        /// </summary>
        public Task<Toolchain> Task { get; internal set; }
        internal CancellationToken Token => cancel.Token;
        /// <summary>Whether any progress with a known size has been reported.</summary>
        public bool Downloaded { get; private set; }

        /// <summary>Cancels this fetch; does nothing once the source is disposed.</summary>
        public void Cancel() { try { cancel.Cancel(); } catch (ObjectDisposedException) { } }

        /// <summary>Lets go of the source, and its hold on the prefetcher's stop token, once the fetch has ended.</summary>
        internal void Ended() => cancel.Dispose();

        /// <summary>
        /// Subscribes to progress, reports the latest at once, and returns a handle that unsubscribes once.
        /// </summary>
        public IDisposable Watch(Action<ToolsDownloadProgress> on)
        {
            ToolsDownloadProgress last;
            // The watcher is called outside the gate, so its work never holds up Report or other
            // subscriptions.
            lock (gate) { watchers += on; last = Last; }
            on(last);
            return new Unwatch(() => { lock (gate) watchers -= on; });
        }

        internal void Report(ToolsDownloadProgress p)
        {
            Action<ToolsDownloadProgress>? on;
            // Delegates are immutable, so this copy is called as taken; a watcher removed
            // meanwhile may still get this report.
            lock (gate) { Last = p; if (p.Total > 0) Downloaded = true; on = watchers; }
            on?.Invoke(p);
        }

        sealed class Unwatch : IDisposable
        {
            readonly Action undo;
            int done;

            public Unwatch(Action undo) { this.undo = undo; }

            /// <summary>
            /// Only the first Dispose unsubscribes; a second -= would remove another subscription
            /// of the same handler.
            /// </summary>
            public void Dispose() { if (Interlocked.Exchange(ref done, 1) == 0) undo(); }
        }
    }

    readonly Func<string, Action<ToolsDownloadProgress>, CancellationToken, Task<Toolchain>> fetch;
    readonly CancellationToken stop;
    int running;
    readonly object gate = new();
    readonly Dictionary<string, Fetch> fetches = new(StringComparer.Ordinal);
    readonly SemaphoreSlim one = new(1, 1);

    /// <summary>
    /// <paramref name="fetch"/> is the whole job: resolve the build, take its toolchain, install it, report how far in
    /// it is.
    /// </summary>
    public ToolsPrefetch(Func<string, Action<ToolsDownloadProgress>, CancellationToken, Task<Toolchain>> fetch, CancellationToken stop = default)
    {
        this.fetch = fetch;
        this.stop = stop;
    }

    /// <summary>Raised when the last running fetch ends.</summary>
    public event Action? Idle;

    /// <summary>
    /// Returns the fetch for a tag, starting one unless there is one that has not failed or been cancelled. An
    /// ordinary request cancels the running early fetches of other tags.
    /// </summary>
    public Fetch Get(string tag, bool early = false)
    {
        Fetch mine;
        List<Fetch> stepping;
        lock (gate)
        {
            // Gathered under the gate but cancelled after leaving it, since Cancel runs registered
            // callbacks synchronously.
            stepping = early ? [] : fetches.Values.Where(x => x.Early && !x.TakenOver && x.Tag != tag && !x.Task.IsCompleted).ToList();
            if (fetches.TryGetValue(tag, out var have) && !have.Task.IsFaulted && !have.Task.IsCanceled) { mine = have; have.TakenOver |= !early; }
            else
            {
                mine = new Fetch(tag, early, stop);
                // Counted before the task starts, so the decrement in RunAsync never comes first.
                ++running;
                // Task.Run keeps the fetch's synchronous start off the caller's thread and out of
                // the gate.
                mine.Task = Task.Run(() => RunAsync(mine));
                fetches[tag] = mine;
            }
        }
        foreach (var f in stepping) f.Cancel();

        return mine;
    }

    async Task<Toolchain> RunAsync(Fetch f)
    {
        try
        {
            // A fetch cancelled while queued throws here without taking the slot, so Release sits
            // in the inner try and runs only after a successful wait.
            await one.WaitAsync(f.Token).ConfigureAwait(false);
            try { return await fetch(f.Tag, f.Report, f.Token).ConfigureAwait(false); }
            finally { one.Release(); }
        }
        finally
        {
            bool last;
            // Runs on success, failure and cancellation alike; Idle is raised outside the gate.
            f.Ended();
            lock (gate) last = --running == 0;
            if (last) Idle?.Invoke();
        }
    }

    public bool Busy { get { lock (gate) return running > 0; } }

    /// <summary>Tags of every fetch that has not failed or been cancelled, in no particular order.</summary>
    public IReadOnlyList<string> Tags { get { lock (gate) return fetches.Values.Where(f => !f.Task.IsFaulted && !f.Task.IsCanceled).Select(f => f.Tag).ToList(); } }

    /// <summary>
    /// The tag a launch is likely to want first: the default channel's newest when no build is installed, otherwise
    /// the update for the default build (or the first) when updates are on; null if there is none or it is installed.
    /// </summary>
    public static string? Likely(IReadOnlyList<BuildEntry> builds, string? newestOfDefaultChannel, Func<BuildEntry, string?> updateFor, Func<string, bool> installed, bool updates)
    {
        string? candidate = builds.Count == 0 ? newestOfDefaultChannel : updates ? updateFor(builds.FirstOrDefault(b => b.Default) ?? builds[0]) : null;
        return candidate is null || installed(candidate) ? null : candidate;
    }

    /// <summary>
    /// Prefetching is on unless the environment switch is set to 1.
    /// </summary>
    public static bool EnabledBy(Func<string, string?> env) => env("LONGSHOT_LAUNCHER_NO_PREFETCH") != "1";
}

/// <summary>
/// Progress of a toolchain download: the fraction done and the total size, where a total of zero means unknown.
/// </summary>
public sealed record ToolsDownloadProgress(double Fraction, long Total);
