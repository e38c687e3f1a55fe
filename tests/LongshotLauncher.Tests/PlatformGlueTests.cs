// Tests of the app's platform glue.
using System.Net;
using System.Net.Sockets;
using System.Text;
using LongshotLauncher.Core;
using LongshotLauncher.Stubs;

namespace LongshotLauncher.Tests;

/// <summary>
/// Each test gets its own temporary folder from the field initializer, and Dispose deletes it with
/// everything written under it, so shortcut files, the marker left by MadeAtReady and the crash
/// choice never carry over between tests.
/// </summary>
public sealed class PlatformGlueTests : IDisposable
{
    private readonly string temp = Directory.CreateTempSubdirectory("platform-glue-").FullName;

    public void Dispose() => Directory.Delete(temp, recursive: true);

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A local server: /text echoes the Accept header, /file is 200000 bytes, /busy 503, /silent never answers, anything else 404.</summary>
    private static (HttpListener Server, string Root) Serve()
    {
        var port = FreePort();
        var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        // The loop answers one request at a time, in arrival order, until the listener is stopped.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                // Once the listener is disposed, GetContextAsync throws one of these exceptions,
                // which ends the loop quietly.
                try { context = await server.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                var path = context.Request.Url!.AbsolutePath;
                // /silent gets no status, no body and no close, so the client waits until its own
                // timeout.
                if (path == "/silent") continue;
                var body = path switch
                {
                    "/text" => Encoding.UTF8.GetBytes("accept " + context.Request.Headers["Accept"]),
                    "/file" => new byte[200000],
                    _ => [],
                };
                // The status must be set before the body is written, because the headers are sent
                // with the first write.
                context.Response.StatusCode = path switch { "/text" or "/file" => 200, "/busy" => 503, _ => 404 };
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // The root has no trailing slash; each test appends a path that starts with one.
        return (server, $"http://localhost:{port}");
    }

    [Fact]
    public async Task HttpFetcherGivesTextAndDownloadsWithProgress()
    {
        var (server, root) = Serve();
        // Disposing the listener at the end of the test stops the serving loop.
        using var _ = server;
        var fetcher = new HttpFetcher(TimeSpan.FromSeconds(10));

        Assert.Equal("accept application/json", await fetcher.GetTextAsync(root + "/text", "application/json", default));
        using var file = new MemoryStream();
        long last = 0;
        // The callback receives a byte count; its last value matching the 200000 written bytes
        // shows that the final call reports the whole file.
        await fetcher.DownloadAsync(root + "/file", file, have => last = have, default);
        Assert.Equal(200000, file.Length);
        Assert.Equal(200000, last);
        // What the progress callback throws (a file larger than its release says) reaches the caller as it is.
        await Assert.ThrowsAsync<InvalidDataException>(() => fetcher.DownloadAsync(root + "/file", new MemoryStream(),
            have => throw new InvalidDataException("too big"), default));
    }

    [Fact]
    public async Task HttpFetcherFailuresAreFetchExceptionsTheCallersCanSort()
    {
        var (server, root) = Serve();
        using var _ = server;
        // The one-second timeout lets /silent fail quickly.
        var fetcher = new HttpFetcher(TimeSpan.FromSeconds(1));

        var missing = await Assert.ThrowsAsync<FetchException>(() => fetcher.GetTextAsync(root + "/nothing", "application/json", default));
        // A 404 is final: it carries its status and is not transient, so a retry would not help.
        Assert.Equal((404, false), (missing.Status!.Value, missing.Transient));
        var busy = await Assert.ThrowsAsync<FetchException>(() => fetcher.DownloadAsync(root + "/busy", new MemoryStream(), _ => { }, default));
        // A 503 is transient, so callers may retry it.
        Assert.Equal((503, true), (busy.Status!.Value, busy.Transient));
        // A fresh free port has no listener, so the connection is refused: there is no status, and
        // the failure is transient.
        var refused = await Assert.ThrowsAsync<FetchException>(() => fetcher.GetTextAsync($"http://localhost:{FreePort()}/", "application/json", default));
        Assert.Equal((null, true), (refused.Status, refused.Transient));
        var silent = await Assert.ThrowsAsync<FetchException>(() => fetcher.GetTextAsync(root + "/silent", "application/json", default));
        // The fetcher's own timeout becomes a FetchException with the NetFailure.TimedOut text for
        // the host, not a cancellation.
        Assert.Equal((null, true, NetFailure.TimedOut("localhost")), (silent.Status, silent.Transient, silent.Message));
        // The caller's own cancel stays a cancel.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        // This token fires at 200 ms, before the one-second timeout, so the error stays an
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => fetcher.GetTextAsync(root + "/silent", "application/json", cancel.Token));
    }

