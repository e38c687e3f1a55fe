using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LongshotLauncher.Core;

/// <summary>
/// Opens a TCP stream to a host by racing its addresses (happy eyeballs). The resolved addresses are filtered,
/// interleaved by family and tried one after another. A new attempt starts when the stagger passes or when an
/// attempt fails. The first to connect wins, and the others are stopped and disposed. Every lookup and attempt is
/// written to the launcher log.
/// </summary>
public static class Connections
{
	public static readonly TimeSpan Stagger = TimeSpan.FromMilliseconds(250);

	public static async ValueTask<Stream> OpenAsync(
		string host,
		int port,
		Func<string, CancellationToken, Task<IPAddress[]>> resolve,
		Func<IPEndPoint, CancellationToken, ValueTask<Stream>> connect,
		CancellationToken cancel,
		Func<IPAddress, bool>? usable = null,
		TimeSpan? stagger = null)
	{
		IPAddress[] resolved;
		if (IPAddress.TryParse(host, out IPAddress? literal))
			resolved = [literal];
		else
		{
			Stopwatch clock = Stopwatch.StartNew();
			try { resolved = await resolve(host, cancel).ConfigureAwait(false); }
			catch (SocketException e) { LauncherLog.Add($"DNS {host}: {e.SocketErrorCode} after {clock.ElapsedMilliseconds} ms"); throw; }
			catch (OperationCanceledException) { LauncherLog.Add($"DNS {host}: no answer, stopped after {clock.ElapsedMilliseconds} ms"); throw; }
			LauncherLog.Add($"DNS {host}: {(resolved.Length == 0 ? "no address" : String.Join(", ", resolved.Select(a => a.ToString())))} ({clock.ElapsedMilliseconds} ms)");
		}

		List<IPAddress> tries = Interleave(resolved.Where(a => usable?.Invoke(a) ?? true).ToList());

		// The usable filter may remove everything that was resolved. This is reported the same way
		// as a lookup with no address.
		if (tries.Count == 0)
			throw new SocketException((int)SocketError.HostNotFound);

		TimeSpan wait = stagger ?? Stagger;
		using CancellationTokenSource stopOthers = CancellationTokenSource.CreateLinkedTokenSource(cancel);

		var running = new List<(Task<Stream> Attempt, IPEndPoint At, Stopwatch Took)>();
		Exception? last = null;
		int next = 0;
		void Start()
		{
			IPEndPoint at = new(tries[next++], port);
			running.Add((Attempt(connect, at, stopOthers.Token), at, Stopwatch.StartNew()));
		}

		try
		{
			Start();
			while (running.Count > 0)
			{
				List<Task> waitOn = running.Select(r => (Task)r.Attempt).ToList();
				// The delay is created anew on each pass, so a failure both starts the next
				// address and restarts the stagger. With 250 ms and no failures, attempts start at
				// about 0, 250 and 500 ms.
				Task? staggered = next < tries.Count ? Task.Delay(wait, stopOthers.Token) : null;
				if (staggered != null)
					waitOn.Add(staggered);

				Task done = await Task.WhenAny(waitOn).ConfigureAwait(false);
				// A caller's cancel also cancels the stagger delay, which then completes and would
				// otherwise be taken for an elapsed stagger and start another attempt.
				cancel.ThrowIfCancellationRequested();
				if (ReferenceEquals(done, staggered))
				{
					Start();
					continue;
				}

				(Task<Stream> Attempt, IPEndPoint At, Stopwatch Took) finished = running.First(r => ReferenceEquals(r.Attempt, done));
				running.Remove(finished);

				if (finished.Attempt.IsCompletedSuccessfully)
				{
					LauncherLog.Add($"connect {host} {finished.At}: connected in {finished.Took.ElapsedMilliseconds} ms");
					stopOthers.Cancel();
					foreach ((Task<Stream> left, IPEndPoint leftAt, Stopwatch leftTook) in running)
					{
						LauncherLog.Add($"connect {host} {leftAt}: stopped after {leftTook.ElapsedMilliseconds} ms, {finished.At} connected first");
						DisposeLate(left);
					}

					return finished.Attempt.Result;
				}

				// An attempt that ends cancelled has no Exception, so it is recorded as a generic
				// socket error.
				last = finished.Attempt.Exception?.GetBaseException() ?? new SocketException(-1);

				// Logged as the socket error rather than the exception's type name: the error code says why it failed
				// (SocketError ConnectionRefused or TimedOut), the name only says that it did.
				string reason = last is SocketException socketError ? socketError.SocketErrorCode.ToString() : last.GetType().Name;
				LauncherLog.Add($"connect {host} {finished.At}: {reason} after {finished.Took.ElapsedMilliseconds} ms");

				if (next < tries.Count)
					Start();
			}
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			stopOthers.Cancel();
			foreach ((Task<Stream> left, IPEndPoint leftAt, Stopwatch leftTook) in running)
			{
				LauncherLog.Add($"connect {host} {leftAt}: no answer, stopped after {leftTook.ElapsedMilliseconds} ms");
				DisposeLate(left);
			}

			throw;
		}

		// Reached only after every attempt failed, so last is set. This rethrows with the original
		// stack trace, and the throw below only satisfies the compiler's return check.
		System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(last!);
		throw last!;
	}

