using System.Collections.Generic;

namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// Persisted progress of a slot switch: the host and launcher both append steps so a
/// re-run can resume where the last one stopped (design §11).
/// </summary>
public sealed record SwitchProgress(
    int SchemaVersion,
    string FromSlot,
    string ToSlot,
    string StartedAt,
    string UpdatedAt,
    IReadOnlyList<SwitchStep> Steps,
    int? HostPid = null,
    int Failures = 0)
{
    public const int CurrentSchemaVersion = 1;
}

/// <summary>A single step of a slot switch. State is pending, running, done, skipped or failed.</summary>
public sealed record SwitchStep(string Key, string State, string? StartedAt, string? FinishedAt, string? Detail)
{
    public const string StopServer = "stop-server";
    public const string StopDb = "stop-db";
    public const string Backup = "backup";
    public const string Reverify = "reverify";
    public const string RequestFlip = "request-flip";

    /// <summary>
    /// These state strings are persisted, so renaming one leaves progress already on disk with
    /// states no constant matches.
    /// </summary>
    public const string Pending = "pending";
    public const string Running = "running";
    public const string Done = "done";
    public const string Skipped = "skipped";
    public const string Failed = "failed";

    /// <summary>
    /// The host's step sequence: the server and db stop before the backup, and the flip is
    /// requested only after reverify.
    /// </summary>
    public static readonly IReadOnlyList<string> HostOrder = [StopServer, StopDb, Backup, Reverify, RequestFlip];
}
