namespace LongshotLauncher.Core;

// Turns the build's motion into a time left and a percentage the launcher can show.
//
// What is left of a stage is worked out from its reference time, scaled by how fast
// this build's finished stages of the same kind ran against the reference, and from
// the pace the running stage itself has shown.

public sealed class BuildClock
{
	// How long the build's own work must have run before any estimate is shown.
	public static readonly TimeSpan Warmup = TimeSpan.FromSeconds(20);
	// After this long an estimate is shown whether or not anything has been measured.
	public static readonly TimeSpan Patience = TimeSpan.FromMinutes(2);

	// Reference seconds a pace needs behind it, and the least slack a countdown gets
	// past its own figure.
	public const double Evidence = 30;

	// How long each stage has run so far in this build.
	readonly Dictionary<string, TimeSpan> took = [];
	readonly int threads;
	TimeSpan last;
	TimeSpan begun = TimeSpan.MinValue;
	// When this build began its own work — the download stage is not part of that.
	TimeSpan making = TimeSpan.MinValue;

	public BuildClock(int threads = 0) => this.threads = threads > 0 ? threads : SystemInfo.Threads();

	// What a kept stage still costs as a share of its reference time, the least share
	// compiling costs however few files changed, how far under the count's pace a
	// shader reading may go, and how many seconds a shader reading is believed.
	const double KeptShare  = 0.1;
	const double LeastCompile = 0.03;
	const double LeastShaderShare = 0.75;
	const double ShaderSampleLifetime = 15;

	BuildStage? active;
	TimeSpan started, still, sampledAt;
	TimeSpan? linkingAt;
	// The furthest fraction of the running stage seen so far; sampledAt is when.
	double sampledFraction;
	public double Overall { get; private set; }
	double RunningSeconds => Math.Max(0, (last - started).TotalSeconds);

	public void Observe(BuildProgress p, TimeSpan now)
	{
		// Set once, at the first observation, and never moved after that.
		if (begun == TimeSpan.MinValue) begun = now;
		last = now;
		// The build's own estimates are dated when they arrive.
		if (p.EtaLines != etaLines) { etaLines = p.EtaLines; etaAt = now; }
		// Compared by reference, so a new reading with the same figure still restarts its
		// lifetime.
		if (!ReferenceEquals(p.ShaderTiming, observedShaderTiming))
		{
			observedShaderTiming = p.ShaderTiming;
			shaderEtaAt = now;
		}
		var stage = p.Stages.FirstOrDefault(s => s.State == StageState.Running);
		if (!ReferenceEquals(stage, active))
		{
			// The stage being left banks the time it ran. A stage that runs again adds to its
			// earlier total.
			if (active != null) took[active.Id] = took.GetValueOrDefault(active.Id) + TimeSpan.FromSeconds(RunningSeconds);
			active = stage;
			// Every pace sample belongs to one stage, so each change of stage starts sampling
			// afresh.
			sampledAt = still = started = now;
			sampledFraction = 0;
			linkingAt = null;
		}
		if (active != null)
		{
			// The build's own clock starts at the first running stage other than download.
			if (active.Id != "download" && making == TimeSpan.MinValue) making = now;
			var frac = p.Fraction(active);
			// While the stage shows no progress, its moving start keeps advancing, so the idle
			// time before it moves doesn't count toward its pace.
			if (frac == 0) still = now;
			else if (frac > sampledFraction) { sampledAt = now; sampledFraction = frac; }
			// Only the first sign of linking is kept; later lines don't move the countdown's
			// start.
			if (active.Id == "compile" && p.Linking)
				linkingAt ??= now;
		}
		// An estimate is shown once the build's own work has run for Warmup and something
		// can tell what is left, or once it has run for Patience.
		if (!settled && making != TimeSpan.MinValue && now - making >= Warmup
			&& (now - making >= Patience || (p.Eta ?? Pace(p, true) ?? Pace(p, false) ?? p.ShaderTiming?.Seconds ?? Moving()) != null))
			settled = true;
		// A finished build is always complete, and no estimate is worked out for it.
		if (p.Finished) { Overall = 1; return; }
		// Never past 99% until the build says it has finished, and never backwards.
		if (p.Error == null && making != TimeSpan.MinValue && Remaining(p) is { } left)
		{
			var elapsed = (now - making).TotalSeconds;
			// For example, 120 s elapsed with 360 s left gives 120 / 480 = 25%.
			if (elapsed > 0) Overall = Math.Max(Overall, Math.Min(0.99, elapsed / (elapsed + left)));
		}
	}

