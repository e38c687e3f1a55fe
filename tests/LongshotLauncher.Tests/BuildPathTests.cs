using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using LongshotLauncher.Core;

namespace LongshotLauncher.Tests;

/// <summary>The build wizard's path: finding the game files, the PC check, the FSR library and the build reports.</summary>
public sealed class BuildPathTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps folders apart, and since xUnit makes a new instance for each test,
    /// each test gets its own tree.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "buildpath-tests-" + Guid.NewGuid().ToString("N"));

    public BuildPathTests() => Directory.CreateDirectory(root);

    /// <summary>
    /// Recursive delete, so whatever a test leaves behind goes with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    private string Write(string relative, string text)
    {
        string path = Path.Combine(root, relative);
        // Parent folders are made first so callers can name nested paths such as
        // dump/romfs/data.bin directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void FindsDumpFilesAndRomfsExefsPairsAndFollowsAMovedFolder()
    {
        // Three characters of text make a three-byte file, which is the size expected from Find
        // below.
        string nup = Write("Downloads/Longshot.NUP", "abc");
        Write("Downloads/notes.txt", "x");
        Write("Downloads/dump/romfs/data.bin", "x");
        Write("Downloads/dump/exefs/main", "x");
        Write("Downloads/a/b/c/deep.nx", "x");

        // Find takes (folder, label) pairs, and the label comes back on each result as Where.
        var found = GameFiles.Find([(Path.Combine(root, "Downloads"), "Downloads")]);

        // Only two results come back: the .NUP file and the romfs/exefs pair. The text file and
        // the file three folders down are not reported.
        Assert.Equal(2, found.Count);
        var file = found.Single(f => !f.Folders);
        Assert.Equal((nup, 3L, "Downloads"), (file.Path, file.Size, file.Where));
        Assert.Equal(new BuildSource.Nup(nup), file.Source);
        var pair = found.Single(f => f.Folders);
        // A pair is named after the folder that holds both parts, and it carries romfs as Path and
        // exefs separately.
        string romfs = Path.Combine(root, "Downloads", "dump", "romfs"), exefs = Path.Combine(root, "Downloads", "dump", "exefs");
        Assert.Equal(("dump", romfs, exefs), (pair.Name, pair.Path, pair.Exefs));
        // A dropped folder holding both is the same pair; romfs alone needs its exefs picked too.
        Assert.Equal(pair with { Where = "Dropped" }, GameFiles.FromPath(Path.Combine(root, "Downloads", "dump"), "Dropped"));
        // A romfs folder on its own gives null, and so does an unrelated file.
        Assert.Null(GameFiles.FromPath(romfs, "Picked"));
        Assert.Null(GameFiles.FromPath(Path.Combine(root, "Downloads", "notes.txt"), "Picked"));

        // Follow re-roots the paths from the old folder onto the new one, so Downloads/dump/romfs
        // becomes Games/dump/romfs.
        var moved = pair.Follow(Path.Combine(root, "Downloads"), Path.Combine(root, "Games"));
        Assert.Equal(new BuildSource.Folders(Path.Combine(root, "Games", "dump", "romfs"), Path.Combine(root, "Games", "dump", "exefs")), moved.Source);
        // A file that does not lie under the "from" folder comes back unchanged.
        Assert.Equal(file, file.Follow(Path.Combine(root, "Other"), Path.Combine(root, "Games")));
    }

    [Fact]
    public void TheFsrLibraryMustBeASharedLibrary()
    {
        string text = Write("amd_fidelityfx_upscaler_vk.so", "not a library");
        Assert.Contains("not a 64-bit Linux library", FsrLibrary.Check(text));
        // Installing the same file throws instead of copying it.
        Assert.Throws<InvalidDataException>(() => FsrLibrary.Install(text, root));
    }

    [Fact]
    public void ThePcCheckGivesTheWorstVerdictOfItsFacts()
    {
        IReadOnlyList<string> amd = ["AMD"];
        // 100L << 30 is 100 GiB of free space, and the list names the graphics vendors. These
        // values, with true and 16 and 32, give Green, and each line below changes one fact from
        // this baseline.
        Assert.Equal(RequirementStatus.Green, SystemRequirements.Judge(true, 16, 32, 100L << 30, "/", amd).Status);
        // Facts that could not be read do not count against the PC.
        Assert.Equal(RequirementStatus.Green, SystemRequirements.Judge(true, 16, 32, null, "/", null).Status);
        Assert.Equal(RequirementStatus.Yellow, SystemRequirements.Judge(true, 6, 32, 100L << 30, "/", amd).Status);
        Assert.Equal(RequirementStatus.Yellow, SystemRequirements.Judge(true, 16, 12, 100L << 30, "/", amd).Status);
        // 59 GiB free is enough to drop the verdict to Yellow.
        Assert.Equal(RequirementStatus.Yellow, SystemRequirements.Judge(true, 16, 32, 59L << 30, "/", amd).Status);
        // An empty vendor list lowers the verdict, unlike the null list above.
        Assert.Equal(RequirementStatus.Yellow, SystemRequirements.Judge(true, 16, 32, 100L << 30, "/", []).Status);
        // Two facts are low here (2, and 10 GiB), and the result is Red. The two lines that follow
        // show that 4 in the third place, or false first, is Red on its own.
        Assert.Equal(RequirementStatus.Red, SystemRequirements.Judge(true, 2, 32, 10L << 30, "/", amd).Status);
        Assert.Equal(RequirementStatus.Red, SystemRequirements.Judge(true, 16, 4, 100L << 30, "/", amd).Status);
        Assert.Equal(RequirementStatus.Red, SystemRequirements.Judge(false, 16, 32, 100L << 30, "/", amd).Status);
    }

    /// <summary>Answers every post with what answer gives, keeping what was posted.</summary>
    private sealed class Server(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        public string? Posted { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering so the test can compare it byte for byte with the
            // JSON built locally.
            Posted = await request.Content!.ReadAsStringAsync(cancellationToken);
            // The answer factory is called per request, so each post gets a fresh response object.
            return answer();
        }
    }

    private static async Task<(BuildReports.Answer Answer, string? Posted)> Post(string json, HttpStatusCode status, string body)
    {
        var server = new Server(() => new HttpResponseMessage(status) { Content = new StringContent(body) });
        // The example URL is never contacted, because the handler answers in-process.
        var answer = await BuildReports.SendAsync(new HttpClient(server), json, CancellationToken.None, "https://reports.example/telemetry/build");
        return (answer, server.Posted);
    }

    [Fact]
    public async Task AReportGoesAsShownWithoutTheHomeAndTheServerAnswerIsRead()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // BuildReports.KindOf(true, false, true) comes out as "go back" in the JSON. The reason
        // text embeds the home folder so that its removal can be checked.
        var failure = new BuildReports.Failure("v1.0.0", "v2.0.0", "stable", BuildReports.KindOf(true, false, true), "Linux", "16 GB, 8 threads",
            "memory 16 GB", "no room in " + Path.Combine(home, "builds"), null, ["line 1"], "failed", "CPU",
            new Dictionary<string, (double, double, bool)> { ["read"] = (1, 12.5, true) }, false);
        string json = BuildReports.Json(failure);

        var (sent, posted) = await Post(json, HttpStatusCode.OK, """{"outcome":"sent","link":"https://git.example/issues/7"}""");
        // The body sent is exactly what Json returned: what the player is shown is what goes.
        Assert.Equal(json, posted);
        var read = JsonDocument.Parse(posted!).RootElement;
        Assert.Equal("go back", read.GetProperty("kind").GetString());
        Assert.Equal(12.5, read.GetProperty("stages").GetProperty("read").GetProperty("seconds").GetDouble());
        // Json leaves the home folder path out of "why", although the failure's text held it.
        Assert.DoesNotContain(home, read.GetProperty("why").GetString());
        Assert.Equal(new BuildReports.Answer(BuildReports.Outcome.Sent, null, "https://git.example/issues/7"), sent);

        Assert.Equal(new BuildReports.Answer(BuildReports.Outcome.Duplicate, "seen", null),
            (await Post(json, HttpStatusCode.OK, """{"outcome":"duplicate","detail":"seen"}""")).Answer);
        // A 429 status with an empty body is read as Limited.
        Assert.Equal(BuildReports.Outcome.Limited, (await Post(json, HttpStatusCode.TooManyRequests, "")).Answer.Outcome);
        // A 500 status with a non-JSON body becomes Failed, with a detail made from the status
        // code and its reason phrase.
        Assert.Equal(new BuildReports.Answer(BuildReports.Outcome.Failed, "HTTP 500 Internal Server Error", null),
            (await Post(json, HttpStatusCode.InternalServerError, "<html>")).Answer);
    }
}
