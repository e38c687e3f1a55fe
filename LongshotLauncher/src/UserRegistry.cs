using System.Runtime.Versioning;
using LongshotLauncher.Core;
using Microsoft.Win32;

namespace LongshotLauncher;

/// <summary>
/// <see cref="IUserRegistry"/> over HKEY_CURRENT_USER: the user's own part, so nothing here asks for an
/// administrator. Keys are paths under HKCU (<c>Software\...</c>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UserRegistry : IUserRegistry
{
    /// <summary>
    /// The key's values by name, ignoring case as the registry does; null when the key is not there at all, which is
    /// how <see cref="Installer.IsRegistered"/> tells an install from none.
    /// </summary>
    public IReadOnlyDictionary<string, object>? Read(string key)
    {
        using var open = Registry.CurrentUser.OpenSubKey(key);
        if (open is null) return null;
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in open.GetValueNames())
        {
            // Read as written: a %VARIABLE% in an expandable string is left for whoever reads it.
            if (open.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is { } value)
                values[name] = value;
        }
        return values;
    }

    /// <summary>
    /// Sets the given values, creating the key if needed. The key's other values stay: a shared key (the GPU
    /// preferences) holds other programs' values too.
    /// </summary>
    public void Write(string key, IReadOnlyDictionary<string, object> values)
    {
        using var open = Registry.CurrentUser.CreateSubKey(key, writable: true);
        // The type follows the value: an int is a DWORD (as Apps & features reads NoModify and EstimatedSize), a
        // string a string.
        foreach (var (name, value) in values) open.SetValue(name, value);
    }

    /// <summary>Deletes the key with everything under it; a key already gone is not an error.</summary>
    public void Delete(string key) => Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
}
