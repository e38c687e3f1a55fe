// Stands in for HKEY_CURRENT_USER, which the launcher's UserRegistry reaches on Windows only: an in-memory
// IUserRegistry that keeps keys and values the way the registry does (names matched ignoring case, a write adds to
// a key's values and leaves the others, a delete takes the key with everything under it, a missing key reads as
// null), so Installer and DriverSettings run here as they run against the real one.
using LongshotLauncher.Core;

namespace LongshotLauncher.Stubs;

/// <summary>The user's registry, in memory.</summary>
public sealed class MemoryRegistry : IUserRegistry
{
    private readonly Dictionary<string, Dictionary<string, object>> keys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The keys there are now, as their paths under HKCU.</summary>
    public IReadOnlyCollection<string> Keys => keys.Keys;

    public IReadOnlyDictionary<string, object>? Read(string key) =>
        keys.TryGetValue(Trim(key), out var values) ? new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase) : null;

    public void Write(string key, IReadOnlyDictionary<string, object> values)
    {
        var name = Trim(key);
        if (!keys.TryGetValue(name, out var open)) keys[name] = open = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (value, data) in values) open[value] = data;
    }

    public void Delete(string key)
    {
        var name = Trim(key);
        foreach (var gone in keys.Keys.Where(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)
            || k.StartsWith(name + @"\", StringComparison.OrdinalIgnoreCase)).ToList())
            keys.Remove(gone);
    }

    /// <summary>The registry takes <c>A\B\</c> for <c>A\B</c>.</summary>
    private static string Trim(string key) => key.TrimEnd('\\');
}
