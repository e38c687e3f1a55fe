using System.Security.Cryptography;
using System.Text;
namespace LongshotLauncher.Core;

/// <summary>Every file the launcher cares about is written through here: to a temp file in the same
/// folder, flushed, then moved into place - a game reading that file mid-write never sees half of it,
/// and a launcher killed mid-write never leaves half of one.</summary>
public static class AtomicFile
{
	/// <summary>The name of the mutex that keeps two of our writes to the same path apart: keyed by the
	/// destination's full path (the SHA-256 of the full uppercase path, prefixed Local\).</summary>
	internal static string MutexName(string path) => "Local\\LongshotLauncher-Write-"
		+ Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));

	/// <summary>Write <paramref name="text"/> to <paramref name="path"/>, UTF-8 without BOM.</summary>
	public static void Write(string path, string text) => Write(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text));

	/// <summary>Write raw bytes to <paramref name="path"/>, replacing whatever is there; the Move is the
	/// point of truth: a crash leaves the old file intact or the new one in place, never neither.</summary>
	public static void Write(string path, byte[] bytes) => Write(path, bytes, overwrite: true);

	/// <summary>Create <paramref name="path"/> with <paramref name="bytes"/> only if it does not exist:
	/// returns whether WE created it. A writer that lost the race to another one gets false; any other
	/// IO failure still throws.</summary>
	public static bool WriteNew(string path, byte[] bytes)
	{
		try
		{
			Write(path, bytes, overwrite: false);
			return true;
		}
		catch (IOException) when (File.Exists(path) || Directory.Exists(path))
		{
			// Only reached when the target now exists as a file or folder. Any other IOException
			// fails the filter and propagates.
			return false;
		}
	}

	/// <summary>The shared tmp-write + per-path-mutex + File.Move primitive under every public Write shape:
	/// overwrite:true replaces the file, overwrite:false only creates it (throws IOException when the
	/// file is already there).</summary>
	private static void Write(string path, byte[] bytes, bool overwrite)
	{
		// Everything after this uses the absolute path, so a relative and an absolute spelling of
		// one file get the same temp folder and the same mutex.
		path = Path.GetFullPath(path);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// The temp file sits beside the target, so the Move stays on one volume. The Guid gives
		// each writer its own name, so CreateNew never meets another writer's temp.
		string tmp = $"{path}.{Guid.NewGuid():N}.tmp";
		try
		{
			// FileStream, Write, Flush: the bytes are on disk before the file is moved into place.
			using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				stream.Write(bytes);
				// The temp file is closed and on disk before any rename can expose it.
				stream.Flush(flushToDisk: true);
			}
			// On Windows the per-path mutex keeps two writers off the same final name at once.
			// AbandonedMutexException just means the last holder died mid-Move; the mutex is taken anyway.
			if (OperatingSystem.IsWindows())
			{
				// The name hashes the uppercased path, so different casings share one mutex. The
				// 64 hex characters keep the name short and free of backslashes.
				using var mutex = new Mutex(initiallyOwned: false, MutexName(path));
				try { mutex.WaitOne(); }
				catch (AbandonedMutexException) { /* taken, and everything Write writes is complete */ }
				// The mutex is owned here whether WaitOne returned or threw
				// AbandonedMutexException, so releasing it in finally is always valid.
				try { File.Move(tmp, path, overwrite); }
				finally { mutex.ReleaseMutex(); }
			}
			else File.Move(tmp, path, overwrite);
		}
		finally
		{
			// A successful Move left nothing named tmp; a failed one did.
			try { File.Delete(tmp); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best effort */ }
		}
	}
}
