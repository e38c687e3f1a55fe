using System.IO;
using System.Threading;

namespace LongshotLauncher.Core;

/// <summary>What scanning a tag failed for, so the window knows whether to offer another try.</summary>
public enum NfcReaderProblem
{
    /// <summary>No controller is connected: plug one in.</summary>
    NoController,
    /// <summary>Another program is using the controller. Quit it and scan again.</summary>
    InUse,
    /// <summary>The controller could not be used for some other reason.</summary>
    Failed,
}

/// <summary>What scanning a tag could not be done, and why.</summary>
public sealed class NfcReaderFailure(NfcReaderProblem problem, string message) : Exception(message)
{
    public NfcReaderProblem Problem { get; } = problem;
}

/// <summary>
/// Scanning a tag with the NFC reader of a Switch 2 Pro Controller connected to this computer. Only reading commands
/// are ever sent; a read tag comes back as its 540-byte NTAG215 dump.
/// </summary>
public static class NfcReader
{
    // The sub-command bytes of the commands this sends.
    public const byte SubStart = 0x03;
    public const byte SubStop = 0x04;
    public const byte SubState = 0x05;
    public const byte SubRead = 0x06;

    /// <summary>Asks for the read data, part by part.</summary>
    public const byte SubBuffer = 0x15;

    /// <summary>
    /// Every command and every answer starts with these 8 bytes. Command data and answer payload
    /// both begin at index 8.
    /// </summary>
    private const int Header = 8;

    /// <summary>How many bytes of the read data come before the tag's dump.</summary>
    public const int Described = 60;

    /// <summary>The most bytes one buffer answer carries.</summary>
    private const int LargestPart = 89;

    // How long to wait for a tag, how long to wait again after a refused read, how long a read may take, how often to
    // look, how often to check a read, and the pause after stopping before starting again, in milliseconds.
    public const int LookFor = 10000;

    public const int LookAgainFor = 1000;
    public const int ReadFor = 2000;
    public const int LookEvery = 100;
    public const int ReadEvery = 50;
    /// <summary>
    /// Settle is also sent as one byte of the read command, so it must stay under 256, and changing
    /// it changes that command as well as the pause.
    /// </summary>
    public const int Settle = 120;

    /// <summary>Builds one command: a fixed header with the sub-command and the data's length, then the data. A command that writes a tag is refused.</summary>
    public static byte[] Command(byte sub, params byte[] data)
    {
        // Every command builder goes through here. Refusing these two sub-commands before anything
        // is built keeps a tag-writing command from ever being sent.
        if (sub is 0x08 or 0x14) throw new ArgumentException("This only reads: a command that writes a tag is never sent.", nameof(sub));
        var command = new byte[Header + data.Length];
        command[0] = 0x01;
        command[1] = 0x91;
        command[2] = (byte)(sub == SubBuffer ? 0x01 : 0x00);
        command[3] = sub;
        // The length takes one byte, so data must stay under 256 bytes. The longest data sent here
        // is the read's 19 bytes, which makes a 27-byte command.
        command[5] = (byte)data.Length;
        data.CopyTo(command, Header);

        return command;
    }

    /// <summary>Starts looking for a tag.</summary>
    public static byte[] Start() => Command(SubStart, 0x00, 0xE8, 0x03, 0x2C, 0x01);

    /// <summary>Stops the reader.</summary>
    public static byte[] Stop() => Command(SubStop);

    public static byte[] State() => Command(SubState);

    /// <summary>Asks the reader to read the tag, with or without a password.</summary>
    public static byte[] Read(bool password) => Command(SubRead, 0xD0, 0x07, 0, 0, 0, 0, 0, 0, 0, password ? (byte)1 : (byte)0, 0x03, 0x00, 0x3B, 60, 0x77, Settle, 0x86, 0x00, 0x00);

    /// <summary>Asks for the read data from the given offset on.</summary>
    public static byte[] Buffer(int offset) => Command(SubBuffer, (byte)(offset & 0xFF), (byte)((offset >> 8) & 0xFF));

