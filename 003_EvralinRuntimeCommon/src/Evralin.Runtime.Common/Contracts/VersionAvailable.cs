namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// One entry of the supply's <c>versions</c> catalog. <paramref name="State"/> is one of the
/// published lifecycle states; <paramref name="Rings"/> is the membership.
/// </summary>
public sealed record VersionAvailable(
    string? Version,
    string? State,
    string? PublishedAt,
    string? ReadyAt,
    IReadOnlyList<string> Rings,
    bool Blocked,
    long? PackageSize,
    string? Changelog);
