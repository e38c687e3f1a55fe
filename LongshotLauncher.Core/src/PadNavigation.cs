namespace LongshotLauncher.Core;

/// <summary>
/// Turns what the controllers read into the window's <see cref="PadAction"/>s. A button gives its action once when
/// pressed, not for as long as it is held; a direction, from the d-pad or a stick, repeats while held as an arrow key
/// does, so a long list can be walked by holding it.
/// </summary>
public sealed class PadNavigation(IPadSource source)
{
    /// <summary>
    /// How far a stick must be pushed to count as a direction: a centred stick never reads exactly 0 (see
    /// <see cref="EvdevPad"/>), and a worn one drifts well off it.
    /// </summary>
    public const double DeadZone = 0.5;

    /// <summary>How long a direction is held before it repeats, and then how often, in milliseconds.</summary>
    public const long RepeatAfter = 400, RepeatEvery = 120;

    private static readonly PadAction[] Directions = [PadAction.Up, PadAction.Down, PadAction.Left, PadAction.Right];

    /// <summary>Per controller, the actions held at the last read and when each gives its next repeat.</summary>
    private readonly Dictionary<string, Dictionary<PadAction, long>> held = new();

    /// <summary>The actions since the last read; <paramref name="now"/> is a millisecond clock.</summary>
    public IReadOnlyList<PadAction> Read(long now)
    {
        var actions = new List<PadAction>();
        var states = source.Read();

        // A controller that went away is forgotten, so nothing it held repeats on.
        foreach (var gone in held.Keys.Except(states.Select(s => s.Id)).ToList()) held.Remove(gone);

        foreach (var (id, state) in states)
        {
            var before = held.GetValueOrDefault(id) ?? new();
            var after = new Dictionary<PadAction, long>();
            foreach (var action in Held(state))
            {
                if (!before.TryGetValue(action, out var due))
                {
                    actions.Add(action);
                    after[action] = now + RepeatAfter;
                }
                else if (Directions.Contains(action) && now >= due)
                {
                    actions.Add(action);
                    after[action] = now + RepeatEvery;
                }
                else after[action] = due;
            }

            held[id] = after;
        }

        return actions;
    }

    /// <summary>
    /// The actions one controller's state holds down: the d-pad or the left stick for the four directions, the right
    /// stick's vertical axis for up and down too, A accepts, B goes back, the shoulder buttons step back and on.
    /// A stick's Y grows downward, as evdev reports it.
    /// </summary>
    private static IEnumerable<PadAction> Held(PadState state)
    {
        var b = state.Buttons;
        if (b.HasFlag(PadButtons.Up) || state.Y < -DeadZone || state.Ry < -DeadZone) yield return PadAction.Up;
        if (b.HasFlag(PadButtons.Down) || state.Y > DeadZone || state.Ry > DeadZone) yield return PadAction.Down;
        if (b.HasFlag(PadButtons.Left) || state.X < -DeadZone) yield return PadAction.Left;
        if (b.HasFlag(PadButtons.Right) || state.X > DeadZone) yield return PadAction.Right;
        if (b.HasFlag(PadButtons.A)) yield return PadAction.Accept;
        if (b.HasFlag(PadButtons.B)) yield return PadAction.Back;
        if (b.HasFlag(PadButtons.Lb)) yield return PadAction.Previous;
        if (b.HasFlag(PadButtons.Rb)) yield return PadAction.Next;
    }
}
