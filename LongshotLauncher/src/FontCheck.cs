/*
 * Diagnoses a Windows start-up crash in which text rendering found no fonts. FindDWriteCore
 * records any DWriteCore.dll on the DLL search path in a static field, and it must run before
 * Message for that line to name a file. IsFontFailure decides from an exception's type and stack
 * trace whether it is this crash. Message then builds the report and runs each probe below. Every
 * probe catches its own exceptions and returns a line of text, so one failing probe cannot stop
 * the report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;

namespace LongshotLauncher
{
    // Explains a start-up failure caused by Windows handing out no fonts.
    internal static class FontCheck
    {
        /// <summary>
        /// Holds the full path that FindDWriteCore found. It is null when no file was found or the
        /// search never ran, and Message shows null as "none found".
        /// </summary>
        private static string strayDWriteCore;

        [DllImport("kernel32.dll", EntryPoint = "SearchPathW", CharSet = CharSet.Unicode)]
        private static extern int SearchPathW(string path, string fileName, string extension, int bufferLength, StringBuilder buffer, nint filePart);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint LoadLibraryExW(string fileName, nint file, uint flags);

        [DllImport("kernel32.dll", EntryPoint = "GetProcessMitigationPolicy")]
        private static extern bool GetProcessMitigationPolicy(nint process, int policy, out uint buffer, int length);

        /// <summary>
        /// Resolved by name through the normal DLL search, unlike SystemDWrite, which loads the
        /// System32 copy by full path.
        /// </summary>
        [DllImport("dwrite.dll", EntryPoint = "DWriteCreateFactory")]
        private static extern int DWriteCreateFactory(int factoryType, in Guid iid, out nint factory);

        /// <summary>
        /// Interface id passed to DWriteCreateFactory; the pointer it returns is then used as a COM
        /// object through Method.
        /// </summary>
        private static readonly Guid FactoryId = new Guid("b859ee5a-d838-4b5b-a2e8-1adc7d93db48");

        /// <summary>
        /// These delegate types describe vtable entries that are called through Method. StdCall
        /// matches the COM calling convention on Windows.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint GetFontFamilyCountFn(nint self);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetSystemFontCollectionFn(nint self, out nint collection, int checkForUpdates);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(nint self);

        /// <summary>
        /// Returns at once on other systems. A missing kernel32 import or entry point is ignored
        /// and leaves the field null.
        /// </summary>
        public static void FindDWriteCore()
        {
            if (!OperatingSystem.IsWindows())
                return;
            try
            {
                StringBuilder buffer = new StringBuilder(1024);
                // SearchPathW returns the path length when the path fits, the needed size when it
                // does not, and 0 when nothing is found. Only 0 < length < 1024 means the buffer
                // holds a complete path.
                int length = SearchPathW(null, "DWriteCore.dll", null, buffer.Capacity, buffer, IntPtr.Zero);
                if (length > 0 && length < buffer.Capacity)
                    strayDWriteCore = buffer.ToString();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
            }
        }

        /// <summary>
        /// Returns true only on Windows, for an InvalidOperationException whose stack trace passes
        /// through Avalonia's font manager, typeface or text formatting code. A null stack trace
        /// gives false.
        /// </summary>
        public static bool IsFontFailure(Exception e)
        {
            if (OperatingSystem.IsWindows() && e is InvalidOperationException)
            {
                string trace = e.StackTrace;
                if (trace != null)
                {
                    return trace.Contains("Avalonia.Media.FontManager")
                        || trace.Contains("Avalonia.Media.Typeface")
                        || trace.Contains("Avalonia.Media.TextFormatting");
                }
            }
            return false;
        }

        /// <summary>
        /// The probes run when the message is built, so they show the process state after the
        /// failure.
        /// </summary>
        public static string Message(Exception e)
        {
            return "The launcher cannot start: Windows gave it no fonts to draw its window with.\n\n"
                + "Windows' DirectWrite, which every program's text goes through, did not give the launcher its fonts. "
                + "Security software that runs unknown programs with restrictions can cause this: if one is installed, allow the launcher in it.\n\n"
                + "Press Ctrl+C to copy this message, and send it with your report.\n\n"
                + e.GetType().Name + ": " + e.Message
                + "\nSkia: " + SkiaFamilies()
                + "\nDirectWrite: " + DirectWrite()
                + "\ndwrite.dll from System32: " + SystemDWrite()
                + "\nDWriteCore: " + (strayDWriteCore ?? "none found")
                + "\nRestrictions: " + Restrictions()
                + "\nOther modules: " + OtherModules()
                + "\n"
                + $"Windows: {Environment.OSVersion.Version}, {RuntimeInformation.ProcessArchitecture} process";
        }

        /// <summary>
        /// Loads System32's dwrite.dll by full path. On failure it reports the Win32 error in
        /// decimal and hex, followed by its system text; for example, error 5 appears as "error 5
        /// (0x5): " and then that text.
        /// </summary>
        private static string SystemDWrite()
        {
            try
            {
                string path = Path.Combine(Environment.SystemDirectory, "dwrite.dll");
                if (!File.Exists(path))
                    return "missing: " + path;
                if (LoadLibraryExW(path, IntPtr.Zero, 0u) != IntPtr.Zero)
                    return "loads";
                // The value is available because the import sets SetLastError = true. It has to be
                // read right after LoadLibraryExW, before another P/Invoke can overwrite it.
                int error = Marshal.GetLastPInvokeError();
                return $"error {error} (0x{error:X}): {new Win32Exception(error).Message}";
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Lists each queried mitigation policy whose 4-byte flag value is non-zero, shown in hex;
        /// a flag value of 3 for image load gives "image load 0x3".
        /// </summary>
        private static string Restrictions()
        {
            try
            {
                List<string> active = new List<string>();
                nint process = Process.GetCurrentProcess().Handle;
                (int Policy, string Name)[] policies =
                {
                    (2, "dynamic code"),
                    (8, "signature"),
                    (10, "image load"),
                    (13, "child process"),
                    (14, "side channel"),
                };
                foreach ((int policy, string name) in policies)
                {
                    // A failed query is skipped rather than reported, so "none" can also mean that
                    // no query succeeded.
                    if (GetProcessMitigationPolicy(process, policy, out uint flags, 4) && flags != 0u)
                        active.Add($"{name} 0x{flags:X}");
                }
                return active.Count == 0 ? "none" : string.Join(", ", active);
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Lists loaded modules that belong to neither Windows nor the launcher. It drops paths
        /// under the Windows folder or the base directory, the named native libraries matched by
        /// file-name prefix, and the executable itself. It keeps at most 12 entries.
        /// </summary>
        private static string OtherModules()
        {
            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // own is the base directory without its trailing separator and serves as a second
                // prefix test. It is skipped when empty, since every path starts with an empty
                // prefix.
                string own = Path.GetDirectoryName(AppContext.BaseDirectory) ?? "";
                List<string> modules = Process.GetCurrentProcess().Modules
                    .Cast<ProcessModule>()
                    .Select(m => m.FileName)
                    .Where(f =>
                    {
                        if (f.StartsWith(windows, StringComparison.OrdinalIgnoreCase)
                            || f.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                            return false;
                        if (own.Length != 0 && f.StartsWith(own, StringComparison.OrdinalIgnoreCase))
                            return false;
                        string name = Path.GetFileName(f);
                        if (name.StartsWith("libSkiaSharp", StringComparison.OrdinalIgnoreCase)
                            || name.StartsWith("libHarfBuzzSharp", StringComparison.OrdinalIgnoreCase)
                            || name.StartsWith("av_libglesv2", StringComparison.OrdinalIgnoreCase))
                            return false;
                        return !f.Equals(Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
                    })
                    .Take(12)
                    .ToList();
                return modules.Count == 0 ? "none" : string.Join("; ", modules);
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Reports how many font families SkiaSharp's default font manager sees, next to
        /// DirectWrite's own count.
        /// </summary>
        private static string SkiaFamilies()
        {
            try
            {
                return $"{SKFontManager.Default.FontFamilyCount} font families";
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Counts fonts through raw COM calls. It creates a factory, gets the system font
        /// collection from slot 3, and reads the family count from slot 3 of the collection. It
        /// then releases the collection and the factory in reverse order. A negative HRESULT or a
        /// null pointer is reported as 8-digit hex.
        /// </summary>
        private static string DirectWrite()
        {
            try
            {
                int result = DWriteCreateFactory(0, in FactoryId, out nint factory);
                if (result < 0 || factory == IntPtr.Zero)
                    return $"DWriteCreateFactory failed, 0x{result:X8}";
                try
                {
                    // Passes 0 as checkForUpdates.
                    int collectionResult = Method<GetSystemFontCollectionFn>(factory, 3).Invoke(factory, out nint collection, 0);
                    if (collectionResult < 0 || collection == IntPtr.Zero)
                        return $"GetSystemFontCollection failed, 0x{collectionResult:X8}";
                    try
                    {
                        return $"{Method<GetFontFamilyCountFn>(collection, 3).Invoke(collection)} font families";
                    }
                    finally
                    {
                        // Slot 2 is IUnknown's Release in every COM vtable. The finally block
                        // releases the collection even when the count call throws.
                        Method<ReleaseFn>(collection, 2).Invoke(collection);
                    }
                }
                finally
                {
                    // Released last, after the collection that was obtained from it.
                    Method<ReleaseFn>(factory, 2).Invoke(factory);
                }
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Reads the object's vtable pointer from its first word, then the function pointer at slot
        /// times the pointer size, and wraps it as T. Slot 3 is at offset 24 in a 64-bit process.
        /// Callers pass the object itself as the first argument.
        /// </summary>
        private static T Method<T>(nint self, int slot) where T : Delegate
        {
            nint table = Marshal.ReadIntPtr(self);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(table, slot * IntPtr.Size));
        }
    }
}
