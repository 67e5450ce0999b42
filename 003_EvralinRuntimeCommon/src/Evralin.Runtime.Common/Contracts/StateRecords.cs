namespace Evralin.Runtime.Common.Contracts;

// WHY: evralin-maint's elevated AppHost (and evralin-start's queued maintenance path) both
//      consult this shared SDK contract. Keeping it centralized lets the queued pane and the
//      timeout pane render from one deterministic JSON schema during Phase 0 contract freeze.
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
    // WHY: the spec names the queued-only progress fields without making them universal on every
    //      marker. Keep legacy running/completed/partial shapes valid while allowing queued panes.
    IReadOnlyDictionary<string, long>? CountsAfter = null,
    string? StartedAt = null)
{
    public const string FileName = "docker-restore.json";
}

public sealed record FlipRequest(string TargetSlot, string RequestedAt, string Reason);

// WHY: failed-slots.json is shared by the elevated apply path, start-time escalation path, and
//      maintenance-time heal path. Keep one backward-compatible contract with additive Reason
//      semantics so older markers/tests still deserialize while future solo/both panes can learn
//      why a banned slot exists without consulting GitHub Releases or the flip log.
public sealed record FailedSlotEntry(
    string Slot,
    string LastFailureAt,
    int Failures,
    string? Reason = null)
{
    public const string BadVersionReason = "badVersion";

    public bool IsBadVersion => string.Equals(Reason, BadVersionReason, StringComparison.Ordinal);
}

public sealed record FailedSlots(IReadOnlyList<FailedSlotEntry> Entries)
{
    // WHY: the stateDir intentionally accumulates multiple release channels over time for rollback
    //      visibility, but the manifest must stay small and bounded so the frozen startup path can
    //      scan it cheaply.
    public const int MaxEntries = 20;
}

// WHY: download-progress.json is the sidecar-only download progressor contract. Keep it separate
//      from flip ownership and from catalog.json so relaunch-time staging continuation can ask,
//      "which remote version was this partial download for?" and discard stale local work without
//      guessing.
public sealed record DownloadProgress(int SchemaVersion, string Version, string Kind, string Phase, long BytesDone, long BytesTotal, string StartedAt, string UpdatedAt)
{
    public const int CurrentSchemaVersion = 1;
    public const string KindFull = "full";
    public const string KindJump = "jump";
    public const string PhaseDownload = "download";
    public const string PhaseVerify = "verify";
    public const string PhaseUnpack = "unpack";
}