    /// <summary>Reads what the reader says it is doing, its error code, and the 7 bytes an answer of type 4 or 9 may carry.</summary>
    public static NfcReaderState ParseState(byte[] answer)
    {
        // The type needs one byte past the header. An answer of 8 bytes or fewer throws
        // IOException, which Scan reports as a failed scan.
        if (answer.Length <= Header) throw new IOException("The controller's answer was too short.");
        var data = answer.AsSpan(Header);

        // Type 7 carries its error code in the next byte.
        var type = data[0];
        // Any other type reports error 0, and so does a type 7 answer with nothing after its type
        // byte.
        var error = type is NfcReaderState.Failed && data.Length > 1 ? data[1] : 0;
        // The 7 bytes are taken only when the data holds at least 16 bytes and its bytes 4, 5 and
        // 8 are 1, 1 and 7. Otherwise the third value is null.
        byte[]? uid = type is NfcReaderState.ReadDone or NfcReaderState.Found && data.Length >= 16 && data[4] == 0x01 && data[5] == 0x01 && data[8] == 0x07
            ? data.Slice(9, 7).ToArray()
            : null;

        return new(type, error, uid);
    }

    /// <summary>Reads one answer to SubBuffer: the part, and whether it is the last.</summary>
    public static (byte[] Data, bool Last) ParsePart(byte[] answer)
    {
        // 8 header bytes, then whether this is the last part, the part's length, one more byte, then the part.
        if (answer.Length < 11) throw new IOException("The controller's answer was too short.");
        var length = (int)answer[9];
        // A length above 89 is refused even when the answer holds that many bytes. Bytes past the
        // part are ignored.
        if (length > LargestPart || answer.Length < 11 + length) throw new IOException("The controller's answer was cut short.");

        // Only 0x01 in byte 8 marks the last part. Byte 10 is skipped.
        return (answer.AsSpan(11, length).ToArray(), answer[8] is 0x01);
    }

    /// <summary>Asks for the read data part by part, until the controller says the last part has come, and puts the parts together.</summary>
    public static byte[] ReadBuffer(NfcExchange exchange)
    {
        var file = new List<byte>();
        // A part marked last ends the loop even if it is empty. At 89 bytes a part, the cap allows
        // at most 47 full parts.
        for (; ; )
        {
            // Each request asks from the end of what has come, as a little-endian 16-bit offset.
            // After six full parts it asks from 534, sent as 0x16, 0x02.
            var part = ParsePart(exchange.Invoke(Buffer(file.Count)));
            // The 600 bytes a full scan needs come as 7 parts: six of 89 bytes and one of 66.
            file.AddRange(part.Data);
            if (part.Last) return file.ToArray();

            // Stops a controller that never says there is no more from asking for ever.
            if (part.Data.Length is 0 || file.Count > 4096) throw new IOException("The controller did not finish sending the tag.");
        }
    }

