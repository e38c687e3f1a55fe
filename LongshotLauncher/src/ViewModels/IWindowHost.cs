namespace LongshotLauncher.ViewModels;

/// <summary>
/// What the view models ask of the window they are shown in: its own buttons, the system's pickers, the clipboard,
/// and opening a folder or a web page. The window sets itself as <see cref="MainViewModel.Host"/>.
/// </summary>
public interface IWindowHost
{
    void Minimize();

    void Close();

    /// <summary>Opens a folder in the file manager, or an address in the browser.</summary>
    void Open(string pathOrUrl);

    Task CopyAsync(string text);

    /// <summary>A folder the user picks, or null when they cancel.</summary>
    Task<string?> PickFolderAsync(string title, string? start = null);

    /// <summary>One file matching the patterns, or null when the user cancels.</summary>
    Task<string?> PickFileAsync(string title, params string[] patterns);

    /// <summary>Files matching the patterns, shown under the filter's name; none when the user cancels.</summary>
    Task<IReadOnlyList<string>> PickFilesAsync(string title, string filter, params string[] patterns);

    /// <summary>Where to save a new file, suggesting its name, or null when the user cancels.</summary>
    Task<string?> PickSaveFileAsync(string title, string name, string[] patterns);
}
