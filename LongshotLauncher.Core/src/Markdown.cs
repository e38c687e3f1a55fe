using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// One block of a patch note: a heading, a bullet or numbered item (with its
/// nesting <see cref="Level"/>), a paragraph, a code block or a rule.
/// Indentation and the list's numbering survive, so the notes read the way
/// their author wrote them.
/// </summary>
public sealed record MdBlock(
    MdKind Kind,
    IReadOnlyList<MdSpan> Spans,
    int Level = 0,
    string? Number = null)
{
    /// <summary>The block's words, without their marks.</summary>
    public string Text => string.Concat(Spans.Select(static s => s.Text));
}

/// <summary>
/// A reader for the Markdown this launcher's releases are written in, from
/// the heading marks down.
///
/// It follows the line-based design CommonMark describes: phrase marks close
/// only where the inner side is not whitespace, numbering is kept as the
/// author wrote it, and a heading mark needs a space behind it. The result is
/// <see cref="MdSpan"/>s rather than widget markup, so every caller draws the
/// same notes in its own way.
/// </summary>
public static class Markdown
{
    /// <summary>
    /// A heading needs a space after its marks, so "#title" falls through to a paragraph; closing
    /// #s are dropped.
    /// </summary>
    private static readonly Regex HeadingLine = new(
        @"^ {0,3}(#{1,6})(?:[ \t]+(.*?))?(?:[ \t]+#+)?[ \t]*$",
        RegexOptions.CultureInvariant);
    private static readonly Regex RuleLine = new(
        @"^ {0,3}([-*_])(?:[ \t]*\1){2,}[ \t]*$",
        RegexOptions.CultureInvariant);
    private static readonly Regex ItemLine = new(
        @"^([ \t]*)([-*+]|\d{1,9}[.)])[ \t]+(.*)$",
        RegexOptions.CultureInvariant);
    private static readonly Regex FenceLine = new(
        @"^ {0,3}(```|~~~)", RegexOptions.CultureInvariant);
    private static readonly Regex BareUrl = new(
        @"https?://[^\s<>()\[\]]+", RegexOptions.CultureInvariant);
    private static readonly Regex PullRef = new(
        @"#(\d{1,7})\b", RegexOptions.CultureInvariant);

    /// <summary>The notes, as the blocks they are made of. Never nothing.</summary>
    /// <param name="repo">The repository bare "#12" refers to; null to leave it as written.</param>
    public static IReadOnlyList<MdBlock> Parse(string text, string? repo = null)
    {
        var blocks = new List<MdBlock>();
        if (string.IsNullOrWhiteSpace(text))
            return blocks;

        // Line ends become "\n" first, so no "\r" is left at a line end to stop the $-anchored
        // patterns matching.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var open = new StringBuilder();
        MdKind? kind = null;
        int level = 0;
        string? number = null;

        void Close()
        {
            if (kind is { } k)
            {
                string inner = open.ToString().Trim();
                // A block left empty is dropped, so an item line "- " with nothing after it adds
                // nothing.
                if (inner is not "")
                    blocks.Add(new MdBlock(k, Inline(inner, repo), level, number));
            }
            open.Clear();
            kind = null;
        }

        for (int line = 0; line < lines.Length; line++)
        {
            string raw = lines[line];

            // A fence takes its lines as they are, up to its closing fence or
            // the end of the notes; nothing inside it is inline.
            if (FenceLine.Match(raw) is { Success: true } fence)
            {
                Close();
                var code = new List<string>();
                // The inner loop moves the outer line on, so after continue the outer increment
                // steps past the closing fence. A ``` fence is closed only by ``` and a ~~~ fence
                // only by ~~~, at any indentation.
                for (line = line + 1; line < lines.Length
                    && !lines[line].TrimStart().StartsWith(fence.Groups[1].Value, StringComparison.Ordinal); line++)
                    code.Add(lines[line]);
                blocks.Add(new MdBlock(MdKind.Code,
                    [new MdSpan(string.Join("\n", code), Code: true)]));
                continue;
            }

            if (raw.Trim().Length == 0)
            {
                Close();
                continue;
            }
            // Rules are tried before items, since "* * *" and "- - -" also fit the item pattern
            // and would otherwise become bullets.
            if (RuleLine.IsMatch(raw))
            {
                Close();
                blocks.Add(new MdBlock(MdKind.Rule, []));
                continue;
            }
            if (HeadingLine.Match(raw) is { Success: true } heading)
            {
                Close();
                blocks.Add(new MdBlock(MdKind.Heading,
                    Inline(heading.Groups[2].Value, repo), heading.Groups[1].Length));
                continue;
            }
            if (ItemLine.Match(raw) is { Success: true } item)
            {
                Close();
                kind = MdKind.Item;
                // A tab counts as four columns and every two columns make one level, capped at 4.
                // A tab and two spaces give 6 columns, which is level 3.
                int indent = item.Groups[1].Value.Replace("\t", "    ").Length;
                level = Math.Min(indent / 2, 4);
                // The number is kept as written and only its closer is made a dot: "3)" becomes
                // "3.".
                number = char.IsDigit(item.Groups[2].Value[0])
                    ? item.Groups[2].Value.TrimEnd('.', ')') + "."
                    : null;
                open.Append(item.Groups[3].Value);
                continue;
            }

            // The line goes with the paragraph in hand; a quote loses its mark.
            string lineText = raw.TrimStart();
            if (lineText.StartsWith('>'))
                lineText = lineText[1..].TrimStart();
            // A plain line after an item continues that item, joined by a space and keeping its
            // level and number. It starts a paragraph only when nothing is open.
            if (kind is null) { kind = MdKind.Paragraph; level = 0; number = null; }
            else open.Append(' ');
            open.Append(lineText.TrimEnd());
        }

        Close();
        return blocks;
    }

