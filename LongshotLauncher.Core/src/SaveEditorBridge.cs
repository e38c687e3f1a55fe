namespace LongshotLauncher.Core;

/// <summary>
/// Where the save editor's tools are: the interpreter, the script it runs, the root they were
/// looked for under, and the game they are for.
/// </summary>
public sealed record SaveEditorTool(string? Python, string? Script, string ToolsRoot, string Game);

/// <summary>What running a <see cref="SaveEditorTool"/> produced.</summary>
public sealed record SaveEditorRun(int Exit, string Output, string Error);

/// <summary>One thing the editor reads off a save.</summary>
public sealed record SaveEditorItem(string Category, string Id, string Label, bool Counted);

/// <summary>A dungeon and how many keys it holds.</summary>
public sealed record SaveEditorKeys(string Dungeon, int Of);
