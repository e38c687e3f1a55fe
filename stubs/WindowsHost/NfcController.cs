// Stands in for a Switch 2 Pro Controller's NFC reader, which the launcher reaches on Windows only, over USB
// (NfcReaderUsb.Exchange). It answers the commands NfcReader sends, in the layout NfcReader reads its answers in:
// stop, start looking, the state (looking, a tag found, a read done or failed with its error), a read
// with or without the tag's password, and the read data part by part (the 60 bytes the reader puts before the dump,
// then the tag's 540). A tag lies on it or not; it may refuse the password read, or every read.
using LongshotLauncher.Core;

namespace LongshotLauncher.Stubs;

/// <summary>The controller's reader: hand <see cref="Exchange"/> to <see cref="NfcReader.Scan"/>.</summary>
public sealed class NfcController
{
    /// <summary>The NTAG215 dump of the tag lying on the controller; null when there is none.</summary>
    public byte[]? Tag { get; set; }

    /// <summary>Whether the tag refuses a read with the password (a tag that is no figure's), but not one without.</summary>
    public bool RefusesPassword { get; set; }

    /// <summary>Whether the tag refuses every read.</summary>
    public bool RefusesAll { get; set; }

    /// <summary>How many state questions pass before a tag lying there is found, and before a read ends.</summary>
    private const int FindAfter = 3, ReadAfter = 3;

    /// <summary>The sub-command of every command received, in order.</summary>
    public List<byte> Received { get; } = [];

    private int state = NfcReaderState.Idle, error, polls;
    private bool reading;
    private byte[] read = [];

    public byte[] Exchange(byte[] command)
    {
        if (command.Length < 8 || command[0] != 0x01 || command[1] != 0x91 || command.Length != 8 + command[5])
            throw new IOException("the controller did not take the command");
        var sub = command[3];
        var data = command.AsSpan(8);
        Received.Add(sub);
        switch (sub)
        {
            case NfcReader.SubStop:
                state = NfcReaderState.Idle;
                return Answer(sub);
            case NfcReader.SubStart:
                (state, polls, reading) = (NfcReaderState.Looking, 0, false);
                return Answer(sub);
            case NfcReader.SubRead:
                // The password flag is the read's tenth byte of data.
                var password = data.Length > 9 && data[9] == 1;
                (polls, error) = (0, 0);
                if (state != NfcReaderState.Found || Tag is null || RefusesAll || (password && RefusesPassword))
                    (state, error) = (NfcReaderState.Failed, NfcReaderState.PasswordRefused);
                else
                {
                    // Reading: neither done nor failed yet, which the reader says as it says looking.
                    (state, reading) = (NfcReaderState.Looking, true);
                    read = [.. new byte[NfcReader.Described], .. Tag];
                }
                return Answer(sub);
            case NfcReader.SubState:
                if (state == NfcReaderState.Looking && ++polls >= (reading ? ReadAfter : FindAfter) && (reading || Tag is not null))
                    state = reading ? NfcReaderState.ReadDone : NfcReaderState.Found;
                return State();
            case NfcReader.SubBuffer:
                var offset = data[0] | data[1] << 8;
                // A part carries 89 bytes at most.
                var part = read.Skip(offset).Take(89).ToArray();
                var last = offset + part.Length >= read.Length;
                return [.. Answer(sub), last ? (byte)1 : (byte)0, (byte)part.Length, 0, .. part];
            default:
                throw new IOException($"the controller does not know the command {sub:X2}");
        }
    }

    /// <summary>The state answer: its type, and the error of a failure.</summary>
    private byte[] State()
    {
        var answer = Answer(NfcReader.SubState);
        if (state == NfcReaderState.Failed) return [.. answer, (byte)state, (byte)error];
        return [.. answer, (byte)state];
    }

    /// <summary>The 8 bytes every answer begins with.</summary>
    private static byte[] Answer(byte sub) => [0x01, 0x01, 0x00, sub, 0x00, 0x00, 0x00, 0x00];
}
