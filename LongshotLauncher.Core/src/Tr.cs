namespace LongshotLauncher.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>
/// The launcher's own translations, compiled in. The catalogs are locale/*.json files
/// embedded as resources; the English source strings are their keys.
/// </summary>
public static class Tr
{
	/// The fallback, and the catalog of the SOURCE strings - they ARE the English, used
	/// as-is, so it has no file of its own.
	public const string English = "en-US";
	/// The language in effect.
	public static string Current => current;
	/// Raised when the language changes, so a window can re-translate the controls it
	/// built in the constructor.
	public static event System.Action? Changed;
	/// <summary>
	/// Sets the language for this process. An unknown or empty code falls back to English.
	/// </summary>
	public static void Use(string code)
	{
		var resolved = Pick(code) ?? English;
		lock (gate)
		{
			current = resolved;
			// A fresh array is assigned, so T, which reads chain without the lock, sees either the
			// whole old chain or the whole new one.
			chain = [.. ChainOf(resolved).Select(Load)];
		}
		// This is raised after the lock is released, with current and chain both replaced, so
		// handlers that re-translate see the new language.
		Changed?.Invoke();
	}
	/// <summary>
	/// Resolves whatever the user named to a shipped language, or null when nothing
	/// does. POSIX locales carry a "language_TERRITORY.CODESET@modifier"; only the
	/// language and territory count. An exact shipped code wins, then the language's
	/// regional rules, then the bare language, then nothing.
	/// </summary>
	public static string? Pick(string name)
	{
		if (string.IsNullOrWhiteSpace(name)) return null;
		// "fr_CA.UTF-8@euro" becomes "fr-CA".
		var wanted = name.Trim().Split(['.', '@'])[0].Replace('_', '-');
		// These name no language, so Use falls back to English.
		if (wanted is "C" or "POSIX") return null;
		// A case-insensitive match returns the shipped spelling: "zh-hant" gives "zh-Hant".
		foreach (var (code, _) in All) if (string.Equals(code, wanted, StringComparison.OrdinalIgnoreCase)) return code;
		var parts = wanted.Split('-');
		var language = parts[0].ToLowerInvariant();
		// A territory is two letters, or three digits (a UN M.49 region).
		var tags = parts.Skip(1).Select(p => p.ToUpperInvariant()).ToArray();
		// A four-letter script such as "Hant" is never the territory, but it stays visible in
		// tags.
		var tag = tags.FirstOrDefault(p => p.Length == 2
			|| (p.Length == 3 && p.All(char.IsAsciiDigit)));
		// "pt" always maps to pt-BR. An English territory other than US maps to en-GB. Other
		// languages map only to a bare code that ships, so "de_AT" gives "de".
		return language switch
		{
			"en" => tag is null or "US" ? English : "en-GB",
			"fr" => tag == "CA" ? "fr-CA" : "fr",
			"es" => tag is null or "ES" ? "es" : "es-419",
			"pt" => "pt-BR",
			// An unnamed Chinese locale is Simplified unless its script or territory names Traditional.
			"zh" => tags.Contains("HANT") || tag is "TW" or "HK" or "MO" ? "zh-Hant" : "zh-Hans",
			_ when All.Any(l => l.Code == language) => language,
			_ => null,
		};
	}
	/// <summary>
	/// The language the environment names. LANGUAGE is a colon-separated preference
	/// list: fr_CA.UTF-8:fr_FR.UTF-8 means Canadian French, else France. Otherwise the
	/// first of LC_ALL, LC_MESSAGES and LANG that is set decides.
	/// </summary>
	public static string? FromEnvironment(System.Func<string, string?> getenv)
	{
		// Entries are tried in order. One that names no shipped language is skipped.
		foreach (var candidate in (getenv("LANGUAGE") ?? "").Split(':', System.StringSplitOptions.RemoveEmptyEntries))
			if (Pick(candidate) is { } language) return language;
		foreach (var variable in new[] { "LC_ALL", "LC_MESSAGES", "LANG" })
		{
			// The first of these that is set and non-empty decides, even when Pick rejects it:
			// LC_ALL=C yields null without consulting LANG.
			if (getenv(variable) is { Length: > 0 } value) return Pick(value);
		}
		return null;
	}
	/// <summary>
	/// Which catalogs a language uses, in order. A regional variant falls back to its
	/// base language's catalog; English uses none.
	/// </summary>
	public static IReadOnlyList<string> ChainOf(string code) => code switch
	{
		English => [],
		"en-GB" => ["en-GB"],
		"fr-CA" => ["fr-CA", "fr"],
		"es-419" => ["es-419", "es"],
		_ => [code],
	};
	/// <summary>The localizations that ship, in the order they are listed.</summary>
	public static readonly IReadOnlyList<(string Code, string Name)> All = [
		("en-US", "English (US)"), ("en-GB", "English (UK)"),
		("fr", "Français (France)"), ("fr-CA", "Français (Canada)"),
		("de", "Deutsch"), ("it", "Italiano"),
		("es", "Español (España)"), ("es-419", "Español (Latinoamérica)"),
		("pt-BR", "Português (Brasil)"),
		("nl", "Nederlands"), ("pl", "Polski"), ("ru", "Русский"), ("ja", "日本語"), ("ko", "한국어"),
		("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"),
	];
	private static readonly Dictionary<string, Catalog?> loaded = new(StringComparer.Ordinal);
	private static readonly object gate = new();
	/// <summary>
	/// Until Use runs, the chain is empty and T returns the source text.
	/// </summary>
	private static string current = "en-US";
	// The catalogs for the current language, most specific first.
	private static Catalog?[] chain = [];
	/// <summary>
	/// One localization's strings: the en-US source text as the key, its own text as
	/// the value, and each plural's forms by CLDR category ("one", "few", "many", "other").
	/// </summary>
	public sealed class Catalog
	{
		/// <summary>
		/// Source strings match exactly, case included.
		/// </summary>
		public readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal);
		public readonly Dictionary<string, Dictionary<string, string>> Plurals = new(StringComparer.Ordinal);
	}
	/// <summary>
	/// Joins complete sentences, each its own catalog string, into one text. A space
	/// separates them, except after the full-width punctuation that CJK ends sentences with.
	/// </summary>
	public static string Sentences(params string[] each) =>
		each.Aggregate(new StringBuilder(), (text, sentence) =>
		{
			// Empty sentences are dropped, so they never add a doubled space.
			if (sentence.Length is 0) return text;
			// The previous character decides: "Saved." then "Restart" gives "Saved. Restart",
			// while a text ending in "。" gets no space.
			if (text.Length > 0 && "。！？".IndexOf(text[^1]) == -1) text.Append(' ');
			return text.Append(sentence);
		}).ToString();
	/// <summary>Marks a string for extraction without translating it.</summary>
	public static string N(string english) => english;
	/// <summary>The catalog's own text for an English source string, or the string itself when it has none.</summary>
	public static string T(string english) => chain.Select(catalog => catalog is { } && catalog.Texts.TryGetValue(english, out var text) ? text : null).FirstOrDefault(t => t is { }) ?? english;
	/// <summary>T() then fills its numbered placeholders.</summary>
	public static string F(string english, params object[] args)
	{
		try
		{
			return string.Format(CultureInfo.InvariantCulture, T(english), args);
		}
		catch (FormatException)
		{
			// A translator's template with a missing or reordered placeholder must not
			// crash the window: the English template still renders.
			return string.Format(CultureInfo.InvariantCulture, english, args);
		}
	}
	/// <summary>
	/// The plural text for count: the catalog's form for the language's plural category,
	/// else its "other" form, else the English one/other. The count is placeholder {0}.
	/// </summary>
	public static string P(long count, string one, string other, params object[] args)
	{
		// The count is always {0}, so a caller's own args start at {1}.
		object[] values = [count, .. args];
		// The category follows the language in effect, so "fr-CA" uses the French rule whichever
		// catalog in the chain supplies the forms.
		var category = PluralOf(current, count);
		foreach (var cat in chain)
			if (cat is { Plurals: var plurals } && plurals.TryGetValue(other, out var forms))
			{
				// Plurals are keyed by the English "other" form. The first catalog holding that
				// key answers. If it has neither the category nor "other", the English forms are
				// used, not a less specific catalog.
				if ((forms.GetValueOrDefault(category) ?? forms.GetValueOrDefault("other")) is not { } template) break;
				try { return string.Format(CultureInfo.InvariantCulture, template, values); }
				catch (FormatException) { break; } // the English form below still renders
			}
		return string.Format(CultureInfo.InvariantCulture, count is 1 ? one : other, values);
	}
	/// <summary>
	/// The CLDR plural category of n in a language, keyed by the code's primary language.
	/// </summary>
	public static string PluralOf(string code, long n) => (code.Split('-')[0], Math.Abs(n)) switch
	{
		("ja" or "ko" or "zh", _) => "other",
		// 0 is "one" in both: French writes "0 octet" and "2 octets".
		("fr" or "pt", var v) => v <= 1 ? "one" : v % 1000000 == 0 ? "many" : "other",
		("ru", var v) => v % 10 is 1 && v % 100 is not 11 ? "one"
			: v % 10 is >= 2 and <= 4 && v % 100 is not (>= 12 and <= 14) ? "few" : "many",
		("pl", var v) => v == 1 ? "one"
			: v % 10 is >= 2 and <= 4 && v % 100 is not (>= 12 and <= 14) ? "few" : "many",
		("es" or "it", var v) => v == 1 ? "one" : v != 0 && v % 1000000 == 0 ? "many" : "other",
		(_, var v) => v == 1 ? "one" : "other",
	};
	/// <summary>
	/// The plural categories a language's rule can produce.
	/// </summary>
	public static IReadOnlyList<string> PluralCategories(string code) => code.Split('-')[0] switch
	{
		"ja" or "ko" or "zh" => ["other"],
		"ru" or "pl" => ["one", "few", "many", "other"],
		"pt" or "fr" or "es" or "it" => ["one", "many", "other"],
		_ => ["one", "other"],
	};
	/// <summary>
	/// Reads one catalog's strings from JSON: a string value is a text, an object of
	/// strings is a plural's forms by category.
	/// </summary>
	public static Catalog? Parse(string json)
	{
		var catalog = new Catalog();
		using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
			foreach (var entry in doc.RootElement.EnumerateObject())
			{
				// Keys starting with '@' are skipped. A string is a text, an object is a plural,
				// and any other value kind is ignored.
				if (entry.Name.StartsWith('@')) continue; // metadata, never shown text
				if (entry.Value.ValueKind is JsonValueKind.String) catalog.Texts[entry.Name] = entry.Value.GetString()!;
				else if (entry.Value.ValueKind is JsonValueKind.Object)
					catalog.Plurals[entry.Name] = entry.Value.EnumerateObject()
						.Where(f => f.Value.ValueKind is JsonValueKind.String)
						.ToDictionary(f => f.Name, f => f.Value.GetString()!, StringComparer.Ordinal);
			}
		return catalog;
	}
	/// <summary>Reads one catalog from the compiled-in payload; a missing or broken one is simply not a translation.</summary>
	public static Catalog? Load(string code)
	{
		// This is the same gate Use holds while it calls Load; C# locks are reentrant, so that
		// nesting does not block.
		lock (gate)
		{
			if (loaded.TryGetValue(code, out var cached)) return cached;
			Catalog? parsed = null;
			try
			{
				using var stream = typeof(Tr).Assembly.GetManifestResourceStream("Lang." + code + ".json");
				if (stream is not null) using (var io = new StreamReader(stream)) parsed = Parse(io.ReadToEnd());
			}
			catch (Exception e) when (e is JsonException or IOException) { /* unreadable catalog = missing catalog */ }
			// A missing or unreadable catalog is cached as null, so it is looked up only once.
			// Other exceptions leave nothing cached.
			return loaded[code] = parsed;
		}
	}
	/// <summary>
	/// Every localization compiled into the binary - the embedded locale/*.json payload.
	/// </summary>
	public static IEnumerable<string> Embedded() =>
		from name in typeof(Tr).Assembly.GetManifestResourceNames()
		where name.StartsWith("Lang.", StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal)
		let code = name["Lang.".Length..^".json".Length]
		select code;
}
