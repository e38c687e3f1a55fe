namespace LongshotLauncher.Core;

/// What a toolchain ships.
public sealed record Toolchain(string Tag, string Folder, ListKind Kind, string? Run)
{
    /// tools/ root whichever family.
    public string ToolsRoot => Kind == ListKind.Linux
        ? Path.Combine(Folder, "usr", "share", "longshot")
        : Path.Combine(Folder, Path.GetDirectoryName(Run ?? "LongshotBuilder/x")!.Replace('/', Path.DirectorySeparatorChar), "tools");

    /// <summary>
    /// The same usr/lib/longshot path is used for every family, whatever Kind or Run holds.
    /// </summary>
    public string LibRoot => Path.Combine(Folder, "usr", "lib", "longshot");

    /// The interpreter the family is bound to: one family bundles its own
    /// python3, the other has python.exe in python/.
    public string Python => Kind == ListKind.Linux
        ? Path.Combine(Folder, "usr", "python", "bin", "python3")
        : Path.Combine(ToolsRoot, "python", "python.exe");

    /// <summary>
    /// For the second family this follows Run's folder: with Run null it is
    /// Folder/LongshotBuilder/tools/nx2/make_game.py.
    /// </summary>
    public string MakeGame => Path.Combine(ToolsRoot, "nx2", "make_game.py");
}
