using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace LongshotLauncher.Core;

/// <summary>
/// The Vulkan FSR 4 library a Linux player supplies himself, since AMD publishes its runtime for Windows only: the
/// build compiles against AMD's FSR API headers (ffx_api.h), and the game loads the library beside it by name. A file
/// is taken only when it is a shared library for this PC's processor that carries that API's entry points.
/// </summary>
public static class FsrLibrary
{
    /// <summary>The name the game loads the library by, from its own folder.</summary>
    public const string FileName = "amd_fidelityfx_upscaler_vk.so";

    /// <summary>The functions ffx_api.h declares, which the game calls.</summary>
    public static readonly IReadOnlyList<string> EntryPoints = ["ffxCreateContext", "ffxDestroyContext", "ffxConfigure", "ffxQuery", "ffxDispatch"];

    /// <summary>ELF's file kind for a shared object, its section kind for the dynamic symbols, and a symbol's
    /// section index when it is only used, not defined.</summary>
    private const ushort SharedObject = 3, Undefined = 0;
    private const uint DynamicSymbols = 11;

    /// <summary>Why the file cannot serve as the library, in words for the player; null when it can.</summary>
    public static string? Check(string path)
    {
        byte[] elf;
        try
        {
            elf = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Tr.F("{0} could not be read: {1}", Path.GetFileName(path), e.Message);
        }
        // The 64-bit little-endian kind is the only one a Linux PC that runs Longshot uses.
        if (elf.Length < 64 || !elf.AsSpan(0, 4).SequenceEqual("\u007fELF"u8) || elf[4] != 2 || elf[5] != 1)
        {
            return Tr.T("That is not a 64-bit Linux library (.so).");
        }
        if (U16(elf, 16) != SharedObject)
        {
            return Tr.T("That is a Linux program or object file, not a shared library (.so).");
        }
        if (Machine() is { } machine && U16(elf, 18) != machine.Id)
        {
            return Tr.F("That library is for another kind of processor, not this PC's {0}.", machine.Name);
        }
        try
        {
            var defined = Defined(elf);
            var missing = EntryPoints.Where(e => !defined.Contains(e)).ToList();
            return missing.Count == 0 ? null
                : Tr.F("That is not a Vulkan FSR 4 library: it lacks {0}.", string.Join(", ", missing));
        }
        catch (ArgumentOutOfRangeException)
        {
            return Tr.T("That library is damaged: its tables run past its end.");
        }
    }

    /// <summary>Copies the library into the game folder under the name the game loads, checking it again first,
    /// since it may have changed since it was chosen. Returns where it was put.</summary>
    /// <exception cref="InvalidDataException">The file is no longer a library the game can use.</exception>
    public static string Install(string lib, string gameFolder)
    {
        if (Check(lib) is { } refused)
        {
            throw new InvalidDataException(refused);
        }
        string to = Path.Combine(gameFolder, FileName);
        File.Copy(lib, to, overwrite: true);
        return to;
    }

    /// <summary>ELF's number for this PC's processor, and its name; null for one the game is not built for.</summary>
    private static (ushort Id, string Name)? Machine() => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => (62, "x86-64"),
        Architecture.Arm64 => (183, "ARM64"),
        _ => null,
    };

    /// <summary>The names the library defines in its dynamic symbol tables, the ones a program can load.</summary>
    private static HashSet<string> Defined(byte[] elf)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        ulong sections = U64(elf, 40);
        int size = U16(elf, 58), count = U16(elf, 60);
        for (int i = 0; i < count; i++)
        {
            int header = Offset(sections + (ulong)(i * size));
            if (U32(elf, header + 4) != DynamicSymbols)
            {
                continue;
            }
            var symbols = elf.AsSpan(Offset(U64(elf, header + 24)), Offset(U64(elf, header + 32)));
            int entry = Math.Max(24, Offset(U64(elf, header + 56)));
            // The symbol names sit in the string table the section links to.
            int strings = Offset(sections + (ulong)((int)U32(elf, header + 40) * size));
            var text = elf.AsSpan(Offset(U64(elf, strings + 24)), Offset(U64(elf, strings + 32)));
            for (int at = 0; at + 24 <= symbols.Length; at += entry)
            {
                if (BinaryPrimitives.ReadUInt16LittleEndian(symbols[(at + 6)..]) == Undefined)
                {
                    continue;
                }
                var name = text[(int)BinaryPrimitives.ReadUInt32LittleEndian(symbols[at..])..];
                int end = name.IndexOf((byte)0);
                names.Add(Encoding.UTF8.GetString(end < 0 ? name : name[..end]));
            }
        }
        return names;
    }

    private static ushort U16(byte[] elf, int at) => BinaryPrimitives.ReadUInt16LittleEndian(elf.AsSpan(at));

    private static uint U32(byte[] elf, int at) => BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(at));

    private static ulong U64(byte[] elf, int at) => BinaryPrimitives.ReadUInt64LittleEndian(elf.AsSpan(at));

    /// <summary>A file offset or size as an index; one too big for an array is past the end.</summary>
    private static int Offset(ulong value) => value <= int.MaxValue ? (int)value : throw new ArgumentOutOfRangeException(nameof(value));
}
