using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace LongshotLauncher.Core;

/// <summary>
/// Keeps the machine from going to sleep while anything holds it: on Windows by a thread's execution state,
/// on Linux by systemd-inhibit.
/// </summary>
public static class KeepAwake
{
    /// <summary>The seam: what holds the machine awake, a handle to give back: a test's stands in for the two kernels.</summary>
    public static Func<string, IDisposable?> Backend { get; set; } = Platform;

    /// <summary>How many holds there are right now; anything other than zero, the machine is being kept running.</summary>
    public static int Holds { get { lock (Gate) return holds; } }

    /// <summary>
    /// The lock guards holds and held together, so counting and starting or stopping the backend
    /// happen as one step.
    /// </summary>
    static readonly object Gate = new();
    static int holds;
    static IDisposable? held;

    // https://learn.microsoft.com/windows/win32/api/winbase/nf-winbase-setthreadexecutionstate
    const uint EsContinuous = 0x8000_0000;
    const uint EsSystemRequired = 0x0000_0001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// A handle to give back.  Holds overlap: the backend is started by the first and stopped once every one
    /// has been given back, so the machine may sleep again only then.
    /// </summary>
    public static IDisposable Hold(string why)
    {
        lock (Gate)
        {
            // Only the first hold starts the backend. If the start fails, the count still goes up,
            // so releases stay balanced and the machine simply is not kept awake.
            if (holds++ == 0)
            {
                try
                {
                    held = Backend(why);
                }
                catch (Exception e) when (e is IOException or InvalidOperationException or Win32Exception or DllNotFoundException or EntryPointNotFoundException)
                {
                    held = null;
                }
            }
        }
        // A handle is returned even when no backend runs, so callers always release the same way.
        return new Release();
    }

    /// <summary>
    /// What the launcher runs on, unless a test hands its own backend in: a thread's request on Windows, a
    /// systemd-inhibit process on Linux, otherwise nothing.
    /// </summary>
    static IDisposable? Platform(string why) =>
        OperatingSystem.IsWindows() ? new WindowsHold() :
        OperatingSystem.IsLinux() ? LinuxHold.Start(why) :
        null;

    /// <summary>Hands back whatever the backend held once no hold is left.</summary>
    private sealed class Release : IDisposable
    {
        private int done;

        public void Dispose()
        {
            // Once however many times: a second call must not give up a hold another build still counts on.
            if (Interlocked.Exchange(ref done, 1) is not 0)
            {
                return;
            }
            lock (Gate)
            {
                // Only the last release stops the backend.
                if (--holds != 0)
                {
                    return;
                }
                held?.Dispose();
                held = null;
            }
        }
    }

    sealed class WindowsHold : IDisposable
    {
        /// <summary>
        /// SetThreadExecutionState applies to the calling thread, so a dedicated thread parks on
        /// this event to keep the request alive.
        /// </summary>
        private readonly ManualResetEventSlim letGo = new();

        public WindowsHold()
        {
            new Thread(() =>
            {
                // The request is the thread's own, so one thread holds it until it is let go.
                SetThreadExecutionState(EsSystemRequired | EsContinuous);
                letGo.Wait();
                // Continuous alone clears the request.
                SetThreadExecutionState(EsContinuous);
            })
                { IsBackground = true, Name = "Longshot keep awake" }.Start();
        }

        /// <summary>
        /// Setting the event lets the thread clear its request and end. The thread is a background
        /// one, so it never keeps the process alive.
        /// </summary>
        public void Dispose() => letGo.Set();
    }

    sealed class LinuxHold : IDisposable
    {
        private readonly Process process;

        private LinuxHold(Process process) => this.process = process;

        /// <summary>Null where systemd-inhibit cannot be started.</summary>
        public static LinuxHold? Start(string why)
        {
            try
            {
                ProcessStartInfo info = new("systemd-inhibit")
                {
                    ArgumentList = { "--what=sleep:idle", "--who=Longshot Launcher", "--why=" + why, "--mode=block", "cat" },
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                };
                // Starting a program that is not installed throws Win32Exception, which is caught
                // below.
                Process? process = Process.Start(info);
                return process is null ? null : new LinuxHold(process);
            }
            catch (Win32Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            try
            {
                // systemd-inhibit runs until what it waits for ends, so this is what releases the hold.
                process.StandardInput.Close();
                // The wait is 2 s. After that, Kill(true) ends the whole tree, cat included.
                if (!process.WaitForExit(2000))
                {
                    process.Kill(true);
                }
            }
            catch (Exception e) when (e is InvalidOperationException or IOException)
            {
            }
            process.Dispose();
        }
    }
}