    /// <summary>Scans a tag: starts the reader, waits for a tag, reads it, and hands back its dump. A read refused with the password is tried once more without it.</summary>
    public static NfcScan Scan(NfcExchange exchange, CancellationToken cancel = default, Action<NfcScanStep>? step = null, Action<int>? wait = null)
    {
        void Pause(int ms)
        {
            // Checking both before and after means a cancel during the pause is seen even if a
            // given wait ignores the token.
            cancel.ThrowIfCancellationRequested();
            // Waiting on the token's handle ends the pause as soon as cancellation is asked for.
            if (wait is null) cancel.WaitHandle.WaitOne(ms);
            else wait(ms);
            cancel.ThrowIfCancellationRequested();
        }

        // Stops whatever the reader is doing, waits a Settle, and starts looking again.
        void Look()
        {
            exchange.Invoke(Stop());
            Pause(Settle);
            exchange.Invoke(Start());
        }

        // Waits up to `within` for a tag to be found (state 9). A reader that has stopped (0) or failed (7) is started again.
        bool Found(int within)
        {
            // Only pauses count toward within, not the time exchanges take, so the real wait runs
            // longer. LookFor allows up to 100 state checks, and LookAgainFor allows 10.
            for (int waited = 0; waited < within; waited += LookEvery)
            {
                Pause(LookEvery);
                var seen = ParseState(exchange.Invoke(State()));
                if (seen.State is NfcReaderState.Found) return true;

                if (seen.State is NfcReaderState.Idle or NfcReaderState.Failed)
                {
                    Look();
                    // A restart's Settle counts toward the limit, so restarts cannot stretch the
                    // wait without end.
                    waited += Settle;
                }
            }
            return false;
        }

        // One read to its conclusion: done (4), failed (7), or still going when ReadFor runs out.
        NfcReaderState ReadTag(bool password)
        {
            exchange.Invoke(Read(password));
            // State 1 is neither done nor failed, so a loop that never ran counts as an unfinished
            // read.
            var read = new NfcReaderState(NfcReaderState.Looking, 0, null);
            // ReadFor at ReadEvery allows up to 40 state checks.
            for (int waited = 0; waited < ReadFor; waited += ReadEvery)
            {
                Pause(ReadEvery);
                read = ParseState(exchange.Invoke(State()));
                if (read.State is NfcReaderState.ReadDone or NfcReaderState.Failed) break;
            }
            return read;
        }

        // Whatever the outcome, including cancellation, the finally tries to stop the reader.
        try
        {
            step?.Invoke(NfcScanStep.Looking);
            Look();

            // Finding no tag in time is its own outcome, not a failure.
            if (!Found(LookFor)) return new(NfcScanOutcome.NoTag, null, null);

            step?.Invoke(NfcScanStep.Reading);
            var read = ReadTag(password: true);

            // A refused read is tried once more, without the password, after finding the tag again.
            if (read.State is NfcReaderState.Failed)
            {
                Look();
                // The second search gets only LookAgainFor. Not finding the tag here is a failure,
                // not NoTag.
                if (!Found(LookAgainFor)) return new(NfcScanOutcome.Failed, null, "the tag was taken away before it was read");
                read = ReadTag(password: false);
            }

            // This catches a retry that failed again, and a read that ran out of time, which is
            // never retried.
            if (read.State is not NfcReaderState.ReadDone)
            {
                var reason = read.State is NfcReaderState.Failed
                    ? $"the controller could not read the tag (error 0x{read.Error:X2}). Hold it still on the logo"
                    : "the controller did not finish reading the tag. Hold it still on the logo";
                return new(NfcScanOutcome.Failed, null, reason);
            }

            var dump = ReadBuffer(exchange);
            // A full read is Described + 540 = 600 bytes. 500 bytes is reported as 440 of 540, and
            // Math.Max turns anything under 60 into 0. Bytes past 600 are dropped.
            if (dump.Length < Described + NfcTags.TagBytes) return new(NfcScanOutcome.Failed, null, $"the controller read {Math.Max(0, dump.Length - Described)} of the tag's {NfcTags.TagBytes} bytes");

            // The tag's dump is the 540 bytes after the first Described.
            return new(NfcScanOutcome.Read, dump.AsSpan(Described, NfcTags.TagBytes).ToArray(), null);
        }
        catch (OperationCanceledException) { return new(NfcScanOutcome.Cancelled, null, null); }
        catch (IOException problem) { return new(NfcScanOutcome.Failed, null, problem.Message); }
        finally
        {
            try { exchange.Invoke(Stop()); }
            catch (IOException) { } // The scan's own conclusion stands over the reader being stopped.
        }
    }

    /// <summary>Scans a tag with the controller connected to this computer over USB.</summary>
    public static NfcScan ScanUsb(CancellationToken cancel = default, Action<NfcScanStep>? step = null)
    {
        // This is checked before Open, which is Windows-only. Like Open's own failures, it throws
        // rather than returning a failed scan.
        if (!OperatingSystem.IsWindows()) throw new NfcReaderFailure(NfcReaderProblem.Failed, "Scanning a tag needs Windows.");

        // Disposing after Scan returns lets its closing Stop go out before the USB handle is
        // freed.
        using var reader = NfcReaderUsb.Open();
        return Scan(new NfcExchange(reader.Exchange), cancel, step);
    }

    // ---- Keeping a scanned tag in the collection ---------------------------------------

    /// <summary>The collection's name for a scanned tag, from its uid; the file is a normal .bin dump from then on.</summary>
    public static string FileName(byte[] tag) => "Scanned " + NfcTags.Uid(tag) + ".bin";

    /// <summary>Puts a scanned dump into the collection, the way a dropped file is filed.</summary>
    public static NfcTagAdded Save(string folder, byte[] tag)
    {
        // Any other length is refused with an empty path and never reaches AddBytes.
        if (tag.Length is not NfcTags.TagBytes) return new(string.Empty, NfcTagOutcome.Refused, null, "it is not an NTAG215 dump");
        return NfcTags.AddBytes(folder, FileName(tag), tag);
    }
}
