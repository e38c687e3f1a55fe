namespace LongshotLauncher.Core;

/// <summary>
/// Make is given the link first and the target second; arguments may be null, as the launcher's own
/// shortcut passes none.
/// </summary>
public interface IShortcutMaker
{
    void Make(string link, string target, string? arguments, string icon, string description, string appId);

    void Remove(string link);
}
