namespace Evralin.Runtime.Common.Contracts;

/// <summary>Inhalt von <c>state\docker-restore.json</c>: vom Setup als Pending abgelegt, vom Host nach dem Einspielen auf Done oder Failed gesetzt.</summary>
public sealed record DockerRestoreMarker(
    DockerRestoreState State,
    string Archive,
    string Sha256,
    string SourceDb,
    string TargetDb,
    IReadOnlyDictionary<string, long> Counts,
    string CreatedAt,
    string? FinishedAt = null,
    string? Message = null,
    // Vom Host nach dem Einspielen gesetzt; ein Marker des Setups hat sie noch nicht.
    IReadOnlyDictionary<string, long>? CountsAfter = null,
    string? StartedAt = null)
{
    public const string FileName = "docker-restore.json";
}

public sealed record FlipRequest(string TargetSlot, string RequestedAt, string Reason);

/// <summary>Ein Eintrag von <c>state\failed-slots.json</c>; <see cref="Reason"/> fehlt bei älteren Einträgen.</summary>
public sealed record FailedSlotEntry(
    string Slot,
    string LastFailureAt,
    int Failures,
    string? Reason = null)
{
    /// <summary>
    /// Compared ordinally, so the stored reason must match this text exactly, case included.
    /// </summary>
    public const string BadVersionReason = "badVersion";

    /// <summary>
    /// Null Reason, as in older entries, is never treated as a bad version.
    /// </summary>
    public bool IsBadVersion => string.Equals(Reason, BadVersionReason, StringComparison.Ordinal);
}

public sealed record FailedSlots(IReadOnlyList<FailedSlotEntry> Entries)
{
    // Die Liste bleibt klein und begrenzt.
    public const int MaxEntries = 20;
}

/// <summary>Inhalt von <c>state\download-progress.json</c>: für welche Version und welches Paket der laufende Download ist.</summary>
public sealed record DownloadProgress(int SchemaVersion, string Version, string Kind, string Phase, long BytesDone, long BytesTotal, string StartedAt, string UpdatedAt)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Kind and Phase are stored as plain strings; these constants are their accepted values.
    /// </summary>
    public const string KindFull = "full";
    public const string KindJump = "jump";
    public const string PhaseDownload = "download";
    public const string PhaseVerify = "verify";
    public const string PhaseUnpack = "unpack";
}
