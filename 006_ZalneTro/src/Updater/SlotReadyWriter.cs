/*
 * Writes a slot's readiness record to the given file through AtomicFile.WriteJson. Write is the
 * only way the private record gets built, so the schema version is always 1 and readyAt is stored
 * in the round-trip "O" format, which keeps its offset.
 */
using System.Text.Json.Serialization;
using Evralin.Runtime.Common.Files;

namespace Updater;

/// <summary>
/// Schreibt <c>state\slot-ready.json</c> (8.6). <c>Rollback</c> und <c>Immediate</c> entfallen, wenn sie
/// <c>false</c> sind, <c>Source</c>, wenn keine Quelle angegeben ist.
/// </summary>
public static class SlotReadyWriter
{
    public static void Write(
        string slotReadyFile,
        string version,
        string urgency,
        DateTimeOffset readyAt,
        bool rollback = false,
        bool immediate = false,
        string? source = null)
        => AtomicFile.WriteJson(slotReadyFile, new SlotReadyFile(1, version, urgency, readyAt.ToString("O"), rollback, immediate, source));

    /// <summary>
    /// Write passes its version argument into Slot.
    /// </summary>
    private sealed record SlotReadyFile(
        int SchemaVersion,
        string Slot,
        string Urgency,
        string ReadyAt,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Rollback,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Immediate,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Source);
}
