// Stands in for the Windows shell's link object, which the launcher's ShellShortcuts reaches on Windows only: an
// in-memory IShortcutMaker that keeps each shortcut made (what it starts, with which arguments and icon, its words
// and its AppUserModelID) under its .lnk path, as the shell would write it, and forgets it when it is removed.
using LongshotLauncher.Core;

namespace LongshotLauncher.Stubs;

/// <summary>One .lnk as the shell would write it.</summary>
public sealed record MemoryShortcut(string Target, string? Arguments, string Icon, string Description, string AppId);

/// <summary>The shell's shortcuts, in memory.</summary>
public sealed class MemoryShortcuts : IShortcutMaker
{
    private readonly Dictionary<string, MemoryShortcut> links = new();

    /// <summary>The shortcuts there are now, by their .lnk path.</summary>
    public IReadOnlyDictionary<string, MemoryShortcut> Links => links;

    /// <summary>How many shortcuts were written, remade ones included.</summary>
    public int Made { get; private set; }

    public void Make(string link, string target, string? arguments, string icon, string description, string appId)
    {
        links[link] = new MemoryShortcut(target, arguments, icon, description, appId);
        Made++;
    }

    /// <summary>A shortcut already gone is not an error, as with the real one.</summary>
    public void Remove(string link) => links.Remove(link);
}
