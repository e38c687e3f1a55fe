using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LongshotLauncher.Core;

/// <summary>
/// Every gamepad Linux exposes, read from /dev/input with no library in between and
/// nothing extra to install.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed partial class EvdevPads : IPadSource, IDisposable
{
    /// <summary>
    /// struct input_event with a 64-bit timeval: 16 bytes of time plus 2 for type, 2 for code and 4
    /// for value.
    /// </summary>
    private const int EventSize = 24;

    // Nodes that are not controllers, or could not be opened, are not looked at
    // again until they go away.
    private readonly HashSet<string> skipped = new();
    private readonly PadFilter filter;
    private readonly Dictionary<string, Device> devices = new();
    /// <summary>Where the nodes are and where sysfs describes them: elsewhere only for a stand-in device.</summary>
    private readonly string input, sysfs;
    /// <summary>
    /// This starts at 0, so the first Read scans at once.
    /// </summary>
    private long nextScan;
    private bool disposed;

    // A struct in <linux/input.h>. The ioctl that fills it in is a macro in that
    // header, so it cannot be bound as a constant and the packed numbers are ours.
    [StructLayout(LayoutKind.Sequential)]
    private struct AbsInfo
    {
        /// <summary>
        /// The field order and count must match input_absinfo: six ints, 24 bytes, and that size is
        /// encoded into the request.
        /// </summary>
        public int Value;
        public int Minimum;
        public int Maximum;
        public int Fuzz;
        public int Flat;
        public int Resolution;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, nuint request, out AbsInfo info);

    public EvdevPads(PadFilter filter, string input = "/dev/input", string sysfs = "/sys/class/input")
    {
        this.filter = filter;
        this.input = input;
        this.sysfs = sysfs;
    }

    public IReadOnlyList<(string Id, PadState State)> Read()
    {
        // Looking for new devices is done every two seconds rather than on every read.
        if (Environment.TickCount64 >= nextScan)
        {
            nextScan = Environment.TickCount64 + 2000;
            Scan();
        }

        var states = new List<(string, PadState)>();

        // Iterates over a copy so entries can be removed inside the loop.
        foreach (var (path, device) in devices.ToList())
        {
            if (device.Gone)
            {
                // A device disappearing mid-read is the expected way a controller is
                // unplugged, not an error.
                devices.Remove(path);
                device.Stream.Dispose();
                continue;
            }

            // Locked so a state is not read while the reading thread applies an event.
            lock (device.Pad) states.Add((path, device.Pad.State));
        }

        return states;
    }

    /// <summary>An open controller and the state read from it.</summary>
    private sealed class Device
    {
        public required FileStream Stream;
        public required EvdevPad Pad;
        /// <summary>
        /// Volatile because this flag is read here without taking a lock.
        /// </summary>
        public volatile bool Gone;
    }

    private void Scan()
    {
        string[] nodes;
        try
        {
            // If /dev/input cannot be listed, the scan is skipped and the devices already open
            // stay in use.
            nodes = Directory.GetFiles(input, "event*");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // Skipped nodes that no longer exist are forgotten, so a node name reused by a newly
        // plugged device is judged again.
        skipped.IntersectWith(nodes);

        foreach (var node in nodes)
        {
            if (devices.ContainsKey(node) || skipped.Contains(node)) continue;

            // sysfs describes each node, so a node is judged before it is opened.
            var sysfsDevice = Path.Combine(sysfs, Path.GetFileName(node), "device");

            try
            {
                if (!EvdevPad.IsGamepad(File.ReadAllText(Path.Combine(sysfsDevice, "capabilities", "key")))) { skipped.Add(node); continue; }

                // A vendor or product file that is not hex throws FormatException, and the node is
                // skipped.
                if (!filter.Allows(Hex(Path.Combine(sysfsDevice, "id", "vendor")), Hex(Path.Combine(sysfsDevice, "id", "product")))) { skipped.Add(node); continue; }

                // FileShare.ReadWrite: games and other programs hold this node open too.
                var stream = new FileStream(node, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 0);
                // The raw descriptor is used only for the ioctl below, while the stream that owns
                // it is open.
                var fd = (int)stream.SafeFileHandle.DangerousGetHandle();

                // The sticks' ranges differ between devices, so they are asked of the
                // device once when it is opened rather than assumed.
                var ranges = new Dictionary<ushort, (int, int)>();
                foreach (ushort code in new ushort[] { EvdevPad.AbsX, EvdevPad.AbsY, EvdevPad.AbsRy })
                    ranges[code] = AbsRange(fd, code);

                var device = new Device { Stream = stream, Pad = new EvdevPad(a => ranges.TryGetValue(a, out var r) ? r : (-1, 1)) };

                // The device is registered before its thread starts, so it is part of the next
                // Read.
                devices[node] = device;
                new Thread(() => Pump(device)) { IsBackground = true, Name = $"controller {Path.GetFileName(node)}" }.Start();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
                skipped.Add(node);
            }
        }
    }

    private static int Hex(string file) => int.Parse(File.ReadAllText(file).Trim(), NumberStyles.HexNumber);

    private static (int Min, int Max) AbsRange(int fd, ushort axis)
    {
        // EVIOCGABS(axis), written out rather than bound. _IOR('E', 0x40 + axis,
        // struct input_absinfo) with _IOC(read, type, nr, size):
        // dir 2 in the top bits, the struct's 24 bytes, type 0x45 ('E'), number.
        var request = (uint)(int.MinValue /* _IOC_READ */ | (Marshal.SizeOf<AbsInfo>() << 16) | ('E' << 8) | (0x40 + axis));

        try
        {
            // A range the device reports as empty or inverted is not used.
            if (ioctl(fd, request, out var info) == 0 && info.Maximum > info.Minimum)
                return (info.Minimum, info.Maximum);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }

        // The range most gamepads' sticks report.
        return (short.MinValue, short.MaxValue);
    }

    public void Dispose()
    {
        // Calling Dispose a second time does nothing.
        if (disposed) return;
        disposed = true;

        // The reading threads are background threads and end with the process.
        foreach (var device in devices.Values) device.Stream.Dispose();
        devices.Clear();
    }
}
