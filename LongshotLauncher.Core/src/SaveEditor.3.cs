using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LongshotLauncher.Core;

public enum SaveEditKind
{
    Set,
    Clear,
    Give,
    Start,
    Copy,
}

/// <summary>
/// Starting the editor's process goes through this delegate, which returns its result
/// asynchronously.
/// </summary>
public delegate Task<SaveEditorRun> SaveEditorRunner(ProcessStartInfo start, CancellationToken cancel);

public enum SaveEditorWhy
{
    Ready,
    NoSave,
    NoBuild,
    NoGameFiles,
    NoTools,
    NoEditor,
}

public enum SaveRefusal
{
    Other,
    Running,
    Waiting,
    Exists,
}
