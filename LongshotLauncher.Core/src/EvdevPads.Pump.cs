using System.Buffers.Binary;

namespace LongshotLauncher.Core;

public sealed partial class EvdevPads
{
    /// <summary>
    /// The reading thread of one device: applies each input_event to its pad until a read fails or the node ends,
    /// which is how an unplugged controller shows, and then marks the device gone for the next Read to drop.
    /// </summary>
    private static void Pump(Device device)
    {
        var record = new byte[EventSize];
        try
        {
            while (true)
            {
                var filled = 0;
                while (filled < EventSize)
                {
                    var read = device.Stream.Read(record, filled, EventSize - filled);
                    if (read == 0) return;
                    filled += read;
                }

                // After the 16 bytes of time: type, code and value, in the machine's byte order.
                var type = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(16));
                var code = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(18));
                var value = BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(20));
                lock (device.Pad) device.Pad.Apply(type, code, value);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
        }
        finally
        {
            device.Gone = true;
        }
    }
}
