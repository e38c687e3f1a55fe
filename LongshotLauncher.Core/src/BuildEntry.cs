namespace LongshotLauncher.Core;

/// <summary>One row in the launcher's build list: enough to show it, to update it, and to launch it.</summary>
public sealed class BuildEntry
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public string Folder { get; set; } = "";
	public string Channel { get; set; } = "stable";
	public string? Version { get; set; }
	public bool Default { get; set; }
	public System.DateTimeOffset Created { get; set; }
	public System.DateTimeOffset Updated { get; set; }
	public string? Nup { get; set; }
	public string? Romfs { get; set; }
	public string? Exefs { get; set; }
	public bool? Dlss { get; set; }
	public bool? Fsr { get; set; }
	public bool? Xess { get; set; }
	public long? Bytes { get; set; }
	public long? Counted { get; set; }
	public long? Frees { get; set; }

	/// <summary>Clear every byte tally, so an old count is not shown as if it were current.</summary>
	public void Unmeasured()
	{
		// Null, not zero, marks a tally as unknown.
		Frees = Counted = Bytes = null;
	}
}

/// <summary>The registry file: its format number, the home folder and the builds.</summary>
public sealed class RegistryFile
{
	/// <summary>
	/// A registry without a Format field still reads as format 1.
	/// </summary>
	public int Format { get; set; } = 1;
	public string? Home { get; set; }
	/// <summary>
	/// A file without Builds deserializes to an empty list.
	/// </summary>
	public List<BuildEntry> Builds { get; set; } = new();
}
