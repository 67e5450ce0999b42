using Evralin.Runtime.Common.Contracts;

namespace ObbeNia.Core.License;

/// <summary>
/// Ergebnis eines Aktivierungsversuchs (§12.3).
/// </summary>
public sealed record ActivationResult(ActivationStatus Status, string? ActivationToken, string? ActivatedAt, string? Reason, string? LicenseDocument = null);
