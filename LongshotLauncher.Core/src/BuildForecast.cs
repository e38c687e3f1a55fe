namespace LongshotLauncher.Core;

// How long each stage of a build took on the reference machine, and whether it
// speeds up with more threads.
public static class BuildForecast
{
	public const int ReferenceThreads = 24;

	static readonly Dictionary<string, (double Seconds, bool Parallel)> Reference = new()
	{
		["download"] = (10, false),
		["read"] = (76, false),
		["lift"] = (57, true),
		["compile"] = (305, true),
		["finish"] = (66, false),
		["shaders"] = (311, false),
	};

	public static bool Parallel(string stage) => Reference.TryGetValue(stage, out var r) && r.Parallel;

	// A stage's reference time, scaled for the given number of threads where the stage
	// runs in parallel.
	public static double Seconds(string stage, int threads)
	{
		// An unknown stage adds nothing to any total.
		if (!Reference.TryGetValue(stage, out var r)) return 0;
		if (!r.Parallel) return r.Seconds;
		// Threads are clamped to 1–256. With 12 threads, compile takes 305 × (24/12)^0.85 ≈ 305 ×
		// 1.80 ≈ 549 s.
		return r.Seconds * Math.Pow((double)ReferenceThreads / Math.Clamp(threads, 1, 256), 0.85);
	}

	/// <summary>
	/// Download and shaders are counted only when asked for.
	/// </summary>
	public static double Total(bool download, bool shaders, int threads) =>
		new[] { "download", "read", "lift", "compile", "finish", "shaders" }
			.Where(id => (download || id != "download") && (shaders || id != "shaders"))
			.Sum(id => Seconds(id, threads));
}
