using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LongshotLauncher.Core;

/// <summary>
/// The build's reports to the team: the summary each build sends when performance statistics are on, and the failure
/// report the player sends from the problem page. Both are one JSON object, posted as is; the text is made once and
/// shown to the player before it goes, so what he reads is what is sent.
/// </summary>
public static class BuildReports
{
    /// <summary>The one client the reports go out through; a report is small, so it waits little.</summary>
    public static HttpClient Http { get; } = new(new LocalServer(new SocketsHttpHandler())) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// One build that stopped, or finished: which launcher built what and how, on what PC, why it stopped, the last
    /// error the tools printed, the log's tail (empty in an automatic summary), how it ended ("completed", "failed",
    /// "cancelled", "terminated"), each stage's progress and time, and whether it was sent without the player asking.
    /// </summary>
    public sealed record Failure(string Launcher, string Version, string Channel, string Kind, string System, string Pc,
        string Settings, string Why, string? LastError, IReadOnlyList<string> Log, string Outcome, string Cpu,
        IReadOnlyDictionary<string, (double Fraction, double Seconds, bool Done)> Stages, bool Automatic);

    /// <summary>Lets one of several ways a build can end send its summary, whichever comes first, from any
    /// thread.</summary>
    public sealed class Once
    {
        private int claimed;

        /// <summary>True the first time only.</summary>
        public bool Claim() => Interlocked.Exchange(ref claimed, 1) == 0;
    }

    /// <summary>How the server took a report. Sent: it is filed; Duplicate and Limited: the server turned it away
    /// and says why in the answer's detail; Failed: it never got there, or the server failed.</summary>
    public enum Outcome
    {
        Sent,
        Duplicate,
        Limited,
        Failed,
    }

    /// <summary>The server's answer: how it took the report, what it said, and where the report can be seen.</summary>
    public sealed record Answer(Outcome Outcome, string? Detail, string? Link);

    /// <summary>What kind of build it was, as reports name it.</summary>
    public static string KindOf(bool update, bool rebuild, bool older) =>
        update ? (older ? "go back" : "update") : rebuild ? "rebuild" : "build";

    /// <summary>
    /// The report as sent, with the player's home and name taken out of every text in it (<see cref="Privacy"/>), since
    /// it is filed where others read it. Indented, as the player reads it first.
    /// </summary>
    public static string Json(Failure failure)
    {
        using var buffer = new MemoryStream();
        using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartObject();
            json.WriteString("launcher", failure.Launcher);
            json.WriteString("version", failure.Version);
            json.WriteString("channel", failure.Channel);
            json.WriteString("kind", failure.Kind);
            json.WriteString("outcome", failure.Outcome);
            json.WriteBoolean("automatic", failure.Automatic);
            json.WriteString("system", failure.System);
            json.WriteString("cpu", failure.Cpu);
            json.WriteString("pc", failure.Pc);
            json.WriteString("settings", failure.Settings);
            json.WriteString("why", Privacy.Scrub(failure.Why));
            if (failure.LastError is { } last)
            {
                json.WriteString("last_error", Privacy.Scrub(last));
            }
            else
            {
                json.WriteNull("last_error");
            }
            json.WriteStartObject("stages");
            foreach (var (id, (fraction, seconds, done)) in failure.Stages)
            {
                json.WriteStartObject(id);
                json.WriteNumber("fraction", fraction);
                json.WriteNumber("seconds", seconds);
                json.WriteBoolean("done", done);
                json.WriteEndObject();
            }
            json.WriteEndObject();
            json.WriteStartArray("log");
            foreach (string line in failure.Log)
            {
                json.WriteStringValue(Privacy.Scrub(line));
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Has <paramref name="make"/> run through <paramref name="post"/> (onto the UI thread) and waits for what it
    /// makes, at most <paramref name="within"/>: at SIGTERM the process has only moments left. Null when it took
    /// longer, or made nothing.
    /// </summary>
    public static string? OnWindow(Action<Action> post, Func<string?> make, TimeSpan within)
    {
        var made = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        post(() =>
        {
            try
            {
                made.TrySetResult(make());
            }
            catch (Exception e)
            {
                made.TrySetException(e);
            }
        });
        return made.Task.Wait(within) ? made.Task.Result : null;
    }

    /// <summary>
    /// Posts the report to <paramref name="url"/> and reads the answer. The server answers with a JSON object:
    /// <c>outcome</c> ("sent", "duplicate" or "limited"), <c>detail</c> (its words, for the player) and <c>link</c>
    /// (where the report can be seen). Without an outcome, the HTTP status tells: 2xx sent, 409 duplicate, 429
    /// limited, anything else failed. A post that does not get through is Failed, with why.
    /// </summary>
    public static async Task<Answer> SendAsync(HttpClient http, string json, CancellationToken ct, string url)
    {
        Answer answer;
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content, ct).ConfigureAwait(false);
            answer = Read(response.StatusCode, response.ReasonPhrase, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or IOException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            answer = new Answer(Outcome.Failed, e.Message, null);
        }
        LauncherLog.Add($"build report to {LauncherLog.Link(url)}: {answer.Outcome}{(answer.Detail is { } d ? ": " + d : "")}");
        return answer;
    }

    /// <summary>The server's answer from its status and body.</summary>
    private static Answer Read(HttpStatusCode status, string? reason, string body)
    {
        string? outcome = null, detail = null, link = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                outcome = Text(doc.RootElement, "outcome");
                detail = Text(doc.RootElement, "detail");
                link = Text(doc.RootElement, "link");
            }
        }
        catch (JsonException)
        {
            // A body that is no JSON (a proxy's error page, say) leaves the status to tell.
        }
        bool ok = (int)status is >= 200 and < 300;
        var said = outcome switch
        {
            "sent" when ok => Outcome.Sent,
            "duplicate" => Outcome.Duplicate,
            "limited" => Outcome.Limited,
            null when ok => Outcome.Sent,
            null when status == HttpStatusCode.Conflict => Outcome.Duplicate,
            null when status == HttpStatusCode.TooManyRequests => Outcome.Limited,
            _ => Outcome.Failed,
        };
        return new Answer(said, detail ?? (said == Outcome.Failed ? $"HTTP {(int)status} {reason}".TrimEnd() : null), link);
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
