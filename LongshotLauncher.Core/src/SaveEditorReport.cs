using System.Text.Json;
using System.Text.RegularExpressions;

namespace LongshotLauncher.Core;

/// <summary>
/// The save editor's <c>--json</c> report: the save it read and one reading per slot.
/// </summary>
public sealed record SaveEditorReport(string Save, IReadOnlyList<SaveEditorSlot> Slots)
{
    /// <summary>Parse the editor's answer as a report, or refuse.</summary>
    public static SaveEditorReport Parse(string json)
    {
        // The document is disposed when Parse returns, so Read must copy every value out into the
        // records and keep no JsonElement.
        using var report = SaveEditorAnswer.Of(new SaveEditorRun(0, json, ""), "report");
        return Read(report.RootElement);
    }

    public static SaveEditorReport Read(JsonElement root)
    {
        // A missing property throws KeyNotFoundException and a value of the wrong kind throws
        // InvalidOperationException. Those four kinds become the one refusal below, and any other
        // exception passes through unchanged.
        try
        {
            // ToList runs the lazy Select inside the try, so an error in any slot is caught here
            // rather than where the list is later read.
            var slots = root.GetProperty("slots").EnumerateArray().Select(Slot).ToList();
            return new SaveEditorReport(root.GetProperty("save").GetString() ?? "", slots);
        }
        catch (Exception exception) when (exception is
            KeyNotFoundException or InvalidOperationException or FormatException or OverflowException)
        {
            // A report the editor spoke, read differently: this launcher's bug. Never a save's fault.
            throw new SaveFailure(Tr.T("The save editor's report is not in a form this launcher reads."),
                SaveRefusal.Other, null, null, null);
        }
    }

    static SaveEditorSlot Slot(JsonElement s)
    {
        // Unlike other names, which fall back to "", a null slot name throws so the whole report
        // is refused.
        var name = s.GetProperty("slot").GetString() ?? throw new FormatException("slot");
        // The reason counts only as a string. Any other value falls through to a full reading,
        // which then needs every property.
        if (s.TryGetProperty("unreadable", out var note) && note.ValueKind == JsonValueKind.String)
        {
            // A slot the editor could not read keeps only its name and the reason.
            return new SaveEditorSlot(name, note.GetString(), null, null, null, 0, 0, null, false, null,
                false, 0, []);
        }
        // The place object is required, though its name may be missing.
        var place = s.GetProperty("place");
        return new SaveEditorSlot(
            name, null,
            Text(s, "problem"), Text(place, "name"), Text(s, "age"),
            s.GetProperty("hearts").GetDouble(), s.GetProperty("rupees").GetInt64(),
            Text(s, "clock"), s.GetProperty("cleared").GetBoolean(), Text(s, "saved"),
            s.GetProperty("complete").GetBoolean(), s.GetProperty("missing_total").GetInt32(),
            s.GetProperty("categories").EnumerateArray().Select(Category).ToList());
    }

    static SaveEditorCategory Category(JsonElement c) => new(
        c.GetProperty("id").GetString() ?? "", c.GetProperty("title").GetString() ?? "",
        c.GetProperty("have").GetInt32(), c.GetProperty("of").GetInt32(),
        Text(c, "note"), c.GetProperty("counted").GetBoolean(),
        c.GetProperty("areas").EnumerateArray()
            .Select(a => new SaveEditorArea(a.GetProperty("area").GetString() ?? "",
                a.GetProperty("have").GetInt32(), a.GetProperty("of").GetInt32())).ToList(),
        c.GetProperty("missing").EnumerateArray().Select(Entry).ToList(),
        c.GetProperty("unreadable").EnumerateArray().Select(Entry).ToList());

    /// <summary>
    /// A missing have or of counts as 0, but one present and not an int still refuses the report.
    /// </summary>
    static SaveEditorEntry Entry(JsonElement m) => new(
        m.GetProperty("id").GetString() ?? "", m.GetProperty("label").GetString() ?? "",
        m.GetProperty("area").GetString() ?? "",
        m.TryGetProperty("have", out var have) ? have.GetInt32() : 0,
        m.TryGetProperty("of", out var of) ? of.GetInt32() : 0, Text(m, "note"));

    /// The named string property, or null when it is absent or not a string.
    static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}

/// <summary>One category of a slot's progress, in the editor's own wording, with its areas,
/// what is still missing, and what could not be read.</summary>
public sealed record SaveEditorCategory(
    string Id, string Title, int Have, int Of, string? Note, bool Counted,
    IReadOnlyList<SaveEditorArea> Areas, IReadOnlyList<SaveEditorEntry> Missing,
    IReadOnlyList<SaveEditorEntry> Unreadable)
{
    /// Everything counted is had and nothing was left unreadable.
    public bool Complete => Have >= Of && Unreadable.Count == 0;

    /// A category only when it has something to tell: something to count, or something that could
    /// not be read.
    public bool Listed => Of > 0 || Unreadable.Count > 0;

    /// 0..1 for the meter; a category with nothing to count is whole.
    public double Fraction => Of > 0
        ? Math.Clamp((double)Have / Of, 0, 1)
        : 1;
}

/// <summary>One save's reading. A slot there but not readable keeps its shape: its name and the
/// reason it could not be read.</summary>
public sealed record SaveEditorSlot(
    string Slot, string? Unreadable, string? Problem,
    string? Place, string? Age, double Hearts, long Rupees, string? Clock,
    bool Cleared, string? Saved, bool Complete, int MissingTotal,
    IReadOnlyList<SaveEditorCategory> Categories)
{
    /// The slot's number out of its name, rather than names compared: "Slot 2" < "Slot 10".
    public int Number => SaveText.Number(Slot);

    /// <summary>
    /// Builds a new list on every read, dropping categories with nothing to count and nothing
    /// unreadable.
    /// </summary>
    public IReadOnlyList<SaveEditorCategory> Listed => Categories.Where(c => c.Listed).ToList();
}

/// <summary>Culture-free formatting of the editor's report: invariant numbers and identifiers
/// turned into words.</summary>
public static partial class SaveEditorText
{
    /// <summary>
    /// Splits only where a lowercase letter or digit meets an uppercase one. "boss_KeyCount"
    /// becomes "boss Key Count", while a run of capitals stays whole.
    /// </summary>
    [GeneratedRegex("([a-z0-9])([A-Z])")] private static partial Regex Camel();
    [GeneratedRegex(" +")] private static partial Regex Spaces();

    /// An identifier turned into words: underscores become spaces, camel case is split, and runs
    /// of spaces collapse.
    public static string Humanize(string identifier)
        => Spaces().Replace(Camel().Replace(identifier.Replace('_', ' '), "$1 $2"), " ").Trim();

    /// <summary>A whole percent held at 99 until everything is had; a ledger with nothing to do
    /// (0 of 0) is whole. One place, so a category bar and its area rows agree exactly.</summary>
    public static int Percent(int have, int of) => of > 0 ? (have < of ? Math.Min(99, (int)Math.Floor(100.0 * have / of)) : 100) : 100;
    /// <summary>
    /// Drops trailing zeros and always uses '.', so 3.0 reads "3" and 2.75 reads "2.75".
    /// </summary>
    public static string Hearts(double hearts)
        => hearts.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}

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
