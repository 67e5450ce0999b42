/*
 * Declares immutable records for update scheduling and build reporting, covering window settings,
 * cached schedule checks, server update entries, apply acknowledgements and component build
 * details.
 */
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record NightlyWindow(string Start, string End);

public sealed record UpdateWindowConfig(string Mode, NightlyWindow? NightlyWindow);

public sealed record UpdateScheduleCache(string Scheduled, string CheckedAt);

/// <summary>
/// Id reads and writes the JSON key "_id"; Applied is nullable, so an absent or null value stays
/// distinct from false.
/// </summary>
public sealed record AppUpdateInfo([property: JsonPropertyName("_id")] string Id, string Scheduled, bool? Applied);

public sealed record ApplyUpdateBody(string UpdateInfoId, bool Applied);

public sealed record UpdateInfoBody(
    string Component,
    string Version,
    string BuildDate,
    string BuildCommit);

/// <summary>
/// Build metadata: version, commit, build date and build number.
/// </summary>
public sealed record BuildInfo(
    string Version,
    string BuildCommit,
    string BuildDate,
    string BuildNumber);
