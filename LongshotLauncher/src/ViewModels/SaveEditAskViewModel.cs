/*
 * Collects the answers for one of three save edits (give Link something, pick a start place, copy
 * the slot) and turns them into a SaveEditPlan for the check screen. The constructor sets defaults
 * and builds the copy targets from the page's slot numbers. For give and start it also fires
 * LoadAsync, which fetches the items and small keys, or the places, from Page.Editing while
 * Loading keeps Review disabled. Setters raise the flags and hint that depend on them so the view
 * re-reads them. Review builds the plan for Kind, and any FormatException from the typed answers
 * becomes Problem instead of opening the check screen.
 */
using System.Globalization;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>
/// What the author asks of the save editor before anything is checked: what to
/// give Link, where Link starts, or which slot a copy goes to. Review turns the
/// answers into a plan and opens the check screen (<see cref="SaveEditConfirmViewModel"/>).
/// </summary>
public sealed class SaveEditAskViewModel : ViewModelBase
{
    /// <summary>
    /// The backing fields mirror the public properties; LoadAsync writes item, dungeon and place
    /// directly and then raises them together.
    /// </summary>
    private bool loading;
    private string? problem;
    private SaveChoice giveKind;
    private SaveItemChoice? item;
    /// <summary>
    /// The fetched items and small keys, which stay null for a copy or after a failed fetch.
    /// </summary>
    private SaveEditorGives? gives;
    private SaveChoice? dungeon;
    private SaveEditorPlace? place;
    private SaveChoice age;
    private SaveChoice? target;
    /// <summary>
    /// Kept as raw text and parsed only in Number at Review, so typing never throws.
    /// </summary>
    private string amount = "";

    public SaveEditAskViewModel(SaveEditorViewModel page, SaveAsk kind)
    {
        Page = page;
        Kind = kind;
        GiveKinds =
        [
            new SaveChoice("item", Tr.T("An item")),
            new SaveChoice("hearts", Tr.T("Hearts")),
            new SaveChoice("rupees", Tr.T("Rupees")),
            new SaveChoice("keys", Tr.T("Small keys")),
        ];
        // Defaults are an item gift and the game's choice of age, whose empty key StartPlan reads
        // as sending no age.
        giveKind = GiveKinds[0];
        Ages =
        [
            new SaveChoice("", Tr.T("The game's choice")),
            new SaveChoice("child", Tr.T("Child")),
            new SaveChoice("adult", Tr.T("Adult")),
        ];
        age = Ages[0];
        Dungeons = [];
        Targets = CopyTargets();
        target = Targets.FirstOrDefault();
        CancelCommand = new Command(() => Main.Modal = null);
        // Review stays disabled while loading; the Loading setter calls ReviewCommand.Changed so
        // the button re-checks this.
        ReviewCommand = new Command(Review, () => !loading);
        // A copy needs only the slot numbers the page already has, so nothing is fetched;
        // LoadAsync turns save failures and IO errors into Problem itself.
        if (kind != SaveAsk.Copy)
            _ = LoadAsync();
    }

    public SaveEditorViewModel Page { get; }
    public SaveAsk Kind { get; }
    private MainViewModel Main => Page.Main;

    public bool IsGive => Kind == SaveAsk.Give;
    public bool IsStart => Kind == SaveAsk.Start;
    public bool IsCopy => Kind == SaveAsk.Copy;

    public string Title => Kind switch
    {
        SaveAsk.Give => Tr.T("Give Link something"),
        SaveAsk.Start => Tr.T("Where Link starts"),
        _ => Tr.F("Copy Slot {0}", SaveText.Number(Page.Slot)),
    };

    public string Sub => Kind switch
    {
        SaveAsk.Give => Tr.T("Items, hearts, rupees and small keys, within what the bags, the wallet and the game allow. Nothing is equipped for you."),
        SaveAsk.Start => Tr.T("Link wakes up there the next time the slot is loaded. The slot's picture on the Load screen keeps the old place."),
        _ => Tr.T("Copies this slot's files to another slot. A slot that holds a save is replaced, and the backup keeps it."),
    };

