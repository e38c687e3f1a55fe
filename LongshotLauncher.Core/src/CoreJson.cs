using System.Text.Json.Serialization;

namespace LongshotLauncher.Core;

/// <summary>The source-generated JSON of builds.json and the settings file, so reading and writing them needs no
/// reflection; indented, since a player may read them.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(RegistryFile))]
[JsonSerializable(typeof(LauncherSettings))]
public sealed partial class CoreJson : JsonSerializerContext;
