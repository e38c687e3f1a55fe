using System;
using System.Linq;
using System.Text.Json;

namespace LongshotLauncher.Core;

public enum SaveEditKind
{
    Set,
    Clear,
    Give,
    Start,
    Copy,
}

/// <summary>What the save editor can give: its items, the small keys by kingdom, and the range
/// of hearts.</summary>
public sealed record SaveEditorGives(
    System.Collections.Generic.IReadOnlyList<SaveEditorItem> Items,
    System.Collections.Generic.IReadOnlyList<SaveEditorKeys> SmallKeys,
    int HeartsMin, int HeartsMax);

/// <summary>What you are spawned at and what it takes.</summary>
public sealed record SaveEditorPlace(string Area, string Start, string Spec, string Age, bool CanLoad)
{
    /// <summary>"Extra Dungeon: Weird Shed", the way a person says where they are.</summary>
    public string Name => Start.Length == 0
        ? SaveEditorText.Humanize(Area)
        : SaveEditorText.Humanize(Area) + ": " + SaveEditorText.Humanize(Start);
}

/// <summary>
/// One edit about to be made to a save, held as data: which slot, what kind of edit, and the
/// arguments for it.
///
/// Building it is where the launcher refuses a bad slot or argument, before the editor is run.
/// </summary>
public sealed record SaveEditPlan(SaveEditKind Kind, string Slot, System.Collections.Generic.IReadOnlyList<string> Args, string What)
{
    /// <summary>
    /// A slot is "slot_" and two or three digits, nothing more: "slot_07" and "slot_123" pass,
    /// "slot_7" and "slot_1234" are refused.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SlotName =
        new("^slot_[0-9]{2,3}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Set one thing.</summary>
    public static SaveEditPlan Set(string slot, string target, string what)
        => new(SaveEditKind.Set, CheckSlot(slot), new[] { Safe(target) }, what);

    /// <summary>
    /// Clear one thing, with the target checked the same way as for Set.
    /// </summary>
    public static SaveEditPlan Clear(string slot, string target, string what)
        => new(SaveEditKind.Clear, CheckSlot(slot), new[] { Safe(target) }, what);

    /// <summary>Hand something over.</summary>
    public static SaveEditPlan Give(string slot, System.Collections.Generic.IReadOnlyList<string> gives, string what)
        => new(SaveEditKind.Give, CheckSlot(slot), gives.Select(Safe).ToList(), what);

    /// <summary>Change where the game drops you back: the place and, if given, the age ("child" or "adult").</summary>
    public static SaveEditPlan Start(string slot, string place, string age, string what)
        => new(SaveEditKind.Start, CheckSlot(slot),
               age is null ? new[] { Safe(place) }
               : new[] { Safe(place), "--age", age is "child" or "adult" ? age : throw new System.ArgumentException("age") }, what);

    /// <summary>Copy a save onto another slot, overwriting it only when told to.</summary>
    public static SaveEditPlan Copy(string slot, string to, bool overwrite, string what)
    {
        var from = CheckSlot(slot);
        // The destination must be a slot name too, and "--overwrite" is passed only when the
        // caller asked for it.
        System.Collections.Generic.IReadOnlyList<string> args = overwrite
            ? new[] { CheckSlot(to), "--overwrite" }
            : new[] { CheckSlot(to) };
        return new(SaveEditKind.Copy, from, args, what);
    }

    /// <summary>
    /// Throws ArgumentException for any name the pattern does not match.
    /// </summary>
    public static string CheckSlot(string slot)
        => SlotName.IsMatch(slot) ? slot
           : throw new System.ArgumentException("not a slot: " + slot);

    /// <summary>A value given to the editor. A value that started with "-" would be taken for a
    /// flag, and one with control characters is refused too.</summary>
    static string Safe(string text)
        => text.Length > 0 && text[0] != '-' && !System.Linq.Enumerable.Any(text, char.IsControl)
            ? text
            : throw new System.ArgumentException("not an argument: " + text);

    public System.Collections.Generic.IReadOnlyList<string> Command(bool dryRun)
    {
        // Copy falls to the default arm.
        var verb = Kind switch
        {
            SaveEditKind.Set => "set",
            SaveEditKind.Clear => "clear",
            SaveEditKind.Give => "give",
            SaveEditKind.Start => "start",
            _ => "copy",
        };

        // The verb and slot come first, then the arguments, then "--dry-run" last. Every argument
        // value went through Safe, so no value starts with "-", and the only flags are the ones
        // the factories and this method add.
        var command = new System.Collections.Generic.List<string> { verb, Slot };
        command.AddRange(Args);
        if (dryRun)
        {
            command.Add("--dry-run");
        }

        return command;
    }
}

/// <summary>What the save editor read back after writing: whether the save is complete and how
/// much is still missing.</summary>
public sealed record SaveEditReadBack(bool Complete, int MissingTotal);

/// <summary>What the save editor did, which is what it said, not what it quietly did.</summary>
public sealed record SaveEditResult(bool Changed, System.Collections.Generic.IReadOnlyList<string> Said,
    System.Collections.Generic.IReadOnlyList<string> Files, string Backup, SaveEditReadBack ReadBack, bool Dry)
{
    public static SaveEditResult Parse(string json, string command)
    {
        // The text goes through the same answer check as real editor output. The document is
        // disposed once Read has copied out its values.
        using var answer = SaveEditorAnswer.Of(new SaveEditorRun(0, json, ""), command);
        return Read(answer.RootElement);
    }

    public static SaveEditResult Read(JsonElement root)
    {
        try
        {
            // "read_back" must be present even when it is null. A non-object value gives a null
            // ReadBack, and a missing key fails the whole answer.
            var readBack = root.GetProperty("read_back");
            return new SaveEditResult(
                Changed:  root.GetProperty("changed").GetBoolean(),
                Said:     root.GetProperty("said").EnumerateArray().Select(x => x.GetString() ?? "").ToList(),
                Files:    root.GetProperty("files").EnumerateArray().Select(x => x.GetString() ?? "").ToList(),
                Backup:   root.GetProperty("backup").ValueKind == JsonValueKind.String
                              ? root.GetProperty("backup").GetString()
                              : null,
                ReadBack: readBack.ValueKind != JsonValueKind.Object ? null
                              : new SaveEditReadBack(
                                    Complete: readBack.GetProperty("complete").GetBoolean(),
                                    MissingTotal: readBack.GetProperty("missing_total").GetInt32()),
                Dry:      root.GetProperty("dry_run").GetBoolean());
        }
        catch (Exception caught) when (caught is System.Collections.Generic.KeyNotFoundException or InvalidOperationException or FormatException or OverflowException)
        {
            // A missing key, a wrong value kind or an int out of range all become this one
            // refusal. Other exceptions pass through.
            throw new SaveFailure(Tr.T("The save editor's answer is not in a form this launcher reads."), SaveRefusal.Other);
        }
    }
}
