namespace LongshotLauncher.Core;

/// <summary>
/// How the window was started: all of it, or just to start one thing.
///
/// A folder follows --launch, and may follow --play; without either it is the
/// window.
/// </summary>
public sealed record StartRequest(StartKind Kind, string? Folder,
    IReadOnlyList<string> Ignored, string? Problem)
{
    /// <summary>
    /// Reads the arguments. --launch needs a folder, --play may have one;
    /// anything else is kept in Ignored.
    /// </summary>
    public static StartRequest Parse(IReadOnlyList<string> args)
    {
        var kind = StartKind.Window;
        string? folder = null;
        string? problem = null;
        void Want(StartKind k, string? given)
        {
            // Launch and Play do different things; asking for both at once is refused.
            if (kind != StartKind.Window && kind != k) problem ??= "--launch and --play go one at a time.";
            else kind = k;
            folder = given ?? folder;
        }
        var ignored = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            var a = args[i];
            // An argument starting with "--" is never taken as a folder.
            static bool IsFolder(string? arg) => arg != null && !arg.StartsWith("--", StringComparison.Ordinal);
            var next = i + 1 < args.Count ? args[i + 1] : null;
            switch (a)
            {
                case "--launch":
                    // The next argument is not consumed, so "--launch --play" still reads --play.
                    if (!IsFolder(next)) { problem ??= a + " needs a game folder."; continue; }
                    Want(StartKind.Launch, next);
                    i++;
                    continue;
                case "--play":
                    var follows = IsFolder(next);
                    // --play without a folder keeps any folder given earlier.
                    Want(StartKind.Play, follows ? next : null);
                    if (!follows) continue;
                    i++;
                    continue;
                default:
                    // Unknown arguments, including stray folders, are kept in their order.
                    ignored.Add(a);
                    continue;
            }
        }
        return new(kind, folder, ignored, problem);
    }
}
