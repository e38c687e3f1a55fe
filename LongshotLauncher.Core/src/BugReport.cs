using System.Runtime.InteropServices;

namespace LongshotLauncher.Core;

/// <summary>The facts at the top of every bug report file: what build, what machine, what could have
/// touched the network, so whoever receives the file knows what to do with the rest.</summary>
public sealed record ReportFacts(string Launcher, string System, string Network);

/// <summary>The bug report files themselves.</summary>
public static class BugReport
{
	/// <summary>How many launcher log lines a bug report file carries.</summary>
	public const int LogLines = 200;

	/// <summary>The text of a bug report: the facts, what happened, any further details, the tail of the
	/// launcher log and where that log lives, scrubbed of the user's home.</summary>
	public static string Make(ReportFacts facts, string what, IEnumerable<string>? more = null,
		IReadOnlyList<string>? log = null, string? home = null, string? logFile = null)
	{
		// The namespace is fully qualified because this class's method System hides the System
		// namespace here.
		var lines = new global::System.Text.StringBuilder();
		lines.AppendLine(facts.Launcher);
		lines.AppendLine(facts.System);
		lines.AppendLine(facts.Network);
		// The description stays on one line: "a\nb" becomes "a / b".
		lines.AppendLine($"what happened: {what.ReplaceLineEndings(" / ")}");
		// The details are enumerated once. With none, no blank separator is written.
		var details = more?.ToList() ?? new List<string>();
		if (details.Count > 0)
		{
			lines.AppendLine();
			foreach (string line in details) lines.AppendLine(line);
		}
		// Only a null log reads the last 200 lines from LauncherLog. An empty list passed in is
		// used as given and prints "launcher log: empty".
		var tail = log ?? LauncherLog.Tail(LogLines);
		lines.AppendLine();
		lines.AppendLine(tail.Count > 0 ? $"launcher log, its last {tail.Count} lines:" : "launcher log: empty");
		foreach (string line in tail) lines.AppendLine(line);
		// A null or empty log path drops the log-file line.
		string file = logFile ?? LauncherLog.FilePath;
		if (!string.IsNullOrEmpty(file))
			lines.AppendLine($"launcher log file: {file} (beside it: the run before, launcher.1.log, "
			               + "and a shortcut's Play, play.log)");
		// Scrubbing runs over the whole text, so paths inside the details and log lines are
		// covered too.
		return Privacy.Scrub(lines.ToString(), home);
	}

	/// <summary>The system fact line: the OS, the architecture and the runtime.</summary>
	public static string System() => $"{RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}, .NET {Environment.Version}";

	/// <summary>The network fact line: which hosts are tried, and the proxy's authority only.</summary>
	public static string Network(bool cdn, Uri? proxy) =>
		$"network: {(cdn ? "git-cdn.games-host.example first, then git.games-host.example" : "git.games-host.example only (LONGSHOT_LAUNCHER_NO_CDN=1)")}; "
		+ $"proxy: {proxy?.Authority ?? "none"}";
}