	// Until this says so no time is shown.
	bool settled;

	public bool Settled(BuildProgress p) => settled || p.Finished;

	public TimeSpan? Of(string id) => active?.Id == id ? took.GetValueOrDefault(id) + TimeSpan.FromSeconds(RunningSeconds) : took.TryGetValue(id, out var d) ? d : null;
	public TimeSpan Elapsed => begun == TimeSpan.MinValue ? TimeSpan.Zero : last - begun;

	// When the build's own estimate last changed.
	int etaLines;
	TimeSpan etaAt;
	// When the shaders stage's own reading last changed.
	TimeSpan shaderEtaAt;
	MakeGameLine.ShaderEta? observedShaderTiming;

	// What is left of the running stage at the pace it has shown since it started moving;
	// null until a tenth of it has been seen over at least ten seconds.
	double? Moving()
	{
		if (active == null || sampledFraction < KeptShare) return null;
		// Compiling is paced from its start; other stages from when they began to move.
		var sampled = (sampledAt - (active.Id == "compile" ? started : still)).TotalSeconds;
		if (sampledFraction == 1) return 0; // nothing left in this stage to speed up
		// For example, 40% seen after 60 s leaves 60 / 0.4 × 0.6 = 90 s.
		return sampled >= 10 ? sampled / sampledFraction * (1 - sampledFraction) : null;
	}

	static bool CountsForPace(BuildStage stage, bool cpu) =>
		!stage.Kept && stage.Id is not "download" and not "shaders" && BuildForecast.Parallel(stage.Id) == cpu;

	// How much slower (above 1) or faster than the reference machine this build's stages
	// of one kind — parallel or not — have run, or null until enough reference time
	// is behind the figure.
	public double? Pace(BuildProgress p, bool cpu)
	{
		double done = 0, count = 0;
		foreach (var s in p.Stages)
			if (CountsForPace(s, cpu) && s.State == StageState.Done && took.TryGetValue(s.Id, out var d))
			{
				done += d.TotalSeconds;
				count += BuildForecast.Seconds(s.Id, threads);
			}
		// The running stage counts for the part of it already done, once its pace is known.
		if (active != null && CountsForPace(active, cpu) && Moving() is { } m)
		{
			// Counts the running stage's projected total time, weighted by the share already done.
			done += ((sampledAt - started).TotalSeconds + m) * sampledFraction;
			count += BuildForecast.Seconds(active.Id, threads) * sampledFraction;
		}
		// Extreme ratios are held between 0.2 and 5 times the reference.
		return count >= Evidence ? Math.Clamp(done / count, 0.2, 5) : null;
	}

	// Shaders are taken at the reference pace; other stages at the pace of their kind,
	// or the reference's while none is known.
	double PaceOf(BuildProgress p, BuildStage stage) => stage.Id == "shaders" ? 1 : Pace(p, BuildForecast.Parallel(stage.Id)) ?? 1;

	// The share of a stage's reference time this build still needs: for compiling, the
	// share of files changed (never under LeastCompile); for a kept stage, KeptShare.
	static double Share(BuildProgress p, BuildStage s)
	{
		if (s.Id == "compile" && p.FilesChanged is { } n && p.FilesTotal is { } total && total > 0)
			return Math.Max(LeastCompile, Math.Min(1, (double)n / total));
		return s.Kept ? KeptShare : 1;
	}

	// A stage's expected time on this machine.
	double Expected(BuildProgress p, BuildStage s) => BuildForecast.Seconds(s.Id, threads) * PaceOf(p, s) * Share(p, s);

