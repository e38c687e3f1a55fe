namespace LongshotLauncher.Core;

/// <summary>
/// One controller at one moment: the buttons held (d-pad included) and the left stick and right stick's vertical
/// axis, each on [-1, 1].
/// </summary>
public sealed record PadState(PadButtons Buttons, double X, double Y, double Ry);
