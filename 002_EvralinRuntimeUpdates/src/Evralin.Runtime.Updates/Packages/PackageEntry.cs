namespace Evralin.Runtime.Updates.Packages;

/// <summary>
/// Ein Eintrag einer Paketdatei: Name, Art, SHA-256 bzw. Patch-Hashes und Größe.
/// </summary>
public sealed record PackageEntry(string Name, PackageEntryKind Kind, string? Sha256, string? From, string? To, long Size);
