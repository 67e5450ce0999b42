using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Hardening;

namespace Updater;

/// <summary>
/// Hält den Defender-Ausschluss für <c>versions\</c> (§5): prüft alle
/// <see cref="UpdaterOptions.PrerequisiteCheckInterval"/>, nach einem Fehlschlag alle
/// <see cref="UpdaterOptions.PrerequisiteRetryInterval"/>, und meldet <c>degraded</c> höchstens alle
/// <see cref="UpdaterOptions.PrerequisiteRewarnInterval"/>.
/// </summary>
public sealed class DefenderExclusionWatch(UpdaterPaths paths, UpdaterOptions options, IDefenderExclusions exclusions,
    Reporting.IReporter reporter, Action<string> log)
{
    private DateTimeOffset _nextCheck = DateTimeOffset.MinValue;
    private DateTimeOffset _lastWarn = DateTimeOffset.MinValue;

    /// <summary>Nur unter Windows; im Testmodus nur mit <c>EVRALIN_TEST_DEFENDER=1</c>.</summary>
    public static bool IsEnabled(bool isWindows, bool testMode, string? testOverride) =>
        isWindows && (!testMode || testOverride == "1");

    public void CheckIfDue()
    {
        var now = DateTimeOffset.UtcNow;
        if (now < _nextCheck) return;
        var result = new SlotPrerequisites(exclusions).EnsureDefenderExclusion(paths.VersionsDir);
        bool ok = result.Status != PrerequisiteStatus.Failed;
        _nextCheck = now + (ok ? options.PrerequisiteCheckInterval : options.PrerequisiteRetryInterval);
        if (ok || now - _lastWarn < options.PrerequisiteRewarnInterval) return;
        _lastWarn = now;
        log("WARNUNG: " + result.Message);
        reporter.Report(ReportEvents.Degraded, new Dictionary<string, string> { ["grund"] = result.Message });
    }
}