    /// <summary>True while the editor's lists are being fetched.</summary>
    public bool Loading
    {
        get => loading;
        private set
        {
            // Set returns false for an unchanged value, so the command is refreshed only on a real
            // change.
            if (!Set(ref loading, value)) return;
            ReviewCommand.Changed();
        }
    }

    public string? Problem
    {
        get => problem;
        private set
        {
            if (Set(ref problem, value)) Raise(nameof(HasProblem));
        }
    }

    public bool HasProblem => problem != null;

    public Command CancelCommand { get; }
    public Command ReviewCommand { get; }

    /// <summary>The kinds of gift: an item, hearts, rupees or small keys.</summary>
    public IReadOnlyList<SaveChoice> GiveKinds { get; }

    /// <summary>Every item the editor can give, with its category's title.</summary>
    public IReadOnlyList<SaveItemChoice> Items { get; private set; } = Array.Empty<SaveItemChoice>();

    /// <summary>The dungeons with small keys, with how many each has.</summary>
    public IReadOnlyList<SaveChoice> Dungeons { get; private set; }

    public SaveChoice GiveKind
    {
        get => giveKind;
        set
        {
            // A null from the view is ignored so giveKind is never null; a new kind clears the
            // amount and the error because the number now means something else.
            if (value is null || !Set(ref giveKind, value)) return;
            Amount = "";
            Problem = null;
            RaiseAll(["GiveItem", "GiveHearts", "GiveRupees", "GiveKeys", "NeedsAmount", "AmountHint"]);
        }
    }

    public bool GiveItem => IsGive && giveKind.Key == "item";
    public bool GiveHearts => IsGive && giveKind.Key == "hearts";
    public bool GiveRupees => IsGive && giveKind.Key == "rupees";
    public bool GiveKeys => IsGive && giveKind.Key == "keys";

    public SaveItemChoice? SelectedItem
    {
        get => item;
        set
        {
            if (!Set(ref item, value)) return;
            // Whether an item is counted decides if a number is asked for and which hint shows.
            RaiseAll(["NeedsAmount", "AmountHint"]);
        }
    }

    public SaveChoice? Dungeon
    {
        get => dungeon;
        set
        {
            if (Set(ref dungeon, value)) Raise(nameof(AmountHint));
        }
    }

    /// <summary>Whether the gift takes a number (hearts, rupees, keys, or a
    /// counted item).</summary>
    public bool NeedsAmount =>
        GiveHearts || GiveRupees || GiveKeys || (GiveItem && item?.Item?.Counted == true);

    public string Amount
    {
        get => amount;
        set
        {
            // Any edit clears a stale error, and null is stored as an empty string.
            if (Set(ref amount, value ?? "")) Problem = null;
        }
    }

    /// <summary>What the number may be, for the gift chosen.</summary>
    public string AmountHint
    {
        get
        {
            if (GiveHearts)
                return Tr.F("From {0} to {1} hearts.", gives?.HeartsMin ?? 1, gives?.HeartsMax ?? 0);
            if (GiveRupees)
            {
                // The wallet size comes from the slot's "rupees" category total, or 0 when the
                // page has no data.
                var top = Of("rupees");
                return top <= 0
                    ? Tr.T("Link has no wallet yet: give one first (Give, An item).")
                    : Tr.F("From 0 to {0}. Leave empty to fill the wallet.", top);
            }
            if (GiveKeys)
                return Tr.F("From 0 to {0}. Leave empty for all of them.",
                    gives?.SmallKeys.FirstOrDefault(k => k.Dungeon == dungeon?.Key)?.Of ?? 0);
            // The fallback, used for an item gift.
            return Tr.T("As many as the bags Link has hold. Leave empty to fill them.");
        }
    }

    /// <summary>The total the slot's data gives a category, or 0.</summary>
    private int Of(string category) =>
        Page.Data?.Categories.FirstOrDefault(c => c.Id == category)?.Of ?? 0;

