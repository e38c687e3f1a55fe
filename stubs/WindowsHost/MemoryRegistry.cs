// Stands in for HKEY_CURRENT_USER, which the launcher's UserRegistry reaches on Windows only: an in-memory
// IUserRegistry that keeps keys and values the way the registry does (names matched ignoring case, a write adds to
// a key's values and leaves the others, a delete takes the key, a missing key reads as null), so Installer and
// DriverSettings run here as they run against the real one.
using LongshotLauncher.Core;

namespace LongshotLauncher.Stubs;

/// <summary>The user's registry, in memory.</summary>
public sealed class MemoryRegistry : IUserRegistry
{
    private readonly Dictionary<string, Dictionary<string, object>> keys = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, object>? Read(string key) =>
        keys.TryGetValue(key, out var values) ? new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase) : null;

    public void Write(string key, IReadOnlyDictionary<string, object> values)
    {
        if (!keys.TryGetValue(key, out var open)) keys[key] = open = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (value, data) in values) open[value] = data;
    }

    public void Delete(string key) => keys.Remove(key);
}