	// What is left of the running stage, or null once no figure for it can be believed.
	double? ActiveRemaining(BuildProgress p, BuildStage stage)
	{
		var reference = Expected(p, stage);
		if (IsShader(stage) && p.ShaderTiming is { } sh)
		{
			// The stage's own reading counts down from when it arrived, and is believed only
			// for a while; where the count still moves, its pace bounds the reading.
			var heldFor = last - shaderEtaAt;
			if (heldFor.TotalSeconds <= ShaderSampleLifetime && sh.Seconds is { } s)
			{
				var left = CountDown(s, heldFor.TotalSeconds);
				var quiet = last - sampledAt;
				if (left is { } q && quiet.TotalSeconds <= ShaderSampleLifetime && Moving() is { } recent && recent > quiet.TotalSeconds)
					return Math.Clamp(q, Math.Max(3, recent - quiet.TotalSeconds) * LeastShaderShare, Math.Max(3, recent - quiet.TotalSeconds));
				return left;
			}
			return null;
		}
		// Compiling ends with linking, which is given the least compile share: counted down
		// from when linking began, or added to the build's own estimate.
		if (stage.Id == "compile")
		{
			// Linking is given the least compile share of the reference time, scaled by this
			// build's pace.
			var remaining = BuildForecast.Seconds("compile", threads) * LeastCompile * PaceOf(p, stage);
			if (linkingAt is { } at) return CountDown(remaining, (last - at).TotalSeconds);
			if (p.Eta is { } eta)
			{
				var idle = last - etaAt;
				// While the build's own estimate hasn't run out, linking is added on top of it.
				if (idle.TotalSeconds <= eta) return eta - idle.TotalSeconds + remaining;
				if (Moving() is { } pace) return CountDown(pace + remaining, (last - sampledAt).TotalSeconds);
				return CountDown(remaining, idle.TotalSeconds - eta);
			}
		}
		// Otherwise by the stage's own pace, or its expected time while that is unknown.
		if (Moving() is not { } rate) return CountDown(reference, RunningSeconds);
		return CountDown(rate, (last - sampledAt).TotalSeconds);
	}

	// Counts a figure down, never below three seconds; once it is overdue by more than
	// a quarter of itself (at least Evidence seconds) it is no longer believed.
	static double? CountDown(double seconds, double elapsed)
	{
		// For example, a 100 s figure gets 30 s of slack: at 120 s elapsed it shows 3 s, and at
		// 131 s it is dropped. A 400 s figure gets 100 s.
		var pad = Math.Max(Evidence, seconds * 0.25);
		return elapsed - seconds <= pad ? Math.Max(3, seconds - elapsed) : null;
	}

	// How long is left of the stages not yet done, or null while the running one does
	// not know.
	double? Remaining(BuildProgress p, bool beforeShaders = false)
	{
		var left = 0.0;
		foreach (var s in p.Stages)
		{
			if (s.State is StageState.Done or StageState.Skipped) continue;
			if (beforeShaders && IsShader(s)) continue;
			if (ReferenceEquals(s, active))
			{
				// If the running stage can't tell what is left, the whole remainder is unknown.
				if (ActiveRemaining(p, s) is not { } r) return null;
				left += r;
			}
			else left += Expected(p, s);
		}
		return left;
	}

	// How long is left overall, or null while a shaders stage still waiting, or running
	// without an estimate, leaves it unknown.
	public double? SecondsLeft(BuildProgress p)
	{
		if (p.Finished) return 0;
		// A shaders stage that hasn't started, or is running without a figure, could take any
		// time, so no total is shown.
		if (!Settled(p) || p.Stages.Any(s => IsShader(s) && (s.State == StageState.Waiting || s.State == StageState.Running && !HasShaderEstimate(p))))
			return null;
		return Remaining(p);
	}

	public double? SecondsBeforeShaders(BuildProgress p)
	{
		if (!Settled(p) || !p.Stages.Any(s => IsShader(s) && s.State == StageState.Waiting)) return null;
		// When nothing is left before shaders, null is returned instead of zero.
		return Remaining(p, true) is { } left && left > 0 ? left : null;
	}

	// How long a stage takes in all: its expected time if it isn't running, otherwise
	// what it has taken so far plus what is left; null while unknown.
	public double? Estimate(BuildProgress p, BuildStage stage)
	{
		// A shaders stage is estimated only while it runs and has a figure.
		if (!Settled(p) || (IsShader(stage) && (!ReferenceEquals(stage, active) || !HasShaderEstimate(p)))) return null;
		if (!ReferenceEquals(stage, active)) return Expected(p, stage);
		var taken = Of(stage.Id)?.TotalSeconds;
		var remaining = ActiveRemaining(p, stage);
		return taken == null || remaining == null ? null : taken.Value + remaining.Value;
	}

	// Whether the shaders stage's own reading, or without one the running stage's pace,
	// says what is left.
	bool HasShaderEstimate(BuildProgress p)
	{
		return p.ShaderTiming is { } sh ? sh.Seconds != null : Moving() != null;
	}

	static bool IsShader(BuildStage stage) => stage.Id == "shaders";
}
