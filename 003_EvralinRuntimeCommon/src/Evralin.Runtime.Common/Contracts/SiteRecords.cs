/*
 * Immutable positional records, compared by value, that group site settings such as ports, tokens,
 * URLs, backup schedule and identity.
 */
namespace Evralin.Runtime.Common.Contracts;

public sealed record SiteLicense(string ServerUrl);

public sealed record SiteApp(int Port, string AdminToken);

public sealed record SiteMongo(int Port);

public sealed record SiteUpdates(int PollIntervalMinutes = 5, int MaxManifestAgeDays = 14);

/// <summary>
/// DailyAt is kept as text, and BackupRoot stays null unless a value is supplied.
/// </summary>
public sealed record SiteBackup(string DailyAt = "02:30", int RetentionDays = 14, int KeepPreUpdateCopies = 2, string? BackupRoot = null);

public sealed record SiteReporting(string Url, string Psk);

public sealed record SitePaths(string DataRoot);

public sealed record SiteIdentity(string Id, string Name = "");

/// <summary>
/// KeyFile and BackupUri are optional and default to null.
/// </summary>
public sealed record MongoAccess(int SchemaVersion, string Uri, string? KeyFile = null, string? BackupUri = null);
