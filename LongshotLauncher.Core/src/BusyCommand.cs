namespace LongshotLauncher.Core;

using System.ComponentModel;
using System.Windows.Input;

/// <summary>
/// A button command that runs one operation at a time. While it runs,
/// IsBusy is true, a second press does nothing, Status says what it is doing,
/// and Fraction shows how far it has got.
/// </summary>
public sealed class BusyCommand
(Func<BusyCommand, CancellationToken, Task> run,
 Func<bool>? can = null, Action<Exception>? failed = null): ICommand, INotifyPropertyChanged
{
    CancellationTokenSource? cancel;
    bool busy, cancellable;
    string? status, problem;
    double? fraction;

    /// <summary>Fires when whether it can run may have changed.</summary>
    public event EventHandler? CanExecuteChanged;
    /// <summary>Tells the window when Status, Fraction or Problem change.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>true while it is running.</summary>
    public bool IsBusy => busy;
    /// <summary>true when it is not running.</summary>
    public bool IsIdle => !busy;
    /// <summary>What it is doing now, null when it has said nothing.</summary>
    public string? Status => status;

    /// <summary>0 to 1, null when unknown.</summary>
    public double? Fraction => fraction;
    /// <summary>true when there is Fraction to draw.</summary>
    public bool HasFraction => fraction != null;
    /// <summary>The fraction to put in a progress bar, 0 when unknown.</summary>
    public double Progress => fraction ?? 0;

    /// <summary>What went wrong last time, null if nothing.</summary>
    public string? Problem => problem;

    /// <summary>true when there is a problem to show.</summary>
    public bool HasProblem => problem != null;

    /// <summary>true while it is running and may be cancelled.</summary>
    public bool CanCancel => busy && cancellable;

    /// <summary>Runs when not busy, and when the caller says it can now.</summary>
    public bool CanExecute(object? parameter) =>
        !busy && (can?.Invoke() ?? true);

    /// <summary>Starts it without waiting for it.</summary>
    public void Execute(object? parameter) => _ = RunAsync();

    /// <summary>Runs it. Returns when it has finished or been cancelled.</summary>
    public async Task<bool> RunAsync()
    {
        // A press while running, or while the caller's check says no, returns false without
        // starting anything.
        if (!CanExecute(null)) return false;
        var source = new CancellationTokenSource();
        cancel = source;
        busy = true;
        cancellable = false;
        // The last run's problem is cleared only when a new run actually starts, so it stays
        // visible until then.
        problem = null;
        // Raised before the worker starts, so the window shows busy and disables the button first.
        Changed();
        try
        {
            await run(this, source.Token);
            return true;
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
            // Only this run's own cancellation ends quietly. An OperationCanceledException from
            // any other token goes to the next catch and is shown as a problem.
            return false;
        }
        catch (Exception e)
        {
            problem = e.Message;
            failed?.Invoke(e);
            return false;
        }
        finally
        {
            busy = false;
            cancellable = false;
            // Status and fraction never outlive a run, whether it succeeded, failed or was
            // cancelled.
            status = null;
            fraction = null;
            // Cleared before the source is disposed, so later code never sees a disposed source.
            cancel = null;
            source.Dispose();
            Changed();
        }
    }

    /// <summary>
    /// Says what it is doing and how far it has got. Does nothing when not running.
    /// </summary>
    public void Report(string? text, double? done = null, bool? canCancel = null)
    {
        // A report that arrives after the run has ended is dropped, so it cannot bring status
        // back.
        if (!busy) return;
        status = text;
        // NaN and infinity become 0, and other values are clamped to 0..1. For example, 1.5
        // becomes 1 and -0.2 becomes 0.
        fraction = done is { } f ? Math.Clamp(double.IsFinite(f) ? f : 0, 0, 1) : null;
        // Null leaves the current setting. Each run starts not cancellable until the worker says
        // otherwise.
        if (canCancel is { } c) cancellable = c;
        Raise(nameof(Status), nameof(Fraction), nameof(HasFraction),
              nameof(Progress), nameof(CanCancel));
    }

    /// <summary>Stops it. The worker ends with OperationCanceledException.</summary>
    public void Cancel()
    {
        if (CanCancel) cancel?.Cancel();
    }

    /// <summary>
    /// Tells the window that every property and whether it can run may have changed.
    /// </summary>
    public void Changed()
    {
        Raise(nameof(IsBusy), nameof(IsIdle), nameof(Status), nameof(Fraction),
              nameof(HasFraction), nameof(Progress), nameof(Problem), nameof(HasProblem),
              nameof(CanCancel));
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    void Raise(params string[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
