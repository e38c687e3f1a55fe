using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher;

/// <summary>
/// The launcher's one window: it shows <see cref="MainViewModel"/>'s page, modal, toast and wizard
/// steps under its own title bar, hands dropped files to the page, and is the view models'
/// <see cref="IWindowHost"/> for pickers, the clipboard and opening folders and addresses. It is also driven
/// from a gamepad: on Linux it reads the controllers itself (<see cref="EvdevPads"/>).
/// </summary>
public sealed partial class MainWindow : Window, IWindowHost
{
    public MainWindow() : this(OperatingSystem.IsLinux() ? new EvdevPads(new PadFilter()) : null) { }

    /// <summary>The window, driven also by the controllers <paramref name="pads"/> reads, which it disposes on closing.</summary>
    public MainWindow(IPadSource? pads)
    {
        InitializeComponent();
        AddHandler(DragDrop.DragEnterEvent, DragOver);
        AddHandler(DragDrop.DragOverEvent, DragOver);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => { if (Main is { } main) main.Dropping = false; });
        AddHandler(DragDrop.DropEvent, Dropped);
        // Back in the window, the list is re-read if a build's folder went meanwhile.
        Activated += (_, _) => Main?.HomeAgain();
        if (pads is null) return;

        // Read about 30 times a second. Only the window in front acts: a game reads the same controllers.
        var navigation = new PadNavigation(pads);
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Input, (_, _) =>
        {
            foreach (var action in navigation.Read(Environment.TickCount64))
                if (IsActive) Route(action);
        });
        Closed += (_, _) => { timer.Stop(); pads.Dispose(); };
    }

    private MainViewModel? Main => DataContext as MainViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (Main is { } main) main.Host = this;
    }

    /// <summary>The title bar is drawn here, so dragging it is what moves the window.</summary>
    private void TitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    /// <summary>Files over a page that takes them are shown as a copy, with the drop notice up.</summary>
    private void DragOver(object? sender, DragEventArgs e)
    {
        var takes = Main is { AcceptsDrop: true } && e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = takes ? DragDropEffects.Copy : DragDropEffects.None;
        if (Main is { } main) main.Dropping = takes;
    }

    private void Dropped(object? sender, DragEventArgs e)
    {
        // Only files with a local path can be read; Drop also takes the notice down.
        var paths = (e.DataTransfer.TryGetFiles() ?? []).Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        Main?.Drop(paths);
    }

    public void Minimize() => WindowState = WindowState.Minimized;

    public void Open(string pathOrUrl)
    {
        // A folder opens in the file manager, a file in its program, anything else as an address.
        _ = Directory.Exists(pathOrUrl) ? Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(pathOrUrl))
            : File.Exists(pathOrUrl) ? Launcher.LaunchFileInfoAsync(new FileInfo(pathOrUrl))
            : Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var address) ? Launcher.LaunchUriAsync(address)
            : Task.FromResult(false);
    }

    public Task CopyAsync(string text) => Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;

    public async Task<string?> PickFolderAsync(string title, string? start = null)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = start is null ? null : await StorageProvider.TryGetFolderFromPathAsync(start),
        });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickFileAsync(string title, params string[] patterns)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            FileTypeFilter = [Filter(string.Join(", ", patterns), patterns)],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(string title, string filter, params string[] patterns)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = [Filter(filter, patterns)],
        });
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string?> PickSaveFileAsync(string title, string name, string[] patterns)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = name,
            FileTypeChoices = [Filter(string.Join(", ", patterns), patterns)],
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Does a controller's action. The moves and Accept reach the focused control as the arrow keys, Tab and Enter,
    /// told as coming from a gamepad, so Avalonia moves the focus across the page (XYFocus) where a list or a
    /// drop-down would take the arrows as a change of choice. With a modal open, the first action brings the focus
    /// into it, so nothing behind it is pressed. Back presses the button the modal, or else the page, marks with
    /// <see cref="Controls.Pad"/>.
    /// </summary>
    private void Route(PadAction action)
    {
        var open = Main?.HasModal == true ? modal : page;
        if (action == PadAction.Back)
        {
            if (open.GetVisualDescendants().OfType<Button>()
                    .FirstOrDefault(b => Controls.Pad.GetBack(b) && b.IsEffectivelyVisible && b.IsEffectivelyEnabled) is { } back)
                Send(back, Key.Enter);
            return;
        }

        // With nothing focused yet (a page just opened), or the focus behind an open modal, the action only brings the
        // focus to the modal's or page's top control, so nothing out of sight is pressed.
        var focused = FocusManager?.GetFocusedElement() as Control;
        if (focused is null || open == modal && !modal.IsLogicalAncestorOf(focused))
        {
            open.GetVisualDescendants().OfType<InputElement>().Where(c => c.Focusable && c.IsEffectivelyEnabled && c.IsEffectivelyVisible)
                .MinBy(c => c.TranslatePoint(default, open) is { } at ? (at.Y, at.X) : (double.MaxValue, 0))?.Focus(NavigationMethod.Directional);
            return;
        }

        var (key, modifiers) = action switch
        {
            PadAction.Up => (Key.Up, KeyModifiers.None),
            PadAction.Down => (Key.Down, KeyModifiers.None),
            PadAction.Left => (Key.Left, KeyModifiers.None),
            PadAction.Right => (Key.Right, KeyModifiers.None),
            PadAction.Previous => (Key.Tab, KeyModifiers.Shift),
            PadAction.Next => (Key.Tab, KeyModifiers.None),
            _ => (Key.Enter, KeyModifiers.None),
        };
        Send(focused, key, modifiers);
        // XYFocus looks past a modal to the page under it: a move that left the modal is taken back.
        if (open == modal && FocusManager?.GetFocusedElement() is Control now && !modal.IsLogicalAncestorOf(now))
            focused.Focus(NavigationMethod.Directional);
    }

    private static void Send(Interactive target, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        target.RaiseEvent(new KeyEventArgs { RoutedEvent = KeyDownEvent, Key = key, KeyModifiers = modifiers, KeyDeviceType = KeyDeviceType.Gamepad });

    /// <summary>The picker's file type: the patterns, shown under the name given.</summary>
    private static FilePickerFileType Filter(string name, string[] patterns) => new(name) { Patterns = patterns };
}