    /// <summary>The places the slot can be started at.</summary>
    public IReadOnlyList<SaveEditorPlace> Places { get; private set; } = Array.Empty<SaveEditorPlace>();

    public IReadOnlyList<SaveChoice> Ages { get; }

    public SaveEditorPlace? SelectedPlace
    {
        get => place;
        set
        {
            // Only a place whose Age is null offers the age picker.
            if (Set(ref place, value)) Raise(nameof(ShowAge));
        }
    }

    /// <summary>True when the chosen place leaves the age to the author.</summary>
    public bool ShowAge => IsStart && place is { Age: null };

    public SaveChoice Age
    {
        get => age;
        set
        {
            if (value is not null)
                Set(ref age, value);
        }
    }

    /// <summary>The slots a copy can go to: every other slot, and one new one.</summary>
    public IReadOnlyList<SaveChoice> Targets { get; }

    public SaveChoice? Target
    {
        get => target;
        set => Set(ref target, value);
    }

    private IReadOnlyList<SaveChoice> CopyTargets()
    {
        // Slot numbers are one-based while keys are zero-based with two digits: Slot 12 has the
        // key "slot_11".
        var mine = SaveText.Number(Page.Slot);
        var numbers = Page.SlotNumbers;
        var choices = numbers
            .Where(n => n != mine)
            .Select(n => new SaveChoice($"slot_{n - 1:00}", Tr.F("Slot {0}: replaced by this copy", n)))
            .ToList();
        // The new slot comes after the highest one, not into a gap: with slots 1 and 3 this is
        // Slot 4, key "slot_03"; with none it is Slot 1. Nothing past 99 is offered.
        var next = (numbers.Count == 0 ? 0 : numbers.Max()) + 1;
        if (next <= 99)
            choices.Add(new SaveChoice($"slot_{next - 1:00}", Tr.F("Slot {0}: a new slot", next)));
        // The keys are zero-padded, so an ordinal sort puts them in slot order ("slot_02" before
        // "slot_10").
        return choices.OrderBy(c => c.Key, StringComparer.Ordinal).ToList();
    }

    private async Task LoadAsync()
    {
        Loading = true;
        try
        {
            if (IsGive)
            {
                gives = await Page.Editing.ItemsAsync(CancellationToken.None);
                // An item's category title comes from the slot's data, or its id run through
                // Humanize when the data lacks it.
                var titles = (Page.Data?.Categories ?? Array.Empty<SaveEditorCategory>())
                    .ToDictionary(c => c.Id, c => c.Title);
                Items = gives.Items
                    .Select(i => new SaveItemChoice(i,
                        titles.GetValueOrDefault(i.Category) ?? SaveEditorText.Humanize(i.Category)))
                    .ToList();
                Dungeons = gives.SmallKeys
                    .Select(k => new SaveChoice(k.Dungeon, $"{SaveEditorText.Humanize(k.Dungeon)} ({k.Of})"))
                    .ToList();
                // Defaults go straight into the fields, and the RaiseAll below announces
                // everything at once.
                item = Items.FirstOrDefault();
                dungeon = Dungeons.FirstOrDefault();
                RaiseAll(["Items", "SelectedItem", "Dungeons", "Dungeon", "NeedsAmount", "AmountHint"]);
                // A give needs no places, so the places fetch is skipped.
                return;
            }
            var places = await Page.Editing.PlacesAsync(CancellationToken.None);
            // Only places that can be loaded are offered.
            Places = places.Where(p => p.CanLoad).ToList();
            place = Places.FirstOrDefault();
            RaiseAll(["Places", "SelectedPlace", "ShowAge"]);
        }
        catch (Exception e) when (e is SaveFailure or IOException)
        {
            // Only save failures and IO errors are shown here.
            Problem = e.Message;
        }
        finally
        {
            // In finally, so Review comes back even after a failure.
            Loading = false;
        }
    }

