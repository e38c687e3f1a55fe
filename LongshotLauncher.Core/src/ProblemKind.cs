namespace LongshotLauncher.Core;

public enum ProblemKind
{
    /// <summary>
    /// Unknown is the zero value, so an unset ProblemKind reads as Unknown.
    /// </summary>
    Unknown,
    Antivirus,
    WrongGameVersion,
    IncompleteDump,
    DiskFull,
    BuildMemory,
    NoMeshShaders,
    GpuLost,
    GameCrashed,
    GameRunning,
    BlockedFolder,
}

public enum FixKind
{
    None,
    PickOtherFiles,
    ChooseOtherFolder,
    LowerBuildMemory,
    DriverPage,
    BuildAgain,
}
