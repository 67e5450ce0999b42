using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// Contents-complete record stamped LAST by the staging process (installer/refresh) or the
/// updater. The slot is only AVAILABLE once this record exists; it lives alongside CURRENT, not inside a versioned directory.
/// </summary>
public sealed record SlotReady(
    string Slot, // die Version des Slots, z. B. "1.1.0"
    string Urgency, // "normal"|"hotfix"
    string ReadyAt,
    bool Rollback = false,
    bool Immediate = false,
    // PROVENANCE for the UI: the updater must not invent a download banner when
    // the artifact was handed over already staged (the offline portable in-place
    // case). LocalSource marks a slot the USER supplied — its slot.json is the
    // sole SLOT-INTEGRITY AUTHORITY for a local slot. Any other / absent value is
    // an ordinary download-verified slot. Additive + nullable so older
    // slot-ready.json files (no Source) still bind; omitted when writing null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Source = null)
{
    /// <summary>Source value marking a user-supplied OFFLINE PORTABLE slot.</summary>
    public const string LocalSource = "local";

    /// <summary>True when this slot was content-adopted from a user-supplied artifact.</summary>
    [JsonIgnore]
    public bool IsLocal => string.Equals(Source, LocalSource, StringComparison.Ordinal);
}