    [Fact]
    public void LinuxShortcutsStartThisLauncherAndLeaveAnotherLaunchersAlone()
    {
        // HOME and the XDG folders all point inside temp, and any other variable reads as null.
        var env = new Dictionary<string, string?> { ["HOME"] = temp, ["XDG_DATA_HOME"] = Path.Combine(temp, "data"), ["XDG_CONFIG_HOME"] = Path.Combine(temp, "config") };
        Func<string, string?> getenv = name => env.GetValueOrDefault(name);
        Directory.CreateDirectory(Path.Combine(temp, "config"));
        // The desktop folder is given relative to $HOME, so the desktop shortcut should land in
        // temp/Schreibtisch.
        File.WriteAllText(Path.Combine(temp, "config", "user-dirs.dirs"), "XDG_DESKTOP_DIR=\"$HOME/Schreibtisch\"\n");
        // The launcher path has a space and a "$", to test quoting in Exec.
        var launcher = Path.Combine(temp, "my $games", "Longshot Launcher.AppImage");

        // WriteLinux returns the entries it left alone; an empty list means both shortcuts were
        // written.
        Assert.Empty(Shortcuts.WriteLinux(launcher, getenv, desktop: true, menu: true));
        Assert.Equal((true, true), Shortcuts.LinuxOwn(launcher, getenv));
        // The path is double-quoted in Exec, each "$" is written with two backslashes before it,
        // and --play is passed as its own quoted argument.
        Assert.Contains("Exec=\"" + launcher.Replace("$", "\\\\$") + "\" \"--play\"", File.ReadAllText(Path.Combine(temp, "Schreibtisch", "longshot.desktop")));
        Shortcuts.WriteLinux(launcher, getenv, desktop: false, menu: true);
        // After a write with desktop false, LinuxOwn no longer finds a desktop shortcut that
        // starts this launcher.
        Assert.Equal((false, true), Shortcuts.LinuxOwn(launcher, getenv));

        // A menu entry that starts another launcher that is there is left, and named.
        var other = Path.Combine(temp, "other.AppImage");
        // The other launcher's file must exist for its menu entry to be kept.
        File.WriteAllText(other, "");
        Shortcuts.WriteLinux(other, getenv, desktop: false, menu: true);
        // The kept menu entry is the one path WriteLinux reports.
        Assert.Equal([Path.Combine(temp, "data", "applications", "longshot.desktop")], Shortcuts.WriteLinux(launcher, getenv, desktop: false, menu: true));
        Assert.Equal((false, true), Shortcuts.LinuxOwn(other, getenv));

        // LauncherInMenu reads back the path that AddLauncherToMenu recorded, and after
        // RemoveLauncherFromMenu it reads null.
        Shortcuts.AddLauncherToMenu(launcher, [1, 2, 3], getenv);
        Assert.Equal(launcher, Shortcuts.LauncherInMenu(getenv));
        Shortcuts.RemoveLauncherFromMenu(getenv);
        Assert.Null(Shortcuts.LauncherInMenu(getenv));
    }