    /// <summary>One line of words, with their marks; <paramref name="repo"/> makes bare "#12" a link.</summary>
    public static IReadOnlyList<MdSpan> Inline(string text, string? repo = null)
    {
        // The reader writes further along, so its spans are joined afterwards.
        var raw = new List<MdSpan>();
        Read(text, new MdSpan(""), raw, repo);

        // Neighbouring spans with one style and one link are one run.
        var into = new List<MdSpan>();
        foreach (MdSpan span in raw)
        {
            if (span.Text.Length == 0)
                continue;
            if (into.Count > 0)
            {
                MdSpan last = into[^1];
                // Both spans are compared with Text emptied, so only style and link decide whether
                // two runs merge.
                if (last with { Text = "" } == span with { Text = "" })
                { into[^1] = last with { Text = last.Text + span.Text }; continue; }
            }
            into.Add(span);
        }
        return into;
    }

    private static void Read(string text, MdSpan style, List<MdSpan> into, string? repo)
    {
        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0)
                into.Add(style with { Text = WebUtility.HtmlDecode(plain.ToString()) });
            plain.Clear();
        }

        int at = 0;
        while (at < text.Length)
        {
            char c = text[at];

            // Only punctuation is escaped: "\*" gives "*", while "\a" keeps its backslash.
            if (c == '\\' && at + 1 < text.Length && !char.IsAsciiLetterOrDigit(text[at + 1])
                && !char.IsWhiteSpace(text[at + 1]))
            { plain.Append(text[at + 1]); at += 2; continue; }

            if (c == '`')
            {
                int close = text.IndexOf('`', at + 1);
                if (close > 0)
                {
                    Flush();
                    into.Add(style with { Text = text[(at + 1)..close], Code = true });
                    at = close + 1;
                    continue;
                }
            }
            // Pairs are tried before single marks, so "**" opens bold rather than two italics.
            if ((c == '*' || c == '_') && at + 1 < text.Length && text[at + 1] == c)
            {
                int close = Closing(text, at + 2, new string(c, 2));
                if (close > 0)
                {
                    Flush();
                    Read(text[(at + 2)..close], style with { Bold = true }, into, repo);
                    at = close + 2;
                    continue;
                }
            }
            // A phrase mark must touch a word on its open side, and an _ must
            // not stand inside a word.
            if ((c == '*' || (c == '_' && (at == 0 || !char.IsLetterOrDigit(text[at - 1]))))
                && at + 1 < text.Length && !char.IsWhiteSpace(text[at + 1]) && text[at + 1] != c)
            {
                int close = Closing(text, at + 1, c.ToString());
                if (close > 0)
                {
                    Flush();
                    Read(text[(at + 1)..close], style with { Italic = true }, into, repo);
                    at = close + 1;
                    continue;
                }
            }
            bool image = c == '!' && at + 1 < text.Length && text[at + 1] == '[';
            if (c == '[' || image)
            {
                var link = LinkAt(text, image ? at + 1 : at);
                // An image's label is read as text with no link. A link whose address Web refuses
                // keeps its label, unlinked.
                if (link is var (label, address, after))
                {
                    Flush();
                    Read(label, address is not null && !image
                        ? style with { Link = address } : style, into, repo);
                    at = after;
                    continue;
                }
            }
            if (c == '<')
            {
                int close = text.IndexOf('>', at + 1);
                if (close > 0 && Web(text[(at + 1)..close]) is { } address)
                {
                    Flush();
                    into.Add(style with { Text = address, Link = address });
                    at = close + 1;
                    continue;
                }
            }
            // A URL is not linked inside a link already open, nor where it runs on from a word.
            if (c == 'h' && style.Link is null
                && (at == 0 || !char.IsLetterOrDigit(text[at - 1]))
                && BareUrl.Match(text, at) is { Success: true } url
                && url.Index == at)
            {
                Flush();
                string address = url.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')');
                into.Add(style with { Text = address, Link = address });
                at += address.Length;
                continue;
            }
            // The & test keeps an entity such as "&#39;" from becoming a pull link. Text already
            // inside a link is not linked again.
            if (c == '#' && repo is not null && style.Link is null
                && (at == 0 || (!char.IsLetterOrDigit(text[at - 1]) && text[at - 1] != '&'))
                && PullRef.Match(text, at) is { Success: true } pull && pull.Index == at)
            {
                Flush();
                into.Add(style with
                {
                    Text = pull.Value,
                    Link = $"https://code.example/{repo}/pulls/{pull.Groups[1].Value}",
                });
                at += pull.Length;
                continue;
            }

            plain.Append(c);
            at++;
        }
        Flush();
    }

    /// <summary>
    /// Where the mark that opens at <paramref name="start"/> stops; -1 when
    /// nothing closes it.
    /// </summary>
    private static int Closing(string text, int start, string mark)
    {
        for (int close = text.IndexOf(mark, start, StringComparison.Ordinal); close >= 0;
            close = text.IndexOf(mark, close + 1, StringComparison.Ordinal))
        {
            // A mark straight after the opening one, or one with whitespace before it, does not
            // close, so "*a *" stays plain; the rest of its run opens with it, so "*a **b** c*"
            // closes at the last star.
            if (close == start || char.IsWhiteSpace(text[close - 1]))
            {
                while (close + 1 < text.Length && text[close + 1] == mark[0]) close++;
                continue;
            }

            // A single mark followed by exactly one more is a pair of its own,
            // and both are passed over.
            if (mark.Length == 1 && close + 1 < text.Length && text[close + 1] == mark[0]
                && (close + 2 >= text.Length || text[close + 2] != mark[0]))
            { close++; continue; }

            // An _ that runs on into a word does not close.
            if (mark == "_" && close + 1 < text.Length && char.IsLetterOrDigit(text[close + 1]))
                continue;

            // A run of * or _ closes with the last pair of that run.
            if (mark.Length == 2)
                while (close + 2 < text.Length && text[close + 2] == mark[0])
                    close++;
            return close;
        }
        return -1;
    }

    /// <summary>
    /// The label, address and place after a link, or null when what follows
    /// the open bracket is not one. Brackets nest; an escaped bracket is not
    /// one.
    /// </summary>
    private static (string Label, string? Address, int End)? LinkAt(string text, int start)
    {
        int depth = 0;
        for (int at = start; at < text.Length; at++)
        {
            if (text[at] == '\\') { at++; continue; }
            if (text[at] == '[') depth++;
            else if (text[at] == ']' && --depth == 0)
            {
                if (at + 1 >= text.Length || text[at + 1] != '(')
                    return null;
                int close = text.IndexOf(')', at + 2);
                if (close < 0)
                    return null;

                // A title after the address is not part of it.
                string address = text[(at + 2)..close].Trim();
                // The address ends at its first space, so a title after it is dropped.
                int space = address.IndexOf(' ');
                if (space > 0) address = address[..space];
                return (text[(start + 1)..at], Web(address.Trim('<', '>')), close + 1);
            }
        }
        return null;
    }

    /// <summary>The address itself when it is a web address; null otherwise.</summary>
    public static string? Web(string address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && !address.Any(char.IsWhiteSpace)
            ? address : null;
}
