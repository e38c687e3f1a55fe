using System.Globalization;

namespace LongshotLauncher.Core;

/// <summary>
/// The saves notice's wording, in one place, so the notice counts the same, dates the same and hands out
/// the same notes wherever it is shown.
/// </summary>
public static class SaveText
{
    /// <summary>The most recent save among the slots, if any has one.</summary>
    public static DateTime? Last(IReadOnlyList<SaveSlot> slots) => slots.Select(s => s.Saved).Where(t => t != null).Max();

    /// <summary>The longer wording: how many slots there are and when the newest of them was saved.</summary>
    public static string Long(IReadOnlyList<SaveSlot> slots, DateTime now)
    {
        if (slots.Count == 0) return Tr.T("No saves yet");
        // Last is null when no slot carries a save time; the wording then gives only the count.
        if (Last(slots) is not { } last) return Tr.P(slots.Count, "1 slot", "{0} slots");
        return Tr.P(slots.Count, "1 slot, saved {1}", "{0} slots, saved {1}", Durations.When(last, now));
    }

    /// <summary>The shorter wording: how many saves there are and when the last one was made.</summary>
    public static string Short(IReadOnlyList<SaveSlot> slots, DateTime now)
    {
        if (slots.Count == 0) return Tr.T("No saves yet");
        if (Last(slots) is not { } last) return Tr.P(slots.Count, "1 save", "{0} saves");
        return Tr.P(slots.Count, "1 save, last {1}", "{0} saves, last {1}", Durations.When(last, now));
    }

    /// <summary>How many save slots a character has: "1 save slot", "4 save slots", "no saves".</summary>
    public static string Count(int slots) => slots == 0 ? Tr.T("no saves") : Tr.P(slots, "1 save slot", "{0} save slots");

    /// <summary>
    /// The note after the saves were gathered into one shared set: which slots were brought in, which are
    /// only in the backup, and which save the game's own options came from.
    /// </summary>
    public static string Gathered(SaveGathered g)
    {
        // Brought in: slots neither already in the shared set nor left out of it. Left slots split
        // into those with no free slot and older differing copies.
        var brought = g.Slots.Where(s => !s.Shared && !s.Left).ToList();
        var noFreeSlot = g.Slots.Where(s => s.Left && !s.Older).ToList();
        var older = g.Slots.Where(s => s.Left && s.Older).ToList();
        // The plain case: nothing was shared before, nothing was left behind, and every slot came
        // unrenumbered from the save played last, so one sentence tells it all.
        if (!g.WasShared && noFreeSlot.Count == 0 && older.Count == 0 && brought.All(s => s.From == g.From && s.MovedTo == null))
            return Tr.F("Every Longshot version now uses the same saves: the newest, from {0}. All of them are backed up in {1}.", Path(g.From), g.Backup);
        // Nothing brought and nothing left out means the shared set already held everything.
        if (brought.Count == 0 && noFreeSlot.Count == 0 && older.Count == 0)
            return Tr.F("Every Longshot version now uses the same saves: the shared ones, which already held everything the other folders had. All of them are backed up in {0}.", g.Backup);
        // Profiles are named only when the slots named come from more than one of them.
        var manyProfiles = brought.Concat(noFreeSlot).Concat(older).Select(s => s.Profile).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        // Aggregate without a seed throws on an empty list; each list is joined only after its
        // count was checked. Three names give "a, b, c" through the translatable "{0}, {1}".
        static string List(IEnumerable<string> items) => items.Aggregate((h, i) => Tr.F("{0}, {1}", h, i));
        var notes = new List<string>
        {
            brought.Count > 0
                ? Tr.F("Every Longshot version now uses the same saves, and these were brought in: {0}. All of them, as they were before, are backed up in {1}.", List(brought.Select(Name)), g.Backup)
                : Tr.F("Every Longshot version now uses the shared saves. All of them, as they were before, are backed up in {0}.", g.Backup),
        };
        if (noFreeSlot.Count > 0)
            notes.Add(Tr.F("No slot was free for {0}, so it is only in that backup.", List(noFreeSlot.Select(Name))));
        if (older.Count > 0)
            notes.Add(Tr.F("Older copies that differ from the slot kept are only in that backup: {0}.", List(older.Select(Name))));
        if (!g.WasShared)
            notes.Add(Tr.F("The game's own options (option.sav) come from {0}, the save played last.", Path(g.From)));
        return Tr.Sentences([.. notes]);

        string Name(GatheredSlot s)
        {
            // MovedTo is set when the slot took a different number in the shared set, e.g. "slot 1
            // from X as slot 3".
            var slot = s.MovedTo is { } to
                ? Tr.F("slot {0} from {1} as slot {2}", Number(s.Slot), Path(s.From), Number(to))
                : Tr.F("slot {0} from {1}", Number(s.Slot), Path(s.From));
            return manyProfiles ? Tr.F("{0} (profile {1})", slot, s.Profile) : slot;
        }
    }

    /// <summary>The slot's number as the player sees it: slot_0 is 1.</summary>
    public static int Number(string slotName) => slotName.StartsWith("slot_", StringComparison.Ordinal)
                                                 && int.TryParse(slotName[5..], NumberStyles.None, CultureInfo.InvariantCulture, out var n)
        ? n + 1 : 0;

    //  The directory a save came from.
    internal static string Path(string user) => System.IO.Path.GetDirectoryName(user)!;
}