    [Fact]
    public void ReadyMakesTheShortcutsOnceAndOnlyForTheInstalledLauncher()
    {
        // Only LauncherHome.Variable resolves, to temp, so the record of shortcuts made at ready
        // lives in this test's folder.
        Func<string, string?> getenv = name => name == LauncherHome.Variable ? temp : null;
        // A portable launcher never makes shortcuts at ready.
        Assert.False(Shortcuts.MadeAtReady(new LauncherLayout(Platform.Windows, "C:\\x\\LongshotLauncher.exe", LauncherKind.Portable), getenv));
        var installed = new LauncherLayout(Platform.Windows, "C:\\x\\LongshotLauncher.exe", LauncherKind.Installed);
        Assert.True(Shortcuts.MadeAtReady(installed, getenv));
        // The second call for the installed launcher returns false, because the shortcuts were
        // already made once.
        Assert.False(Shortcuts.MadeAtReady(installed, getenv));
    }

    /// <summary>
    /// Keeps an in-memory map from program to profile name; Add puts the program in the profile and
    /// ignores the "like" argument.
    /// </summary>
    private sealed class FakeNvidia(Dictionary<string, string> apps) : INvidiaProfiles
    {
        public bool Covers(string program) => apps.ContainsKey(program);
        public string ProfileNaming(string program) => apps[program];
        public void Add(string profile, string program, string like) => apps[program] = profile;
    }

    [Fact]
    public void DriverSettingsGoFromTheNewestOtherBuildAndNeverOverThePlayersOwn()
    {
        var registry = new MemoryRegistry();
        // With no stored preferences, there is nothing to copy.
        Assert.Null(DriverSettings.GpuPreference(registry, @"C:\b3\longshot.exe", [@"C:\b2\longshot.exe"]));
        registry.Write(DriverSettings.GpuPreferences, new Dictionary<string, object>
        {
            [@"C:\B2\longshot.exe"] = "GpuPreference=2;", [@"C:\b1\longshot.exe"] = "GpuPreference=1;", [@"C:\mine\longshot.exe"] = "GpuPreference=1;",
        });
        // b2 comes before b1 in the list, and its value wins, so the first listed build that has
        // an entry is the one copied.
        Assert.Equal("GpuPreference=2;", DriverSettings.GpuPreference(registry, @"C:\b3\longshot.exe", [@"C:\b2\longshot.exe", @"C:\b1\longshot.exe"]));
        // The copied value is stored under the new build's path.
        Assert.Equal("GpuPreference=2;", registry.Read(DriverSettings.GpuPreferences)![@"C:\b3\longshot.exe"]);
        // A build that already has its own preference gets null, and its value is left unchanged.
        Assert.Null(DriverSettings.GpuPreference(registry, @"C:\mine\longshot.exe", [@"C:\b2\longshot.exe"]));
        Assert.Equal("GpuPreference=1;", registry.Read(DriverSettings.GpuPreferences)![@"C:\mine\longshot.exe"]);

        var apps = new Dictionary<string, string> { ["b1"] = "Longshot tuned" };
        // b2 has no profile and b1 does, so b1's profile is returned and b3 is added to it.
        Assert.Equal("Longshot tuned", DriverSettings.Nvidia(new FakeNvidia(apps), "b3", ["b2", "b1"]));
        Assert.Equal("Longshot tuned", apps["b3"]);
        // b3 is now covered, so nothing is returned or changed.
        Assert.Null(DriverSettings.Nvidia(new FakeNvidia(apps), "b3", ["b1"]));
    }

    [Fact]
    public void CrashChoiceFollowsTheSetting()
    {
        // Sending writes the choice file with "send=1", and not sending removes it.
        CrashReports.BeforePlay(temp, send: true);
        Assert.Equal("send=1\n", File.ReadAllText(Path.Combine(temp, CrashReports.ChoiceName)));
        CrashReports.BeforePlay(temp, send: false);
        Assert.False(File.Exists(Path.Combine(temp, CrashReports.ChoiceName)));
    }
}
