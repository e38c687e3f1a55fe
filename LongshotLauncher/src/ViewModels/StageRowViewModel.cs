/*
 * Holds the display data for one stage row: an id, a name, detail and time text, and a state
 * string. The state drives five flags, each true for one of wait, run, done, skip or fail. Any
 * other state value leaves all five flags false. A new row starts as wait with empty texts.
 */
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

public sealed class StageRowViewModel : ViewModelBase
{
    private readonly string name;
    private string detail = "";
    private string time = "";
    private string timeFaint = "";
    private string state = "wait";

    public StageRowViewModel(string id, string name)
    {
        Id = id;
        this.name = name;
    }

    public string Id { get; }

    /// <summary>
    /// Tr.T runs on every read of Name.
    /// </summary>
    public string Name => Tr.T(name);

    public string Detail
    {
        get => detail;
        set => Set(ref detail, value, nameof(Detail));
    }

    public string Time
    {
        get => time;
        set => Set(ref time, value, nameof(Time));
    }

    public string TimeFaint
    {
        get => timeFaint;
        set => Set(ref timeFaint, value, nameof(TimeFaint));
    }

    public string State
    {
        get => state;
        set
        {
            // The flags derive from state, so they are re-raised only when Set returns true.
            if (Set(ref state, value, nameof(State)))
                RaiseAll(new[] { nameof(IsWait), nameof(IsRun), nameof(IsDone), nameof(IsSkip), nameof(IsFail) });
        }
    }

    public bool IsWait => state == "wait";
    public bool IsRun => state == "run";
    public bool IsDone => state == "done";
    public bool IsSkip => state == "skip";
    public bool IsFail => state == "fail";
}
