/*
 * Tracks failed update attempts per slot with a monotonic timestamp, and blocks a new attempt on
 * that slot until the retry cooldown has passed since its latest failure.
 */
using Evralin.Runtime.Common.Time;
using Evralin.Runtime.Common.Updates;

namespace Host;

/// <summary>
/// Nach einem gescheiterten Update-Lauf wird dieselbe Version erst nach <see cref="UpdateRetryPolicy.RetryCooldown"/>
/// wieder versucht.
/// </summary>
public sealed class UpdateRetryCooldown(Action<string> log, IMonotonicClock clock)
{
    private readonly Dictionary<string, (int Failures, long AtTicks)> _failures = new(StringComparer.Ordinal);

    public bool ShouldAttempt(string slot)
    {
        if (!_failures.TryGetValue(slot, out var failed)) return true;
        // The tick difference is read as milliseconds; e.g. failed at 1,000, now 61,000 gives 60
        // s, compared with the policy cooldown.
        return TimeSpan.FromMilliseconds(clock.Ticks - failed.AtTicks) >= UpdateRetryPolicy.RetryCooldown;
    }

    private int Record(string slot)
    {
        // Counts grow per slot: first failure 1, next 2; nothing here removes an entry.
        var failures = _failures.TryGetValue(slot, out var failed) ? failed.Failures + 1 : 1;
        _failures[slot] = (failures, clock.Ticks);
        return failures;
    }

    public static void RecordFailedAttempt(UpdateRetryCooldown cooldown, string slot, string switchProgressFile, Action<string> log)
    {
        var failures = cooldown.Record(slot);
        log($"Update auf {slot} gescheitert ({failures}. Versuch) — nächster Versuch frühestens in " +
            $"{UpdateRetryPolicy.RetryCooldown}.");
        SwitchProgressWriter.RecordFailures(switchProgressFile, slot, failures, log);
    }
}