	private static Task<Stream> Attempt(Func<IPEndPoint, CancellationToken, ValueTask<Stream>> connect, IPEndPoint at, CancellationToken cancel)
	{
		// A connect that throws before returning a task becomes a failed attempt, so the race goes
		// on and the running attempts are not abandoned.
		try { return connect(at, cancel).AsTask(); }
		catch (Exception error) { return Task.FromException<Stream>(error); }
	}

	/// <summary>A socket that finished after the winner was chosen still has to be given back.</summary>
	private static void DisposeLate(Task<Stream> attempt) => attempt.ContinueWith(t =>
	{
		// Reading the exception marks it observed, so a losing attempt's failure is not reported
		// as an unobserved task exception.
		if (t.IsCompletedSuccessfully)
			t.Result.Dispose();
		else
			_ = t.Exception;
	}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

	/// <summary>
	/// The attempt list for a two family answer, alternating what comes out of each lookup.
	/// </summary>
	/// <remarks>
	/// The family of the first address leads, and the other family's addresses are taken in turn between its
	/// addresses, so both families are tried early in the race.
	/// </remarks>
	public static List<IPAddress> Interleave(IReadOnlyList<IPAddress> addresses)
	{
		if (addresses.Count == 0)
			return [];

		var leader = addresses[0].AddressFamily;
		// Order within each family is kept. For v6a, v6b, v6c, v4a the result is v6a, v4a, v6b,
		// v6c.
		var first = addresses.Where(a => a.AddressFamily == leader).ToList();
		var rest = addresses.Where(a => a.AddressFamily != leader).ToList();
		var mixed = new List<IPAddress>(addresses.Count);
		for (int i = 0; i < Math.Max(first.Count, rest.Count); i++)
		{
			if (i < first.Count)
				mixed.Add(first[i]);
			if (i < rest.Count)
				mixed.Add(rest[i]);
		}

		return mixed;
	}

	/// <summary>For the HTTP client: the dial it runs, with the reason an endpoint could not be reached written to the log.</summary>
	public static ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancel)
	{
		string host = context.DnsEndPoint.Host;
		int port = context.DnsEndPoint.Port;
		return OpenAsync(
			host,
			port,
			(h, c) => Dns.GetHostAddressesAsync(h, c),
			TcpAsync,
			cancel,
			a => a.AddressFamily == AddressFamily.InterNetwork || (a.AddressFamily == AddressFamily.InterNetworkV6 && Socket.OSSupportsIPv6));
	}

	private static async ValueTask<Stream> TcpAsync(IPEndPoint at, CancellationToken cancel)
	{
		var socket = new Socket(at.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
		try
		{
			await socket.ConnectAsync(at, cancel).ConfigureAwait(false);
			return new NetworkStream(socket, ownsSocket: true);
		}
		catch
		{
			// On success the stream owns the socket. On failure nothing else does.
			socket.Dispose();
			throw;
		}
	}
}
