using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace LongshotLauncher.Core;

// Runs the build's tools as child processes. Output is delivered line by line as it
// arrives; cancelling kills the whole process tree.

public static class MakeGameRun
{
	public static async Task<int> RunAsync(ProcessStartInfo start, Action<string> stdout, Action<string> stderr, CancellationToken cancel = default)
	{
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		// Redirecting output requires the process to be started without the shell.
		start.UseShellExecute = false;
		using var p = new Process { StartInfo = start };

		var outDone = new TaskCompletionSource();
		var errDone = new TaskCompletionSource();
		// A null line marks the end of its stream, so everything before it has already been handed
		// on.
		p.OutputDataReceived += (_, e) => { if (e.Data == null) outDone.TrySetResult(); else stdout(e.Data); };
		p.ErrorDataReceived += (_, e) => { if (e.Data == null) errDone.TrySetResult(); else stderr(e.Data); };

		p.Start();
		p.BeginOutputReadLine();
		p.BeginErrorReadLine();

		// Kill(true) also ends the child's own children. A process that has already exited, or
		// can't be killed, throws here, and that is ignored.
		using (cancel.Register(() => { try { p.Kill(true); } catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException) { } }))
		{
			// Waits without the token, so a cancelled run still waits for the killed process to
			// exit before its code is read.
			await p.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
			// Gives both streams up to five seconds to drain after exit. A timeout is swallowed,
			// so the run never waits longer than that for them.
			await Task.WhenAll(outDone.Task, errDone.Task).WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
		}
		// A cancelled run throws rather than returning the exit code of a killed process.
		cancel.ThrowIfCancellationRequested();
		return p.ExitCode;
	}

	// Refuse only where Windows itself would: directories it cannot even open.
	public static string? Blocked(MakeGameCommand command, bool windows, Func<string, bool>? listable = null)
	{
		if (windows && Disk.Unlistable(command.WorkingDirectory, listable) is { } above)
			return string.Format(CultureInfo.InvariantCulture,
				"{0} {1}, a folder above Longshot's build tools, so they can't start. Move Longshot's folder out of it (for example to C:\\Longshot) and start Longshot from there.",
				"Windows doesn't let programs look inside", above);
		return null;
	}

	// Runs the command's check. Standard output is collected under a lock; of standard
	// error only the last line that isn't blank is kept.
	public static async Task<GameCheck> CheckAsync(MakeGameCommand command, bool windows, CancellationToken cancel = default)
	{
		var lines = new List<string>();
		var lastError = "";
		var exitCode = await RunAsync(command.Start(command.Check, windows),
			l => { lock (lines) lines.Add(l); },
			l => { if (!string.IsNullOrWhiteSpace(l)) lastError = l; },
			cancel).ConfigureAwait(false);

		List<string> snapshot;
		// Copied under the lock, because after the drain timeout output callbacks may still be
		// adding lines.
		lock (lines) snapshot = [..lines];
		return GameCheck.Read(snapshot, lastError, exitCode);
	}

	// The mark a build from an installer file leaves in the game folder, naming the file (BuildRegistry.UnpackStamp).
	private const string UnpackMark = ".longshot_romfs";

	// Runs the build through run (the app's child runner, which keeps hold of the process). A build that
	// unpacks the installer file nup into folder first drops the folder's old mark, as its files are
	// about to change, and on success writes the file's stamp, so a later build can tell where they came from.
	public static async Task<int> Async(MakeGameCommand command, string folder, string? nup, bool unpacks,
		Func<ProcessStartInfo, Action<string>, Action<string>, CancellationToken, Task<int>> run,
		CancellationToken cancel, Action<string> stdout, Action<string> stderr)
	{
		var mark = Path.Combine(folder, UnpackMark);
		// Taken before the run, so it names the file as the build read it.
		var stamp = unpacks && nup is not null ? BuildRegistry.UnpackStamp(nup) : null;
		if (unpacks && File.Exists(mark)) File.Delete(mark);
		var code = await run(command.Start(command.Arguments, command.Windows), stdout, stderr, cancel).ConfigureAwait(false);
		if (code == 0 && stamp is not null && Directory.Exists(folder)) File.WriteAllText(mark, stamp);
		return code;
	}
}
