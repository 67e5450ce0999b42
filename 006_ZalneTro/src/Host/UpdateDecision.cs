using Evralin.Runtime.Common.Contracts;

namespace Host;

/// <summary>
/// Host-side application decision for a Ready slot.
/// Server-pushed 'urgency: hotfix' and 'immediate: true' each force immediate
/// application.
/// </summary>
public static class UpdateDecision
{
    /// <summary>
    /// Immediate application while running: hotfix/immediate always; otherwise
    /// only auto-nightly inside the nightly window, or manual at or after the
    /// scheduled time.
    /// </summary>
    public static bool ShouldFlipNow(SlotReady ready, UpdateWindowConfig config,
                                     DateTimeOffset? scheduledAt, DateTimeOffset nowLocal)
    {
        // Hotfix and immediate bypass the mode entirely, including unknown modes.
        if (IsHotfix(ready)) return true;
        // Mode strings match exactly and case-sensitively; any other mode never flips.
        return config.Mode switch
        {
            "auto-nightly" => IsWithinWindow(config.NightlyWindow, nowLocal),
            "manual" => scheduledAt is not null && scheduledAt.Value <= nowLocal,
            _ => false
        };
    }

    /// <summary>
    /// Start-time recognition: in auto-nightly inside the window, or outside it
    /// once a full window has passed since readyAt; after the scheduled time in
    /// manual mode; always for hotfix/immediate.
    /// </summary>
    public static bool ShouldRunAtBoot(SlotReady ready, UpdateWindowConfig config,
                                       DateTimeOffset? scheduledAt, DateTimeOffset nowLocal)
    {
        if (IsHotfix(ready)) return true;
        return config.Mode switch
        {
            "auto-nightly" => IsWithinWindow(config.NightlyWindow, nowLocal)
                              || HasFullWindowElapsedSinceReady(ready, config.NightlyWindow, nowLocal),
            "manual" => scheduledAt is not null && scheduledAt.Value < nowLocal,
            _ => false
        };
    }

    /// <summary>hotfix and immediate are interchangeable ways of asking for immediate application.</summary>
    private static bool IsHotfix(SlotReady ready) => ready.Urgency == "hotfix" || ready.Immediate;

    /// <summary>
    /// Half-open [start, end), compared as minutes since midnight; a window whose
    /// start lies after its end spans midnight. A hh:mm string carries no offset,
    /// so the current time is taken as its own clock time.
    /// </summary>
    private static bool IsWithinWindow(NightlyWindow? window, DateTimeOffset nowLocal)
    {
        if (window is null) return false;
        var start = MinutesSinceMidnight(window.Start);
        var end = MinutesSinceMidnight(window.End);
        var now = MinutesSinceMidnight(nowLocal);
        // Example: start 23:00 (1380), end 04:00 (240). 23:30 (1410) is inside, 04:00 is outside.
        // With start == end the window is empty.
        return start <= end ? start <= now && now < end : start <= now || now < end;
    }

    /// <summary>
    /// True once the first window end after ReadyAt has passed.
    /// </summary>
    private static bool HasFullWindowElapsedSinceReady(SlotReady ready, NightlyWindow? window,
                                                       DateTimeOffset nowLocal)
    {
        // An unparseable ReadyAt never counts as elapsed. It is moved to nowLocal's offset so that
        // midnight and the window end share one clock.
        if (window is null || !DateTimeOffset.TryParse(ready.ReadyAt, out var readyAt)) return false;
        readyAt = readyAt.ToOffset(nowLocal.Offset);
        var endMinutes = MinutesSinceMidnight(window.End);
        var readyMidnight = new DateTimeOffset(readyAt.Year, readyAt.Month, readyAt.Day, 0, 0, 0,
                                               readyAt.Offset);
        var nextWindowEnd = readyMidnight.AddMinutes(endMinutes);
        // Example: with the window ending at 04:00, ready at 02:00 gives 04:00 the same day, while
        // ready at 04:00 or 05:00 gives 04:00 the next day.
        if (nextWindowEnd <= readyAt) nextWindowEnd = nextWindowEnd.AddDays(1);
        return nowLocal >= nextWindowEnd;
    }

    /// <summary>Time-of-day minutes of the timestamp's own clock time.</summary>
    private static int MinutesSinceMidnight(DateTimeOffset value) => (int)value.TimeOfDay.TotalMinutes;

    /// <summary>Minutes since midnight for a hh:mm string (no offset — see IsWithinWindow).</summary>
    private static int MinutesSinceMidnight(string hhMm) => (int)TimeSpan.Parse(hhMm).TotalMinutes;
}
