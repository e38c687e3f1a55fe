using System.Globalization;

namespace LongshotLauncher.Core;

/// <summary>
/// The protocol an evdev controller speaks, and the bits of its state the game can
/// be asked about. Everything here is plain data and touches no device, so the
/// conversion from raw events to a pad state does not need Linux to run.
/// </summary>
public sealed class EvdevPad
{
    public const ushort EvKey = 0x01;
    public const ushort EvAbs = 0x03;

    public const ushort AbsX = 0x00;
    public const ushort AbsY = 0x01;
    public const ushort AbsRy = 0x04;
    public const ushort AbsHat0X = 0x10;
    public const ushort AbsHat0Y = 0x11;

    public const ushort BtnSouth = 0x130;

    private readonly Func<ushort, (int Minimum, int Maximum)> range;
    private PadButtons buttons;
    private PadButtons hat;
    private double x, y, ry;

    public EvdevPad(Func<ushort, (int Minimum, int Maximum)> range)
    {
        this.range = range;
    }

    /// <summary>
    /// Hat and button d-pad bits are OR'd, so a direction held through either source reads as
    /// pressed.
    /// </summary>
    public PadState State => new(buttons | hat, x, y, ry);

    /// <summary>One raw event from the device.</summary>
    public void Apply(ushort type, ushort code, int value)
    {
        if (type == EvKey)
        {
            if (Button(code) is { } pressed)
            {
                // Any non-zero value counts as held, so evdev's autorepeat value 2 keeps the
                // button pressed just like 1 does.
                if (value != 0) buttons |= pressed;
                else buttons &= ~pressed;
            }

            return;
        }

        // Other event types, including sync reports, are ignored. Each key or axis event changes
        // the state as soon as it is applied.
        if (type != EvAbs) return;

        switch (code)
        {
            case AbsX: x = Normal(code, value); break;
            case AbsY: y = Normal(code, value); break;
            case AbsRy: ry = Normal(code, value); break;
            // A d-pad that is a hat rather than four buttons.
            case AbsHat0X:
                // Only this axis's two bits are cleared, so X and Y of the hat update
                // independently and 0 centres the axis.
                hat = (hat & ~(PadButtons.Left | PadButtons.Right))
                    | (value < 0 ? PadButtons.Left : value > 0 ? PadButtons.Right : 0);
                break;
            case AbsHat0Y:
                hat = (hat & ~(PadButtons.Up | PadButtons.Down))
                    | (value < 0 ? PadButtons.Up : value > 0 ? PadButtons.Down : 0);
                break;
        }
    }

    /// <summary>
    /// An axis's current value mapped onto [-1, 1]. An axis whose range is empty
    /// contributes nothing.
    /// </summary>
    private double Normal(ushort code, int value)
    {
        var (min, max) = range(code);
        // This guard also keeps the division below from dividing by zero.
        if (max <= min) return 0;

        // For example, with -32768..32767 the centre is -0.5 and the half-span is 32767.5, so
        // 32767 maps to 1, -32768 to -1 and 0 to about 0.000015. With 0..255, 0 maps to -1 and 128
        // to about 0.004.
        return Math.Clamp(((value - (min + max) / 2.0) / ((max - min) / 2.0)), -1, 1);
    }

    /// <summary>
    /// Codes not listed return null, and Apply then leaves the state unchanged.
    /// </summary>
    private static PadButtons? Button(ushort code) => code switch
    {
        BtnSouth => PadButtons.A,
        0x131 => PadButtons.B,
        0x133 => PadButtons.Y,
        0x134 => PadButtons.X,
        0x136 => PadButtons.Lb,
        0x137 => PadButtons.Rb,
        0x13a => PadButtons.Select,
        0x13b => PadButtons.Start,
        // D-pad
        0x220 => PadButtons.Up,
        0x221 => PadButtons.Down,
        0x222 => PadButtons.Left,
        0x223 => PadButtons.Right,
        _ => null,
    };

    /// <summary>
    /// Whether a device is a controller rather than a keyboard, a mouse or a
    /// touchscreen: it has the south face button (<see cref="BtnSouth"/>).
    /// </summary>
    public static bool IsGamepad(string keyBitmap)
    {
        var words = keyBitmap.Split([' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The bitmap is written most significant word first, 64-bit words.
        var high = words.Length - 1 - 4;
        // A bitmap shorter than five words cannot hold this bit.
        if (high < 0) return false;

        // A word that fails to parse as hex counts as not a gamepad.
        return ulong.TryParse(words[high], NumberStyles.HexNumber, null, out var word) && (word >> 48 & 1) == 1;
    }
}
