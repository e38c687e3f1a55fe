using System.Collections.Generic;

namespace LongshotLauncher.Core;

/// <summary>The user's part of the registry.</summary>
public interface IUserRegistry
{
    /// <summary>
    /// Values are plain objects; nothing here fixes a type per name.
    /// </summary>
    IReadOnlyDictionary<string, object>? Read(string key);

    void Write(string key, IReadOnlyDictionary<string, object> values);

    void Delete(string key);
}
