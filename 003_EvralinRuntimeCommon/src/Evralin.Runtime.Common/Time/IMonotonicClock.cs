namespace Evralin.Runtime.Common.Time;

/// <summary>
/// Seam for a monotonic clock, so a freeze still counts as time passing.
/// </summary>
public interface IMonotonicClock
{
    /// <summary>
    /// The monotonic tick count in milliseconds; its origin is opaque, only deltas are meaningful.
    /// </summary>
    long Ticks { get; }
}
