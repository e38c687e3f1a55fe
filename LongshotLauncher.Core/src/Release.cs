using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LongshotLauncher.Core;

/// <summary>
/// One downloadable file: its address, SHA-256 and size.
/// </summary>
public sealed record FileRef(string Url, string Sha256, long Size);

/// <summary>
/// A product published on the Git server: its name, display name, repo
/// and the first major version of its line.
/// </summary>
public sealed record Product(
    string Name,
    string Display,
    string Repo,
    int FirstMajor)
{
    /// <summary>The Git server both products publish on.</summary>
    public const string Server = "https://git.ralvirel.dev";

    /// <summary>
    /// The host here is written out and does not follow Server. For the game this gives
    /// ".../api/v1/repos/RalviRelDev/Longshot".
    /// </summary>
    public string Api => "https://git.ralvirel.dev/api/v1/repos/" + Repo;

    /// <summary>
    /// The game. Its line begins with major version 3.
    /// </summary>
    public static readonly Product Longshot = new("longshot", "Longshot", "RalviRelDev/Longshot", 3);

    /// <summary>The launcher itself.</summary>
    public static readonly Product Launcher = new("launcher", "Longshot Launcher", "RalviRelDev/LongshotLauncher", 1);
}
