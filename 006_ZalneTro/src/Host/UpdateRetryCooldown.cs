using Evralin.Runtime.Common.Time;

namespace Host;

/// <summary>
/// Nach einem gescheiterten Update-Lauf wird dieselbe Version erst nach einer Wartezeit wieder versucht, die mit
/// jedem Fehlschlag wächst (1, 2, 4 … höchstens 8 × <see cref="BaseDelay"/>).
/// </summary>
public sealed class UpdateRetryCooldown(Action<string> log, IMonotonicClock clock)
{
    public static readonly TimeSpan BaseDelay = TimeSpan.FromMinutes(15);

    private readonly Dictionary<string, (int Failures, long AtTicks)> _failures = new(StringComparer.Ordinal);

    public bool ShouldAttempt(string slot)
    {
        if (!_failures.TryGetValue(slot, out var failed)) return true;
        return TimeSpan.FromMilliseconds(clock.Ticks - failed.AtTicks) >= Wait(failed.Failures);
    }

    private static TimeSpan Wait(int failures) => BaseDelay * Math.Pow(2, Math.Min(failures - 1, 3));

    private int Record(string slot)
    {
        var failures = _failures.TryGetValue(slot, out var failed) ? failed.Failures + 1 : 1;
        _failures[slot] = (failures, clock.Ticks);
        return failures;
    }

    public static void RecordFailedAttempt(UpdateRetryCooldown cooldown, string slot, string switchProgressFile, Action<string> log)
    {
        var failures = cooldown.Record(slot);
        log($"Update auf {slot} gescheitert ({failures}. Versuch) — nächster Versuch frühestens in " +
            $"{Wait(failures)}.");
        SwitchProgressWriter.RecordFailures(switchProgressFile, slot, failures, log);
    }
}
