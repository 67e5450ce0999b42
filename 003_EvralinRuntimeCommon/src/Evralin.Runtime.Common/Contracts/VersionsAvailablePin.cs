namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// The ring's <c>pin</c>: the pinned <paramref name="Version"/>; <paramref name="By"/> names
/// who set it.
/// </summary>
public sealed record VersionsAvailablePin(string? Version, string? By);
