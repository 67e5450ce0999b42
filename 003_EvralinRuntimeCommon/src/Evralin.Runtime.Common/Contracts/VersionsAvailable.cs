namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// The parsed <c>versions-available.json</c>: every version the ring is supplying, the ring's
/// pin, and the version catalog. <paramref name="SchemaVersion"/> is the schema version of the
/// file.
/// </summary>
public sealed record VersionsAvailable(
    int SchemaVersion,
    string? Ring,
    string? RingVersion,
    VersionsAvailablePin? Pin,
    IReadOnlyList<VersionAvailable> Versions,
    string? FetchedAt = null)
{
    /// <summary>
    /// The <c>versions-available</c> schema version this build writes.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}
