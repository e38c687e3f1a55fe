// Stands in for the servers the launcher cannot reach here: git.ralvirel.dev (its Forgejo release API, the release
// downloads and the source archives), beanstalk.ralvirel.dev (its list of open pull requests) and the build- and
// performance-report endpoints (reports.example, data-services.example). It listens on 127.0.0.1 only; the launcher
// is sent to it by LONGSHOT_LAUNCHER_SERVER=127.0.0.1:<port>, which keeps the host asked for in the Host header, and
// the tools' perf_report.py by STUB_PERF_SERVER. Every answer is computed from the folder of releases it is given:
// hashes, sizes, signatures and pages.
//
// The folder:
//   <owner>/<repo>/releases/<tag>/...          one release: each file is an asset, but notes.md, the release's body
//   <owner>/<repo>/pulls/<number>/pull.json    Beanstalk's fields of one open pull request (title, author, labels...)
//   <owner>/<repo>/pulls/<number>/<top>/...    its source: the archive holds <top>/, and its head is a hash of it
//   reports/<host>/<n>.json                    the build reports posted, as they came (written by the server)
//   reports/<host>/perf/<n>.json               the games' performance reports posted, the same way
//   server-key.pem, trust.pem                  the signing key, made at the first start, and its public half
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LongshotLauncher.Stubs;

/// <summary>The stand-in server, started on a folder of releases and a port (0 for any free one).</summary>
public sealed class ReleaseServer : IAsyncDisposable
{
    /// <summary>The release's body: the one file of a release folder that is not an asset.</summary>
    public const string Notes = "notes.md";
    const string Sums = "SHA256SUMS", Sig = "SHA256SUMS.sig";
    /// <summary>A release's tag; the publisher marks everything else (the nightlies) a prerelease.</summary>
    static readonly Regex StableTag = new(@"^v\d+\.\d+\.\d+$");

    readonly WebApplication app;
    readonly ECDsa key;
    readonly Lock filing = new();
    int stopped;

    public string Root { get; }
    public int Port { get; private set; }
    /// <summary>The public key's PEM, for LONGSHOT_LAUNCHER_TRUST.</summary>
    public string TrustFile => Path.Combine(Root, "trust.pem");
    public string ReportsFolder => Path.Combine(Root, "reports");

    ReleaseServer(string root, WebApplication app, ECDsa key)
    {
        Root = root;
        this.app = app;
        this.key = key;
    }

    public static async Task<ReleaseServer> StartAsync(string root, int port)
    {
        root = Path.GetFullPath(root);
        Directory.CreateDirectory(root);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var server = new ReleaseServer(root, builder.Build(), Key(root));
        server.Map();
        await server.app.StartAsync();
        server.Port = new Uri(server.app.Urls.First()).Port;
        return server;
    }

