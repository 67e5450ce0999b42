/*
 * Immutable record of a health state, slot, pid and timestamp text.
 */
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record HealthStatus(
    HealthState Status,
    string Slot,
    int Pid,
    string Timestamp);
