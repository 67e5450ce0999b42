namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// Written by the launcher between the db stop and the db start of a slot switch: the
/// runner's equivalent of the updater's prepare-applying sentinel. Its presence tells the
/// host the switch is deliberate and that no server should be running (design §11.6).
/// </summary>
public sealed record UpdateInProgress(
    int SchemaVersion,
    string FromSlot,
    string ToSlot,
    string UpdateInfoId,
    string StartedAt);