    /// <summary>Until Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    /// <summary>Stops it; a second time does nothing.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref stopped, 1) == 1) return;
        await app.StopAsync();
        await app.DisposeAsync();
        key.Dispose();
    }

    /// <summary>The key kept in the folder, so a restarted server signs as before; its public half beside it.</summary>
    static ECDsa Key(string root)
    {
        var file = Path.Combine(root, "server-key.pem");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(file)) key.ImportFromPem(File.ReadAllText(file));
        else File.WriteAllText(file, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(root, "trust.pem"), key.ExportSubjectPublicKeyInfoPem());
        return key;
    }

    void Map()
    {
        app.MapGet("/api/v1/repos/{owner}/{repo}/releases", (HttpContext c, string owner, string repo, int? limit, int? page) =>
        {
            var folder = Path.Combine(Root, owner, repo);
            if (!Directory.Exists(folder)) return Missing("repository");
            var releases = Path.Combine(folder, "releases");
            var all = Directory.Exists(releases)
                ? Directory.EnumerateDirectories(releases).Select(d => (Dir: d, At: Published(d)))
                    .OrderByDescending(r => r.At).ThenByDescending(r => Path.GetFileName(r.Dir), StringComparer.Ordinal).ToList()
                : [];
            int size = limit ?? 50;
            int skip = (Math.Max(page ?? 1, 1) - 1) * size;
            return Json(new JsonArray([.. all.Skip(skip).Take(size).Select(r => Release(c, owner, repo, r.Dir))]));
        });

        app.MapGet("/api/v1/repos/{owner}/{repo}/releases/tags/{tag}", (HttpContext c, string owner, string repo, string tag) =>
            Directory.Exists(Path.Combine(Root, owner, repo, "releases", tag))
                ? Json(Release(c, owner, repo, Path.Combine(Root, owner, repo, "releases", tag)))
                : Missing("release"));

        app.MapGet("/{owner}/{repo}/releases/download/{tag}/{name}", (string owner, string repo, string tag, string name) =>
        {
            var dir = Path.Combine(Root, owner, repo, "releases", tag);
            if (!Directory.Exists(dir)) return Missing("release");
            var file = Path.Combine(dir, name);
            return name switch
            {
                Sums => Results.Bytes(SumsOf(dir), "text/plain"),
                Sig => Results.Bytes(SigOf(SumsOf(dir)), "text/plain"),
                _ when File.Exists(file) => Results.File(file, "application/octet-stream"),
                _ => Missing("file"),
            };
        });

        app.MapGet("/api/v1/repos/{owner}/{repo}/archive/{archive}", (string owner, string repo, string archive) =>
        {
            var pulls = Path.Combine(Root, owner, repo, "pulls");
            if (!archive.EndsWith(".tar.gz", StringComparison.Ordinal) || !Directory.Exists(pulls))
                return Missing("archive");
            var commit = archive[..^".tar.gz".Length];
            var top = Directory.EnumerateDirectories(pulls).Select(Top).FirstOrDefault(t => t is not null && HeadOf(t) == commit);
            if (top is null) return Missing("commit");
            using var bytes = new MemoryStream();
            using (var gzip = new GZipStream(bytes, CompressionLevel.Fastest, leaveOpen: true))
                TarFile.CreateFromDirectory(top, gzip, includeBaseDirectory: true);
            return Results.Bytes(bytes.ToArray(), "application/gzip");
        });

        // Beanstalk's open pull requests, of every repository in the folder, newest first.
        app.MapGet("/api/v1/public/pulls", () =>
        {
            var pulls = Directory.EnumerateDirectories(Root).SelectMany(Directory.EnumerateDirectories)
                .Select(repo => Path.Combine(repo, "pulls")).Where(Directory.Exists).SelectMany(Directory.EnumerateDirectories)
                .Where(d => int.TryParse(Path.GetFileName(d), out _) && Top(d) is not null)
                .OrderByDescending(d => int.Parse(Path.GetFileName(d)))
                .Select(d =>
                {
                    var json = Path.Combine(d, "pull.json");
                    var pull = File.Exists(json) ? JsonNode.Parse(File.ReadAllText(json))!.AsObject() : [];
                    pull["number"] = int.Parse(Path.GetFileName(d));
                    pull["head"] = HeadOf(Top(d)!);
                    return (JsonNode)pull;
                });
            return Json(new JsonObject { ["pulls"] = new JsonArray([.. pulls]) });
        });

        // Both build-report endpoints: each report is kept as it came, numbered in its host's folder.
        app.MapPost("/telemetry/build", (HttpContext c) => Keep(c, ""));
        // The games' performance reports, which the tools' perf_report.py sends: kept the same way, in its perf/.
        app.MapPost("/telemetry/perf", (HttpContext c) => Keep(c, "perf"));
    }

    async Task<IResult> Keep(HttpContext c, string kind)
    {
        using var body = new MemoryStream();
        await c.Request.Body.CopyToAsync(body);
        var folder = Path.Combine(ReportsFolder, c.Request.Host.Host, kind);
        lock (filing)
        {
            Directory.CreateDirectory(folder);
            var n = Directory.EnumerateFiles(folder, "*.json").Count() + 1;
            File.WriteAllBytes(Path.Combine(folder, $"{n:D4}.json"), body.ToArray());
        }
        return Results.Ok();
    }

    /// <summary>One release as Forgejo's API gives it, with its download addresses on the host that was asked.</summary>
    JsonObject Release(HttpContext c, string owner, string repo, string dir)
    {
        var tag = Path.GetFileName(dir);
        var web = $"https://{c.Request.Host.Value}/{owner}/{repo}";
        JsonObject Asset(string name, long size) => new()
        {
            ["name"] = name,
            ["size"] = size,
            ["browser_download_url"] = $"{web}/releases/download/{Uri.EscapeDataString(tag)}/{Uri.EscapeDataString(name)}",
        };
        var sums = SumsOf(dir);
        var notes = Path.Combine(dir, Notes);
        return new JsonObject
        {
            ["tag_name"] = tag,
            ["body"] = File.Exists(notes) ? File.ReadAllText(notes) : "",
            ["html_url"] = $"{web}/releases/tag/{Uri.EscapeDataString(tag)}",
            ["prerelease"] = !StableTag.IsMatch(tag),
            ["published_at"] = Published(dir).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["assets"] = new JsonArray([
                .. Assets(dir).Select(f => Asset(Path.GetFileName(f), new FileInfo(f).Length)),
                Asset(Sums, sums.Length),
                Asset(Sig, SigOf(sums).Length)]),
        };
    }

    static IEnumerable<string> Assets(string dir) =>
        Directory.EnumerateFiles(dir).Where(f => Path.GetFileName(f) is not (Notes or Sums or Sig)).Order(StringComparer.Ordinal);

    /// <summary>When the release was last published: its newest file.</summary>
    static DateTime Published(string dir) =>
        Directory.EnumerateFiles(dir).Select(File.GetLastWriteTimeUtc).Append(Directory.GetLastWriteTimeUtc(dir)).Max();

    /// <summary>"&lt;sha256&gt;  &lt;name&gt;" for each of the release's files.</summary>
    byte[] SumsOf(string dir) =>
        Encoding.UTF8.GetBytes(string.Concat(Assets(dir).Select(f => $"{Hash(f)}  {Path.GetFileName(f)}\n")));

    /// <summary>ECDSA P-256 over SHA-256, DER, in base64: what the launcher's SignedSums.Open checks.</summary>
    byte[] SigOf(byte[] sums) =>
        Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(sums, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) + "\n");

    static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>A pull request's source: the folder beside its pull.json.</summary>
    static string? Top(string pull) => Directory.EnumerateDirectories(pull).Order(StringComparer.Ordinal).FirstOrDefault();

    /// <summary>The head commit a pull request's source is: a SHA-1 over its files' paths and contents.</summary>
    static string HeadOf(string top)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var file in Directory.EnumerateFiles(top, "*", SearchOption.AllDirectories)
                     .Select(f => Path.GetRelativePath(top, f).Replace('\\', '/')).Order(StringComparer.Ordinal))
        {
            sha.AppendData(Encoding.UTF8.GetBytes(file + "\0"));
            sha.AppendData(File.ReadAllBytes(Path.Combine(top, file)));
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    static IResult Missing(string what) => Results.Json(new { message = what + " not found" }, statusCode: 404);
}
