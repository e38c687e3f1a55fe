namespace LongshotLauncher.Core;

// One thing the editor counts: what it is, where it is, how many the save has of how many,
// and the editor's note on it.
public sealed record SaveEditorEntry(
  string Id, string Label, string Area, int Have, int Of, string Note);

// One area of the game and how much of it the save has.
public sealed record SaveEditorArea(string Area, int Have, int Of)
{
  /// <summary>
  /// With Of at 0, an area counts as complete, and so does one whose Have exceeds Of.
  /// </summary>
  public bool Complete => Have >= Of;
}
