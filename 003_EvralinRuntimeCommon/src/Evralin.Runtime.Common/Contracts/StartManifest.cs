using System.Collections.Generic;

namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// Entry, HealthPath and ShutdownPath have no defaults, so every manifest must supply them. Record
/// equality compares NodeArgs, Env and ServerEnvAllow by reference, not by their contents.
/// </summary>
public sealed record StartManifest(
    // CONTRACT START_MANIFEST schemaVersion is an integer — matches the
    // JSON-Schema contract and the producer's `schemaVersion: 1`.
    int SchemaVersion,
    string Entry,
    // CONTRACT: required — the launcher can never probe a server whose health is undeclared.
    string HealthPath,
    // CONTRACT: required — the launcher can never stop a server it cannot signal to stop.
    string ShutdownPath,
    IReadOnlyList<string>? NodeArgs = null,
    Dictionary<string, string>? Env = null,
    string? EnvFile = null,
    string? MongoUriEnv = null,
    string? WorkingDirectory = null,
    // CONTRACT §3.4/§4 (start.manifest.schema.json `serverEnvAllow`): the
    // manifest-declared allow-list the hosting CLI's ambient pass-through honours.
    // Optional + additive. Mirrors the schema field name (`serverEnvAllow`).
    IReadOnlyList<string>? ServerEnvAllow = null);
