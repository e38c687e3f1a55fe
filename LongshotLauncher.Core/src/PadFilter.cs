namespace LongshotLauncher.Core;

/// <summary>
/// Which devices with a south face button count as controllers: all of them but the USB vendor and product ids
/// it is told to pass over.
/// </summary>
public sealed class PadFilter(IEnumerable<(int Vendor, int Product)>? passedOver = null)
{
    private readonly HashSet<(int, int)> passedOver = [.. passedOver ?? []];

    public bool Allows(int vendor, int product) => !passedOver.Contains((vendor, product));
}
