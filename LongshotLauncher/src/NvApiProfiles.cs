using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using LongshotLauncher.Core;

namespace LongshotLauncher;

/// <summary>NvAPI answered with an error: the NVIDIA part of a play is left out, the rest goes on.</summary>
public sealed class NvidiaProblem(string message) : Exception(message);

/// <summary>
/// The NVIDIA driver's program profiles (what the NVIDIA Control Panel's "Program Settings" shows), read and added to
/// through NvAPI's driver settings (DRS), reached by the query-interface entry point of the driver's nvapi64.dll.
/// Only entries the player made count: the driver's own predefined ones are not the player's settings.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed unsafe class NvApiProfiles : INvidiaProfiles
{
    // The function ids of the NvAPI SDK's interface table.
    private const uint Initialize = 0x0150E828, GetErrorMessage = 0x6C2D048C,
        CreateSession = 0x0694D52E, DestroySession = 0xDAD9CFF8, LoadSettings = 0x375DBD6B, SaveSettings = 0xFCBC7E14,
        FindApplicationByName = 0xEEE566B2, FindProfileByName = 0x7E4A9A0B, GetProfileInfo = 0x61CD6FD6,
        CreateApplication = 0x4347A9DE;

    private const int Ok = 0, LibraryNotFound = -2, NoNvidiaDevice = -6, ExecutableNotFound = -166, PathIsAmbiguous = -182;

    /// <summary>NvAPI_UnicodeString: 2048 UTF-16 units.</summary>
    private const int UnicodeLength = 2048;

    /// <summary>NVDRS_APPLICATION_V3: version, isPredefined, four strings and one word of flags; its version word.</summary>
    private const int ApplicationSize = 8 + 4 * UnicodeLength * 2 + 4;
    private const uint ApplicationVersion = ApplicationSize | (3 << 16);

    /// <summary>NVDRS_PROFILE_V1: version, the name, then gpuSupport, isPredefined, numOfApps, numOfSettings.</summary>
    private const int ProfileSize = 4 + UnicodeLength * 2 + 16;
    private const uint ProfileVersion = ProfileSize | (1 << 16);

    private readonly delegate* unmanaged[Cdecl]<uint, IntPtr> query;

    private NvApiProfiles(IntPtr queryInterface) => query = (delegate* unmanaged[Cdecl]<uint, IntPtr>)queryInterface;

    /// <summary>
    /// The driver's profiles; null where there is no NVIDIA driver (no nvapi64.dll, or no NVIDIA card behind it).
    /// Throws <see cref="NvidiaProblem"/> when the driver is there but will not start its API.
    /// </summary>
    public static INvidiaProfiles? Open()
    {
        // From System32 only, never a file of the same name beside the launcher.
        if (!NativeLibrary.TryLoad("nvapi64.dll", Assembly.GetExecutingAssembly(), DllImportSearchPath.System32, out var library)
            || !NativeLibrary.TryGetExport(library, "nvapi_QueryInterface", out var query))
            return null;
        var profiles = new NvApiProfiles(query);
        var status = ((delegate* unmanaged[Cdecl]<int>)profiles.Function(Initialize))();
        if (status is LibraryNotFound or NoNvidiaDevice) return null;
        profiles.Check(status, "Initialize");
        return profiles;
    }

    /// <summary>Whether a profile the player made names this program.</summary>
    public bool Covers(string program)
    {
        var session = Begin();
        try
        {
            var app = Application(session, program, out _);
            // isPredefined is the second word.
            return app is not null && BitConverter.ToUInt32(app, 4) == 0;
        }
        finally
        {
            End(session);
        }
    }

    /// <summary>The name of the profile this program is in.</summary>
    public string ProfileNaming(string program)
    {
        var session = Begin();
        try
        {
            if (Application(session, program, out var profile) is null)
                throw Problem($"no NVIDIA profile names {program}");
            var info = new byte[ProfileSize];
            BitConverter.TryWriteBytes(info, ProfileVersion);
            fixed (byte* pointer = info)
                Check(((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, byte*, int>)Function(GetProfileInfo))(session, profile, pointer), "DRS_GetProfileInfo");
            return Unicode(info, 4);
        }
        finally
        {
            End(session);
        }
    }

    /// <summary>
    /// Adds <paramref name="program"/> to the profile, as an entry like <paramref name="like"/>'s (its friendly name
    /// and the files it expects beside it), and saves the driver's settings.
    /// </summary>
    public void Add(string profile, string program, string like)
    {
        var session = Begin();
        try
        {
            IntPtr handle;
            fixed (char* name = Name(profile))
                Check(((delegate* unmanaged[Cdecl]<IntPtr, char*, IntPtr*, int>)Function(FindProfileByName))(session, name, &handle), "DRS_FindProfileByName");
            var app = Application(session, like, out _) ?? throw Problem($"no NVIDIA profile names {like}");
            BitConverter.TryWriteBytes(app.AsSpan(0), ApplicationVersion);
            BitConverter.TryWriteBytes(app.AsSpan(4), 0u);
            var path = Name(program);
            MemoryMarshal.AsBytes(path.AsSpan()).CopyTo(app.AsSpan(8));
            fixed (byte* pointer = app)
                Check(((delegate* unmanaged[Cdecl]<IntPtr, IntPtr, byte*, int>)Function(CreateApplication))(session, handle, pointer), "DRS_CreateApplication");
            Check(((delegate* unmanaged[Cdecl]<IntPtr, int>)Function(SaveSettings))(session), "DRS_SaveSettings");
        }
        finally
        {
            End(session);
        }
    }

    /// <summary>The application entry the driver matches to this program, and its profile; null when none does.</summary>
    private byte[]? Application(IntPtr session, string program, out IntPtr profile)
    {
        var app = new byte[ApplicationSize];
        BitConverter.TryWriteBytes(app, ApplicationVersion);
        IntPtr found;
        int status;
        fixed (char* name = Name(program))
        fixed (byte* pointer = app)
            status = ((delegate* unmanaged[Cdecl]<IntPtr, char*, IntPtr*, byte*, int>)Function(FindApplicationByName))(session, name, &found, pointer);
        profile = found;
        // No entry, or none that can be told apart for this path: nothing the player set for it.
        if (status is ExecutableNotFound or PathIsAmbiguous) return null;
        Check(status, "DRS_FindApplicationByName");
        return app;
    }

    /// <summary>A session on the driver's settings as they are now.</summary>
    private IntPtr Begin()
    {
        IntPtr session;
        Check(((delegate* unmanaged[Cdecl]<IntPtr*, int>)Function(CreateSession))(&session), "DRS_CreateSession");
        var status = ((delegate* unmanaged[Cdecl]<IntPtr, int>)Function(LoadSettings))(session);
        if (status != Ok)
        {
            End(session);
            Check(status, "DRS_LoadSettings");
        }
        return session;
    }

    private void End(IntPtr session) => ((delegate* unmanaged[Cdecl]<IntPtr, int>)Function(DestroySession))(session);

    private IntPtr Function(uint id)
    {
        var function = query(id);
        return function != IntPtr.Zero ? function : throw Problem($"this driver's NvAPI has no function {id:X8}");
    }

    private void Check(int status, string what)
    {
        if (status == Ok) return;
        var text = new byte[64];
        var message = "";
        fixed (byte* pointer = text)
        {
            if (((delegate* unmanaged[Cdecl]<int, byte*, int>)Function(GetErrorMessage))(status, pointer) == Ok)
                message = Encoding.ASCII.GetString(text).TrimEnd('\0');
        }
        throw Problem($"NvAPI_{what}: {(message.Length > 0 ? message : "error")} ({status})");
    }

    private static NvidiaProblem Problem(string message)
    {
        LauncherLog.Add("nvidia: " + message);
        return new NvidiaProblem(message);
    }

    /// <summary>A name as NvAPI takes it: a whole NvAPI_UnicodeString, ended by a zero.</summary>
    private static char[] Name(string text)
    {
        var name = new char[UnicodeLength];
        text.AsSpan(0, Math.Min(text.Length, UnicodeLength - 1)).CopyTo(name);
        return name;
    }

    private static string Unicode(byte[] bytes, int offset)
    {
        var text = MemoryMarshal.Cast<byte, char>(bytes.AsSpan(offset, UnicodeLength * 2));
        var end = text.IndexOf('\0');
        return new string(end < 0 ? text : text[..end]);
    }
}
