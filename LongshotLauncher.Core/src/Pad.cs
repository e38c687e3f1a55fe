using System;
using System.Collections.Generic;

namespace LongshotLauncher.Core;

/// <summary>
/// The source is disposable, so whoever creates one must dispose of it.
/// </summary>
public interface IPadSource : IDisposable
{
    IReadOnlyList<(string Id, PadState State)> Read();
}

public enum PadAction
{
    Up,
    Down,
    Left,
    Right,
    Accept,
    Back,
    Previous,
    Next,
}

/// <summary>
/// Each button has its own bit, so one value can hold several buttons; None is zero.
/// </summary>
[Flags]
public enum PadButtons
{
    None = 0,
    Up = 1,
    Down = 2,
    Left = 4,
    Right = 8,
    A = 16,
    B = 32,
    X = 64,
    Y = 128,
    Lb = 256,
    Rb = 512,
    Start = 1024,
    Select = 2048,
}
