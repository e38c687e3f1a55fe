using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged {
    /// <summary>
    /// Every live model, weakly: when the language changes, every reading is raised again,
    /// not only the strings that were fixed at construction.
    /// </summary>
    private static readonly List<WeakReference<ViewModelBase>> live = [];
    /// <summary>
    /// Subscribed once for the type; the raise goes through Ui.Post, so handlers run where Post
    /// sends them.
    /// </summary>
    static ViewModelBase() {
        Tr.Changed += () => Ui.Post(() => {
            ViewModelBase?[] all;
            lock (live) {
                // A snapshot taken under the lock and raised outside it, so a handler that makes a
                // new model adds to the list without disturbing this loop.
                all = live.Select(w => w.TryGetTarget(out var m) ? m : null).ToArray();
            }
            // An empty name tells bindings that every property changed.
            foreach (var m in all) m?.Raise("");
        });
    }

    protected ViewModelBase() {
        lock (live) {
            // Prune dead references now and then, so the list does not grow with every
            // model ever made.
            if (live.Count >= 256 && live.Count % 256 == 0)
                live.RemoveAll(w => !w.TryGetTarget(out _));
            live.Add(new WeakReference<ViewModelBase>(this));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void RaiseAll(params string[] names) {
        foreach (var n in names) Raise(n);
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null) {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

public sealed class Command(Action run, Func<bool>? can = null) : ICommand {
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => can?.Invoke() ?? true;
    public void Execute(object? parameter) {
        if (CanExecute(parameter)) run();
    }

    /// <summary>Some can-states are not raised as a property, so nothing asks the button.</summary>
    public void Changed() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
