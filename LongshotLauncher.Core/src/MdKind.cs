namespace LongshotLauncher.Core;

public enum MdKind
{
    /// <summary>
    /// Heading is the zero value, so a default MdKind reads as Heading.
    /// </summary>
    Heading,
    Paragraph,
    Item,
    Code,
    Rule,
}
