using System.Diagnostics;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using LongshotLauncher.Core;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Tests;

/// <summary>
/// Gamepads as the launcher reads them: stand-in controllers (stubs/pad/fake_pad.py, a FIFO of input_event records and
/// its sysfs files) read by EvdevPads, their presses routed in the window. On Windows the tests that need a stand-in
/// are skipped.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class PadTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("pads-").FullName;
    private readonly List<Process> plugged = [];

    private EvdevPads Pads(PadFilter filter) => new(filter, Path.Combine(dir, "dev", "input"), Path.Combine(dir, "sys", "class", "input"));

    /// <summary>A stand-in controller at dev/input/<paramref name="node"/>, told what to do on its standard input.</summary>
    private StreamWriter? Plug(string node, string vendor = "045e")
    {
        if (OperatingSystem.IsWindows()) return null;
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "pad"))) stubs = Path.GetDirectoryName(stubs)!;

        var start = new ProcessStartInfo("python3") { RedirectStandardInput = true };
        foreach (var a in new[] { Path.Combine(stubs, "stubs", "pad", "fake_pad.py"), dir, "--node", node, "--vendor", vendor }) start.ArgumentList.Add(a);
        var pad = Process.Start(start)!;
        plugged.Add(pad);
        while (!File.Exists(Path.Combine(dir, "dev", "input", node))) Thread.Sleep(20);
        return pad.StandardInput;
    }

    public void Dispose()
    {
        foreach (var pad in plugged)
        {
            // End of input unplugs the stand-in, which ends the reading thread on the FIFO.
            pad.StandardInput.Close();
            if (!pad.WaitForExit(5000)) pad.Kill();
            pad.Dispose();
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AStandInPadMovesTheFocusPressesTheFocusedButtonBackFiresTheMarkedOneAndUnpluggedIsDropped()
    {
        if (Plug("event0") is not { } pad) return;
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(PadTests).Assembly).Dispatch(async () =>
        {
            var source = Pads(new PadFilter());
            var main = new MainViewModel(LauncherService.Open(Platform.Linux, new LauncherHome(Path.Combine(dir, "home"))),
                new StartRequest(StartKind.Window, null, [], null));
            var window = new MainWindow(source) { DataContext = main };
            window.Show();
            int accepted = 0, declined = 0;
            main.Modal = new LicenceViewModel(main, LicenceOf.Nvidia, true, () => accepted++, () => declined++);
            async Task Tap(params string[] buttons)
            {
                foreach (var button in buttons)
                {
                    pad.WriteLine("tap " + button);
                    await Task.Delay(300);
                }
            }
            object? Focused() => (window.FocusManager!.GetFocusedElement() as ContentControl)?.Content;

            // The first press, once the window has opened the device, brings the focus into the modal, over the page;
            // the moves stay in it.
            await Task.Delay(300);
            await Tap("down");
            Assert.IsType<SelectableTextBlock>(window.FocusManager!.GetFocusedElement());
            await Tap("down");
            Assert.Equal("Decline", Focused());
            await Tap("right", "right");
            Assert.Equal("Accept", Focused());
            await Tap("a");
            Assert.Equal((1, 0), (accepted, declined));
            Assert.Null(main.Modal);

            // Back presses the modal's Pad.Back button wherever the focus is.
            main.Modal = new LicenceViewModel(main, LicenceOf.Nvidia, true, () => accepted++, () => declined++);
            await Tap("b");
            Assert.Equal((1, 1), (accepted, declined));

            Assert.Single(source.Read());
            pad.WriteLine("unplug");
            await Task.Delay(300);
            Assert.Empty(source.Read());
            window.Close();
            return true;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task EvdevPadsReadsTheRecordsOfTheControllersTheFilterAllowsOnly()
    {
        if (Plug("event0", vendor: "28de") is null || Plug("event1") is not { } pad) return;
        using var source = Pads(new PadFilter([(0x28de, 0x028e)]));
        Assert.Equal([Path.Combine(dir, "dev", "input", "event1")], source.Read().Select(s => s.Id));

        // A FIFO reports no axis range, so the sticks are taken on -32768..32767.
        pad.WriteLine("axis y 32767");
        pad.WriteLine("press a");
        await Task.Delay(300);
        Assert.Equal(new PadState(PadButtons.A, 0, 1, 0), source.Read().Single().State);
    }

    private sealed class Held : IPadSource
    {
        public PadState State = new(PadButtons.None, 0, 0, 0);
        public IReadOnlyList<(string Id, PadState State)> Read() => [("pad", State)];
        public void Dispose() { }
    }

    [Fact]
    public void AStickCountsPastItsDeadZoneAHeldDirectionRepeatsAndAHeldButtonDoesNot()
    {
        var pad = new Held();
        var navigation = new PadNavigation(pad);

        pad.State = new(PadButtons.None, 0.3, -0.4, 0.2);
        Assert.Empty(navigation.Read(0));
        pad.State = new(PadButtons.None, 0, 0.8, 0);
        Assert.Equal([PadAction.Down], navigation.Read(10));
        Assert.Empty(navigation.Read(300));
        Assert.Equal([PadAction.Down], navigation.Read(410));
        Assert.Empty(navigation.Read(500));
        Assert.Equal([PadAction.Down], navigation.Read(530));

        pad.State = new(PadButtons.A, 0, 0, 0);
        Assert.Equal([PadAction.Accept], navigation.Read(600));
        Assert.Empty(navigation.Read(5000));
    }
}
