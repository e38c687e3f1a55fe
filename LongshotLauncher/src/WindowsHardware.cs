using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LongshotLauncher.Core;
using Microsoft.Win32;

namespace LongshotLauncher;

/// <summary>The processor's name on Windows, as the system itself shows it.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsCpu
{
    /// <summary>The first processor's name from the registry's hardware description; null where it cannot be read.</summary>
    public static string? Read()
    {
        try
        {
            using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return cpu?.GetValue("ProcessorNameString") is string name && name.Trim() is { Length: > 0 } trimmed ? trimmed : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}

/// <summary>
/// The display adapters on Windows, one <see cref="Gpu"/> each, as DirectX lists them: the adapters that are there
/// now, without the software renderer. Only the three vendors the launcher knows are kept, as on Linux.
/// </summary>
[SupportedOSPlatform("windows")]
public static unsafe class WindowsGpus
{
    /// <summary>The adapters found; none where DirectX cannot be asked, so the launcher still opens.</summary>
    public static IReadOnlyList<Gpu> Read()
    {
        var found = new List<Gpu>();
        IntPtr factory;
        try
        {
            var iid = IidFactory1;
            if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == IntPtr.Zero) return found;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return found;
        }
        try
        {
            var vtable = *(IntPtr**)factory;
            // IDXGIFactory1::EnumAdapters1 is slot 12: IUnknown's 3, IDXGIObject's 4, IDXGIFactory's 5 before it.
            var enumAdapters = (delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)vtable[12];
            for (uint i = 0; ; i++)
            {
                IntPtr adapter;
                if (enumAdapters(factory, i, &adapter) < 0 || adapter == IntPtr.Zero) break;   // DXGI_ERROR_NOT_FOUND ends the list
                try
                {
                    // IDXGIAdapter1::GetDesc1 is slot 10: after IDXGIAdapter's EnumOutputs, GetDesc, CheckInterfaceSupport.
                    var getDesc = (delegate* unmanaged[Stdcall]<IntPtr, AdapterDesc*, int>)(*(IntPtr**)adapter)[10];
                    AdapterDesc desc;
                    if (getDesc(adapter, &desc) < 0 || (desc.Flags & SoftwareAdapter) != 0) continue;
                    if (SystemInfo.VendorOfPci($"0x{desc.VendorId:x4}") is { } vendor) found.Add(new Gpu(vendor, new string(desc.Description)));
                }
                finally
                {
                    Release(adapter);
                }
            }
        }
        finally
        {
            Release(factory);
        }
        return found;
    }

    private static void Release(IntPtr unknown) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint>)(*(IntPtr**)unknown)[2])(unknown);

    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>DXGI_ADAPTER_FLAG_SOFTWARE: the Basic Render Driver, no card at all.</summary>
    private const uint SoftwareAdapter = 2;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

    /// <summary>DXGI_ADAPTER_DESC1.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterDesc
    {
        public fixed char Description[128];
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }
}
