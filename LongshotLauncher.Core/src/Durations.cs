using System.Globalization;
using LongshotLauncher.Core;

namespace LongshotLauncher.Core;

// How times and sizes are shown. Numbers are formatted the same in every language.
public static class Durations
{
	// The running clock: 0:42, 22:05, 1:47:33.
	public static string Clock(TimeSpan t)
	{
		// Negative times show as 0:00. Rounding happens before the hour check, so 3599.6 s shows
		// as 1:00:00.
		var s = (long)Math.Round(Math.Max(0, t.TotalSeconds));
		return s < 3600
			? string.Create(CultureInfo.InvariantCulture, $"{s / 60}:{s % 60:00}")
			: string.Create(CultureInfo.InvariantCulture, $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}");
	}

	// Remaining times are rounded to minutes and say so ("About 4 min").
	public static string About(double seconds)
	{
		if (seconds < 60) return Tr.T("Under a minute");
		// Rounding happens before the hour check, so 3570 s becomes 60 min and reads "About 1 h".
		var m = (long)Math.Round(seconds / 60);
		return m < 60 ? Tr.F("About {0} min", m)
			: m % 60 != 0 ? Tr.F("About {0} h {1} min", m / 60, m % 60)
			: Tr.F("About {0} h", m / 60);
	}

	// A short remaining time in whole minutes ("~4 min"), never under one.
	public static string Roughly(double seconds) => Tr.F("~{0} min", Math.Max(1, (long)Math.Round(seconds / 60)));

	public static string When(DateTime t, DateTime now)
	{
		var day = t.Date;
		// Times are always 24-hour, whatever the language.
		return day == now.Date ? Tr.F("today {0}", t.ToString("HH:mm", CultureInfo.InvariantCulture))
			: day == now.Date.AddDays(-1) ? Tr.F("yesterday {0}", t.ToString("HH:mm", CultureInfo.InvariantCulture))
			: Date(t, now);
	}

	// Month names, translated when shown; the year is added only when it isn't this one.
	static readonly string[] Months = [Tr.N("Jan"), Tr.N("Feb"), Tr.N("Mar"), Tr.N("Apr"), Tr.N("May"), Tr.N("Jun"), Tr.N("Jul"), Tr.N("Aug"), Tr.N("Sep"), Tr.N("Oct"), Tr.N("Nov"), Tr.N("Dec")];
	/// <summary>
	/// DateTime months run from 1 to 12, so the index is shifted down by one.
	/// </summary>
	static string Date(DateTime t, DateTime now) => t.Year == now.Year ? Tr.F("{0} {1}", t.Day, Tr.T(Months[t.Month - 1])) : Tr.F("{0} {1} {2}", t.Day, Tr.T(Months[t.Month - 1]), t.Year);
	/// <summary>
	/// Same rules as When, without the time of day.
	/// </summary>
	public static string Day(DateTime t, DateTime now) => t.Date == now.Date ? Tr.T("today") : t.Date == now.Date.AddDays(-1) ? Tr.T("yesterday") : Date(t, now);

	// How much space is free: 512 MB, 7.2 GB.
	public static string Size(long bytes) => bytes < 1L << 30
		? string.Create(CultureInfo.InvariantCulture, $"{Math.Max(0, bytes) >> 20} MB")
		: string.Create(CultureInfo.InvariantCulture, $"{bytes / (double)(1L << 30):0.0} GB");
}
