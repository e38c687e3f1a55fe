using System.Diagnostics;
using LongshotLauncher.Core;

namespace LongshotLauncher.Tests;

public sealed class MakeGameCommandTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("makegame-").FullName;
    /// <summary>
    /// Each read makes a new LauncherHome on the same path, so only its SDK paths are used.
    /// </summary>
    LauncherHome Home => new(Path.Combine(dir, "home"));

    public void Dispose() => Toolchains.DeleteTree(dir);

    /// <summary>A Linux-layout toolchain whose make_game.py is <paramref name="script"/>.</summary>
    Toolchain Tools(string script, bool fsrHeaders = false)
    {
        var chain = new Toolchain("v3.1.0", Path.Combine(dir, "tools"), ListKind.Linux, null);
        Directory.CreateDirectory(Path.Combine(chain.ToolsRoot, "nx2"));
        // For reads this text: the --fetch-xess-runtime flag appears only when the script mentions
        // that option.
        File.WriteAllText(chain.MakeGame, script);
        if (fsrHeaders)
        {
            // On Linux, this header file is what allows --fsr.
            Directory.CreateDirectory(Path.Combine(chain.ToolsRoot, "include", "ffx_api"));
            File.WriteAllText(Path.Combine(chain.ToolsRoot, "include", "ffx_api", "ffx_api.h"), "");
        }
        return chain;
    }

    static BuildRequest Request(BuildSource source) =>
        new(source, "/g/game", "EN-us", "/w", 8, 16, true, true, true, true, true, "/g/old", GamePlay.IntelCompilesOneAtATime, true, true, true);

    [Fact]
    public void EveryChoiceMadeIsOnTheCommandLine()
    {
        var home = Home;
        var tools = Tools("parser.add_argument('--fetch-xess-runtime')");
        var command = MakeGameCommand.For(tools, Request(new BuildSource.Nup("/d/game.nup")), Platform.Windows, home, "/l/launcher");

        // The language "EN-us" is passed as "en-US". Each SDK flag is followed by its folder under
        // the launcher home.
        Assert.Equal(["--nup", "/d/game.nup", "--out", "/g/game", "--work", "/w", "--jobs", "8", "--memory-gb", "16", "--language", "en-US",
            "--shader-caches-from", "/g/old", "--dlss", "--ngx-sdk", home.NgxSdk, "--fsr", "--ffx-sdk", home.FfxSdk,
            "--fetch-xess-runtime", "--xess-sdk", home.XessSdk, "--launcher", "/l/launcher"], command.Arguments);
        // The check command keeps only the source, --check, the work folder and the launcher.
        Assert.Equal(["--nup", "/d/game.nup", "--check", "--work", "/w", "--launcher", "/l/launcher"], command.Check);
        var start = command.Start(command.Arguments, windows: true);
        Assert.Equal((tools.Python, tools.ToolsRoot), (start.FileName, start.WorkingDirectory));
        // Python is run with -I (isolated), -B (no bytecode files), -u (unbuffered) and -X utf8,
        // then the script, then the arguments.
        Assert.Equal(["-I", "-B", "-u", "-X", "utf8", tools.MakeGame, .. command.Arguments], start.ArgumentList);
        // These two environment values are set on the start info.
        Assert.Equal(("1", "0"), (start.Environment["LONGSHOT_NO_UPDATE_CHECK"], start.Environment[GamePlay.IntelCompilesVar]));
    }

    [Fact]
    public void OnlyWhatIsLicensedAndWhatTheToolsCanBuildIsAskedFor()
    {
        var request = Request(new BuildSource.Folders("/r", "/e")) with
        { DlssLicense = false, Shaders = false, MemoryGb = null, Language = null, Caches = null };

        var linux = MakeGameCommand.For(Tools("parser.add_argument('--fetch-xess-runtime')"), request, Platform.Linux, Home, null);
        var headers = MakeGameCommand.For(Tools("", fsrHeaders: true), request, Platform.Linux, Home, null);
        var windows = MakeGameCommand.For(Tools("no such option"), request, Platform.Windows, Home, null);
        var check = MakeGameCommand.ForCheck(Tools(""), new BuildSource.Update("/g/game"), Platform.Linux, Home, null, "/w");

        // No XeSS fetch flag appears here, though the script mentions it. No --fsr appears either,
        // for lack of the header file.
        Assert.Equal(["--romfs", "/r", "--exefs", "/e", "--out", "/g/game", "--work", "/w", "--jobs", "8", "--no-shaders"], linux.Arguments);
        // The first 11 arguments match the Linux line, so only the tail differs. On Windows, FSR
        // is asked for without the header file.
        Assert.Equal(["--fsr", "--ffx-sdk", Home.FfxSdk], headers.Arguments.Skip(11));
        Assert.Equal(["--fsr", "--ffx-sdk", Home.FfxSdk], windows.Arguments.Skip(11));
        // An update source reads from the existing build, and with no launcher path there is no
        // --launcher flag.
        Assert.Equal(["--from-build", "/g/game", "--check", "--work", "/w"], check.Check);
    }

    [Fact]
    public async Task ABuildFromAnInstallerFileMarksTheFolderOnlyOnceItSucceeds()
    {
        var command = MakeGameCommand.For(Tools(""), Request(new BuildSource.Nup("/d/game.nup")), Platform.Linux, Home, null);
        var nup = Path.Combine(dir, "game.nup");
        File.WriteAllText(nup, "12345");
        var game = Directory.CreateDirectory(Path.Combine(dir, "game")).FullName;
        var mark = Path.Combine(game, ".longshot_romfs");
        // A stale mark from another file stands in for an earlier unpack.
        File.WriteAllText(mark, "unpacked by this builder: other.nup 1");
        ProcessStartInfo? ran = null;
        var code = 1;
        Task<int> Run(ProcessStartInfo start, Action<string> stdout, Action<string> stderr, CancellationToken cancel)
        {
            ran = start;
            return Task.FromResult(code);
        }

        Assert.Equal(1, await MakeGameRun.Async(command, game, nup, true, Run, default, _ => { }, _ => { }));
        // A failed run removes the mark.
        Assert.False(File.Exists(mark));
        code = 0;
        Assert.Equal(0, await MakeGameRun.Async(command, game, nup, true, Run, default, _ => { }, _ => { }));
        // A successful run writes the installer's UnpackStamp as the mark.
        Assert.Equal(BuildRegistry.UnpackStamp(nup), File.ReadAllText(mark));
        // Six entries lead: the four interpreter flags with the utf8 value, then the script path,
        // as seen in the first test.
        Assert.Equal(command.Arguments, ran!.ArgumentList.Skip(6));
    }
}