    private void Review()
    {
        try
        {
            var plan = Kind switch
            {
                SaveAsk.Give => GivePlan(),
                SaveAsk.Start => StartPlan(),
                _ => CopyPlan(),
            };
            // This instance is handed on so Back on the check screen returns to the same answers.
            Main.Modal = new SaveEditConfirmViewModel(Page, plan, this);
        }
        catch (FormatException e)
        {
            Problem = e.Message;
        }
    }

    /// <summary>The typed number, or null when the box is empty.</summary>
    private int? Number()
    {
        var text = amount.Trim();
        if (text.Length == 0)
            return null;
        // Only ASCII digits and at most six of them, so int.Parse cannot overflow: "-5", "1.5" and
        // "1000000" are refused, and surrounding spaces are trimmed first.
        if (!text.All(char.IsAsciiDigit) || text.Length > 6)
            throw new FormatException(Tr.T("Type a whole number, or leave it empty."));
        return int.Parse(text, CultureInfo.InvariantCulture);
    }

    private SaveEditPlan GivePlan()
    {
        var number = Number();
        switch (giveKind.Key)
        {
            case "hearts":
                // Hearts have no fill default, so an empty box is an error here.
                if (number is not { } hearts)
                    throw new FormatException(Tr.T("Type how many hearts."));
                return SaveEditPlan.Give(Page.Slot, [$"hearts={hearts}"],
                    Tr.F("Give Link {0} hearts in all.", hearts));
            case "rupees":
                // With no number the bare "rupees" token is sent, which fills the wallet.
                return SaveEditPlan.Give(Page.Slot,
                    [number is { } rupees ? $"rupees={rupees}" : "rupees"],
                    number is { } given ? Tr.F("Give Link {0} rupees.", given) : Tr.T("Fill Link's wallet."));
            case "keys":
                if (dungeon is null)
                    throw new FormatException(Tr.T("This game has no small keys to give."));
                // A dungeon key "Forest" gives the token "forest-keys", or "forest-keys=3" with a
                // number.
                var keys = dungeon.Key.ToLowerInvariant() + "-keys";
                return SaveEditPlan.Give(Page.Slot,
                    [number is { } count ? $"{keys}={count}" : keys],
                    number is { } put
                        ? Tr.F("Put {0} small keys in Link's hand for {1}.", put, SaveEditorText.Humanize(dungeon.Key))
                        : Tr.F("Give every small key of {0}.", SaveEditorText.Humanize(dungeon.Key)));
            default:
                if (item is null)
                    throw new FormatException(Tr.T("Choose an item."));
                // A number typed for an uncounted item is ignored, and a counted item with an
                // empty box sends its bare id to fill the bags.
                var counted = item.Item.Counted && number.HasValue;
                return SaveEditPlan.Give(Page.Slot,
                    [counted ? $"{item.Item.Id}={number}" : item.Item.Id],
                    counted ? Tr.F("Give Link {0}: {1}.", item.Label, number) : Tr.F("Give Link {0}.", item.Label));
        }
    }

    private SaveEditPlan StartPlan()
    {
        if (place is null)
            throw new FormatException(Tr.T("Choose a place."));
        return SaveEditPlan.Start(Page.Slot, place.Spec,
            place.Age is null && age.Key.Length > 0 ? age.Key : null,
            Tr.F("Put Link at {0}.", place.Name));
    }

    private SaveEditPlan CopyPlan()
    {
        if (target is null)
            throw new FormatException(Tr.T("Choose a slot."));
        var number = SaveText.Number(target.Key);
        // Whether the target number already exists on the page decides between replacing a slot
        // and making a new one, and the wording says which.
        var replaces = Page.SlotNumbers.Contains(number);
        return SaveEditPlan.Copy(Page.Slot, target.Key, replaces, replaces
            ? Tr.F("Copy Slot {0} over Slot {1}. What Slot {1} holds is replaced; the backup keeps it.",
                SaveText.Number(Page.Slot), number)
            : Tr.F("Copy Slot {0} to a new Slot {1}.", SaveText.Number(Page.Slot), number));
    }
}
