using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace LongshotLauncher.Core;

/// <summary>
/// The Vulkan FSR 4 library a Linux player supplies himself, since AMD publishes its runtime for Windows only: the
/// build compiles against AMD's FSR API headers (ffx_api.h), and the game loads the library beside it by name. A file
/// is taken only when it is a shared library for this PC's processor.
/// </summary>
public static class FsrLibrary
{
    /// <summary>The name the game loads the library by, from its own folder.</summary>
    public const string FileName = "amd_fidelityfx_upscaler_vk.so";

    /// <summary>ELF's file kind for a shared object.</summary>
    private const ushort SharedObject = 3;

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
        return Machine() is { } machine && U16(elf, 18) != machine.Id
            ? Tr.F("That library is for another kind of processor, not this PC's {0}.", machine.Name)
            : null;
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

    private static ushort U16(byte[] elf, int at) => BinaryPrimitives.ReadUInt16LittleEndian(elf.AsSpan(at));
}
