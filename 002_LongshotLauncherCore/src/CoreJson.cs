using System.Text.Json.Serialization;

namespace LongshotLauncher.Core;

/// <summary>The source-generated JSON of builds.json, so reading and writing the list needs no reflection.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(RegistryFile))]
public sealed partial class CoreJson : JsonSerializerContext;
