/*
 * Finds the Switch 2 Pro Controller's tag reader over USB and exchanges raw commands with it.
 * Guids gathers candidate interface classes from the registry and Paths turns them into device
 * paths. Open tries each path until one opens under WinUSB with a bulk pipe in each direction. The
 * resulting object owns the file handle and the WinUSB handle until Dispose, and every Exchange is
 * one write followed by one read on those pipes.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LongshotLauncher.Core;

/// <summary>
/// The Switch 2 Pro Controller's tag reader, addressed over USB through WinUSB. SetupAPI finds the reader interface
/// (Interface 1) and the interface classes its registry key names; WinUSB opens it and talks to its bulk pipes.
/// Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NfcReaderUsb : IDisposable
{
    /// <summary>
    /// Matched against device paths in Paths, so any of the controller's interfaces in a found
    /// class becomes a candidate.
    /// </summary>
    private const string Device = "VID_057E&PID_2069"; // The Switch 2 Pro Controller.
    /// <summary>
    /// Matched against device instance ids in Guids, only to learn which interface classes to
    /// search.
    /// </summary>
    private const string Interface = "VID_057E&PID_2069&MI_01"; // Its reader interface.

    // Looked through first, before the classes the reader interface's registry key names.
    private static readonly Guid Known = new("6F13725E-EF0E-4FD3-AE5F-B2DE989EC825");

    /// <summary>
    /// Flags for SetupDiGetClassDevs (present devices, all classes, device interfaces), then
    /// CreateFile access, sharing, creation and flag values.
    /// </summary>
    private const uint Present = 0x2;
    private const uint AllClasses = 0x4;
    private const uint DeviceInterface = 0x10;
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint ShareReadWrite = 0x3;
    private const uint OpenExisting = 0x3;
    /// <summary>
    /// WinUSB needs a handle opened for overlapped I/O; the transfers below pass no OVERLAPPED, so
    /// each call waits until it completes or times out.
    /// </summary>
    private const uint Overlapped = 0x40000000;

    /// <summary>
    /// INVALID_HANDLE_VALUE, compared against both device-info sets and the opened registry key.
    /// </summary>
    private static readonly IntPtr Invalid = new(-1);

    /// <summary>
    /// These two Win32 errors from CreateFile are reported as InUse, so the window can ask for the
    /// other program to be closed.
    /// </summary>
    private const int AccessDenied = 5;
    private const int SharingViolation = 32;

    // WinUSB's PIPE_TRANSFER_TIMEOUT policy, and the milliseconds both pipes are given.
    private const uint PipeTransferTimeout = 3;
    /// <summary>
    /// A pipe that stalls makes Exchange throw IOException after about this long instead of
    /// blocking, and Scan turns that into a Failed result.
    /// </summary>
    private const uint Timeout = 500;

    /// <summary>
    /// The USBD_PIPE_TYPE value for a bulk pipe.
    /// </summary>
    private const int Bulk = 2;

    // The biggest answer read back for one command.
    private const int LargestAnswer = 1024;

    private readonly SafeFileHandle _file;
    /// <summary>
    /// Reset to zero by Dispose; Exchange checks it to refuse calls after disposal.
    /// </summary>
    private nint _usb;
    private readonly byte _pipeOut;
    private readonly byte _pipeIn;

    /// <summary>
    /// Takes no class GUID, so the call can enumerate every class under the USB enumerator.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint ClassDevs(nint classGuid, string enumerator, nint window, uint flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint ClassDevs(ref Guid classGuid, string? enumerator, nint window, uint flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true)]
    private static extern bool EnumDevice(nint set, uint index, ref DevInfo info);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InstanceId(nint set, ref DevInfo info, char[] id, uint size, out uint needed);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiOpenDevRegKey", SetLastError = true)]
    private static extern nint OpenRegKey(nint set, ref DevInfo info, uint scope, uint profile, uint keyType, uint access);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
    private static extern bool EnumInterface(nint set, nint info, ref Guid classGuid, uint index, ref InterfaceData data);

    /// <summary>
    /// Called twice per interface: first with no buffer to learn the size, then with an allocated
    /// buffer of that size.
    /// </summary>
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InterfaceDetail(nint set, ref InterfaceData data, nint detail, uint size, out uint needed, nint info);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
    private static extern bool DestroyList(nint set);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_Initialize", SetLastError = true)]
    private static extern bool Initialize(SafeFileHandle device, out nint usb);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_Free", SetLastError = true)]
    private static extern bool Free(nint usb);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_QueryInterfaceSettings", SetLastError = true)]
    private static extern bool InterfaceSettings(nint usb, byte alternate, out InterfaceDescriptor descriptor);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_QueryPipe", SetLastError = true)]
    private static extern bool QueryPipe(nint usb, byte alternate, byte index, out PipeInfo pipe);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_SetPipePolicy", SetLastError = true)]
    private static extern bool SetPipePolicy(nint usb, byte pipe, uint policy, uint length, ref uint value);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_FlushPipe", SetLastError = true)]
    private static extern bool FlushPipe(nint usb, byte pipe);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_WritePipe", SetLastError = true)]
    private static extern bool WritePipe(nint usb, byte pipe, byte[] buffer, uint length, out uint done, nint overlapped);

    [DllImport("winusb.dll", EntryPoint = "WinUsb_ReadPipe", SetLastError = true)]
    private static extern bool ReadPipe(nint usb, byte pipe, byte[] buffer, uint length, out uint done, nint overlapped);

    /// <summary>
    /// The new object takes ownership of both handles and releases them in Dispose.
    /// </summary>
    private NfcReaderUsb(SafeFileHandle file, nint usb, byte pipeOut, byte pipeIn)
    {
        _file = file;
        _usb = usb;
        _pipeOut = pipeOut;
        _pipeIn = pipeIn;
    }

    /// <summary>The interface classes to look through: Known first, then those the reader interface's registry key names.</summary>
    private static List<Guid> Guids()
    {
        // Known is added first, so the list is never empty even when the device enumeration below
        // fails.
        var guids = new List<Guid> { Known };
        var set = ClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, Present | AllClasses);
        if (set == Invalid) return guids;

        try
        {
            // SetupAPI checks Size against the structure it expects, so it must be set before
            // enumerating.
            var info = new DevInfo { Size = (uint)Marshal.SizeOf<DevInfo>() };
            var id = new char[512];
            // Enumeration ends when EnumDevice returns false past the last device.
            for (uint index = 0; EnumDevice(set, index, ref info); index++)
            {
                // Devices whose instance id cannot be read, or that are not the reader interface,
                // are skipped.
                if (!InstanceId(set, ref info, id, (uint)id.Length, out _) || !new string(id).TrimEnd('\0').Contains(Interface, StringComparison.OrdinalIgnoreCase)) continue;

                var key = OpenRegKey(set, ref info, 1, 0, 1, 0x20019); // DICS_FLAG_GLOBAL, DIREG_DEV, KEY_READ
                if (key == Invalid) continue;

                // The SafeRegistryHandle owns the key and closes it when the RegistryKey is
                // disposed.
                using var registry = RegistryKey.FromHandle(new SafeRegistryHandle(key, true));
                // Both value names are read, and each may be a single string or a multi-string;
                // anything else contributes nothing.
                var single = registry.GetValue("DeviceInterfaceGUID") switch
                {
                    string one => new[] { one },
                    string[] many => many,
                    _ => Array.Empty<string>(),
                };
                var several = registry.GetValue("DeviceInterfaceGUIDs") switch
                {
                    string one => new[] { one },
                    string[] many => many,
                    _ => Array.Empty<string>(),
                };
                foreach (var text in single.Concat(several))
                {
                    // Unparseable texts and duplicates are dropped, so the order is Known followed
                    // by classes in the order first seen.
                    if (Guid.TryParse(text, out var guid) && !guids.Contains(guid)) guids.Add(guid);
                }
            }
        }
        finally
        {
            // The set is destroyed even when a registry read throws.
            DestroyList(set);
        }

        return guids;
    }

    /// <summary>The device paths of the controller's interfaces in those classes.</summary>
    private static List<string> Paths()
    {
        var paths = new List<string>();
        foreach (var known in Guids())
        {
            // A copy is made because the native call takes the GUID by ref and a foreach variable
            // cannot be passed that way.
            var guid = known;
            var set = ClassDevs(ref guid, null, IntPtr.Zero, Present | DeviceInterface);
            if (set == Invalid) continue;

            try
            {
                var data = new InterfaceData { Size = (uint)Marshal.SizeOf<InterfaceData>() };
                for (uint index = 0; EnumInterface(set, IntPtr.Zero, ref guid, index, ref data); index++)
                {
                    // This sizing call is not expected to succeed; only the required size is used,
                    // and zero means the interface is skipped.
                    InterfaceDetail(set, ref data, IntPtr.Zero, 0, out var needed, IntPtr.Zero);
                    if (needed == 0) continue;

                    var detail = Marshal.AllocHGlobal((int)needed);
                    try
                    {
                        // The detail's cbSize: 8 in a 64-bit process, 6 in a 32-bit one.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        // When the second call fails, the interface is skipped and the finally
                        // block still frees the buffer.
                        if (!InterfaceDetail(set, ref data, detail, needed, out _, IntPtr.Zero)) continue;

                        // DevicePath begins right after the 4-byte cbSize field.
                        var path = Marshal.PtrToStringUni(detail + 4);
                        // The same interface can appear in more than one class, so paths are kept
                        // once, compared case-insensitively, in class order then enumeration
                        // order.
                        if (path is not null && path.Contains(Device, StringComparison.OrdinalIgnoreCase) && !paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                            paths.Add(path);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detail);
                    }
                }
            }
            finally
            {
                DestroyList(set);
            }
        }

        return paths;
    }

    /// <summary>Opens the first of the controller's interfaces that has a bulk pipe each way.</summary>
    public static NfcReaderUsb Open()
    {
        var paths = Paths();
        if (paths.Count == 0) throw new NfcReaderFailure(NfcReaderProblem.NoController, "No Switch 2 Pro Controller was found over USB.");

        // Only the first problem is kept, so the exception thrown after every path fails describes
        // the first path tried.
        NfcReaderFailure? failure = null;
        foreach (var path in paths)
        {
            var file = CreateFile(path, GenericRead | GenericWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, Overlapped, IntPtr.Zero);
            // Read right after CreateFile, before any other call can overwrite the last error.
            var error = Marshal.GetLastWin32Error();
            if (file.IsInvalid)
            {
                file.Dispose();
                failure ??= error is AccessDenied or SharingViolation
                    ? new NfcReaderFailure(NfcReaderProblem.InUse, "The controller is in use by another program.")
                    : new NfcReaderFailure(NfcReaderProblem.Failed, $"The controller could not be opened (Windows error {error}).");
                continue;
            }

            if (!Initialize(file, out var usb))
            {
                error = Marshal.GetLastWin32Error();
                file.Dispose();
                failure ??= new NfcReaderFailure(NfcReaderProblem.Failed, $"The controller's USB interface could not be opened (Windows error {error}).");
                continue;
            }

            byte pipeOut = 0, pipeIn = 0;
            // Only alternate setting 0 is inspected; if the query fails, no pipes are found and
            // the path is rejected below.
            if (InterfaceSettings(usb, 0, out var descriptor))
            {
                for (byte index = 0; index < descriptor.Endpoints; index++)
                {
                    if (!QueryPipe(usb, 0, index, out var pipe) || pipe.Type != Bulk) continue;

                    // Bit 0x80 of an endpoint address marks an IN (device-to-host) pipe; the first
                    // bulk pipe in each direction is kept.
                    if ((pipe.Id & 0x80) != 0)
                    {
                        if (pipeIn == 0) pipeIn = pipe.Id;
                    }
                    else if (pipeOut == 0)
                    {
                        pipeOut = pipe.Id;
                    }
                }
            }

            if (pipeOut == 0 || pipeIn == 0)
            {
                Free(usb);
                file.Dispose();
                failure ??= new NfcReaderFailure(NfcReaderProblem.Failed, "The controller's USB interface has no bulk pipes.");
                continue;
            }

            // Copied into a local because SetPipePolicy takes the value by ref.
            var timeout = Timeout;
            SetPipePolicy(usb, pipeOut, PipeTransferTimeout, sizeof(uint), ref timeout);
            SetPipePolicy(usb, pipeIn, PipeTransferTimeout, sizeof(uint), ref timeout);
            // Discards anything left waiting on the IN pipe, so the first read answers the first
            // command sent.
            FlushPipe(usb, pipeIn);
            return new NfcReaderUsb(file, usb, pipeOut, pipeIn);
        }

        // Not null here: paths is non-empty, and every iteration that does not return sets failure
        // before continuing.
        throw failure!;
    }

    /// <summary>Sends one command and returns the reader's answer to it.</summary>
    public byte[] Exchange(byte[] command)
    {
        // After Dispose, Exchange throws ObjectDisposedException instead of using a freed handle.
        ObjectDisposedException.ThrowIf(_usb == IntPtr.Zero, this);

        // A partial write counts as a failure, just as a refused one does.
        if (!WritePipe(_usb, _pipeOut, command, (uint)command.Length, out var written, IntPtr.Zero) || written != (uint)command.Length)
            throw new IOException($"the controller did not take the command (Windows error {Marshal.GetLastWin32Error()})");

        // One read per command, up to 1024 bytes; the answer is trimmed to the bytes actually
        // received, so a short answer gives a short array for ParseState and ParsePart to reject.
        var answer = new byte[LargestAnswer];
        if (!ReadPipe(_usb, _pipeIn, answer, (uint)answer.Length, out var received, IntPtr.Zero))
            throw new IOException($"the controller did not answer (Windows error {Marshal.GetLastWin32Error()})");

        return answer.AsSpan(0, (int)received).ToArray();
    }

    /// <summary>
    /// Safe to call twice: the WinUSB handle is freed only while nonzero, and disposing a
    /// SafeFileHandle again does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_usb != IntPtr.Zero) Free(_usb);
        _usb = IntPtr.Zero;
        _file.Dispose();
    }

    /// <summary>
    /// Mirrors SP_DEVINFO_DATA; its size, taken from Marshal.SizeOf, differs between 32-bit and
    /// 64-bit processes.
    /// </summary>
    private struct DevInfo
    {
        public uint Size;
        public Guid Class;
        public uint Instance;
        public nint Reserved;
    }

    /// <summary>
    /// Mirrors SP_DEVICE_INTERFACE_DATA, filled in by EnumInterface for each interface in a class.
    /// </summary>
    private struct InterfaceData
    {
        public uint Size;
        public Guid Class;
        public uint Flags;
        public nint Reserved;
    }

    /// <summary>
    /// Mirrors the 9-byte packed USB interface descriptor; Open reads only Endpoints, the endpoint
    /// count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct InterfaceDescriptor
    {
        public byte Length;
        public byte Type;
        public byte Number;
        public byte Alternate;
        public byte Endpoints;
        public byte Class;
        public byte SubClass;
        public byte Protocol;
        public byte Name;
    }

    /// <summary>
    /// Mirrors WINUSB_PIPE_INFORMATION: Type is compared with Bulk, and Id is the endpoint address
    /// used for transfers.
    /// </summary>
    private struct PipeInfo
    {
        public int Type;
        public byte Id;
        public ushort LargestPacket;
        public byte Interval;
    }
}
