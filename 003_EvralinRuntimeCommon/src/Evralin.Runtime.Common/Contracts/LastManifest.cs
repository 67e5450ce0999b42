/*
 * Immutable record of a schema version, version string and two timestamp strings.
 */
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record LastManifest(
    int SchemaVersion,
    string PublishedAt,
    string AcceptedAt,
    string Version);
