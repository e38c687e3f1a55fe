using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher;

/// <summary>
/// The launcher's one window: it shows <see cref="MainViewModel"/>'s page, modal, toast and wizard
/// steps under its own title bar, hands dropped files to the page, and is the view models'
/// <see cref="IWindowHost"/> for pickers, the clipboard and opening folders and addresses.
/// </summary>
public sealed partial class MainWindow : Window, IWindowHost
{
    public MainWindow()
    {
        InitializeComponent();
        AddHandler(DragDrop.DragEnterEvent, DragOver);
        AddHandler(DragDrop.DragOverEvent, DragOver);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => { if (Main is { } main) main.Dropping = false; });
        AddHandler(DragDrop.DropEvent, Dropped);
        // Back in the window, the list is re-read if a build's folder went meanwhile.
        Activated += (_, _) => Main?.HomeAgain();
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

    /// <summary>The picker's file type: the patterns, shown under the name given.</summary>
    private static FilePickerFileType Filter(string name, string[] patterns) => new(name) { Patterns = patterns };
}
