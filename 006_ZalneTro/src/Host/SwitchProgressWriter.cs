/*
 * Keeps switch-progress.json in step with a slot switch: the constructor writes every step of
 * SwitchStep.HostOrder as pending, each state change rewrites the whole file under _gate, and a
 * timer rewrites it while a step is running so its update stamp stays fresh. Write failures never
 * interrupt the switch and are logged once. RecordFailures patches only the failure count of an
 * existing file, without an instance.
 */
using System.IO;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Host;

/// <summary>
/// Diagnosehinweis OHNE Entscheidungsmacht: dokumentiert den aktuellen
/// Umschaltschritt in switch-progress.json für die Admin-UI.
/// </summary>
public sealed class SwitchProgressWriter : IDisposable
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    /// <summary>
    /// Its callback shares _gate with Set, so a heartbeat write cannot interleave with a step
    /// change; Dispose stops it.
    /// </summary>
    private readonly Timer _heartbeat;
    private readonly string _file;
    private readonly Action<string> _log;
    private readonly Func<DateTimeOffset> _now;
    private readonly string _from;
    private readonly string _to;
    private readonly string _startedAt;
    private readonly List<SwitchStep> _steps;
    /// <summary>
    /// Set after the first failed write so that repeated failures, including every heartbeat, log
    /// only one warning.
    /// </summary>
    private bool _warned;

    public SwitchProgressWriter(string file, string fromSlot, string toSlot, Action<string> log,
                                Func<DateTimeOffset>? now = null)
    {
        _file = file;
        _log = log;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _from = fromSlot;
        _to = toSlot;
        _startedAt = Stamp();
        _steps = SwitchStep.HostOrder.Select(k =>
                     new SwitchStep(k, SwitchStep.Pending, null, null, null))
                 .ToList();
        // Runs before the timer exists, so the initial pending list is on disk before any
        // heartbeat can fire.
        Write();
        _heartbeat = new Timer(_ =>
        {
            lock (_gate)
            {
                // Kein aktueller Schritt (zwischen Schritten / nach FailRunning):
                // Heartbeat ohne Inhaltsänderung unterdrücken.
                if (_steps.Any(s => s.State == SwitchStep.Running)) Write();
            }
        }, null, HeartbeatInterval, HeartbeatInterval);
    }

    public void Dispose() => _heartbeat.Dispose();

    /// <summary>
    /// Records the failure count for callers that don't own a writer instance.
    /// Only writes if switch-progress.json still belongs to this attempt
    /// (to_slot == toSlot); the step states are left as they are.
    /// </summary>
    public static void RecordFailures(string file, string toSlot, int failures, Action<string> log)
    {
        try
        {
            // A file that is missing, unreadable, or written for a different target slot is left
            // untouched.
            if (!AtomicFile.TryReadJson<SwitchProgress>(file, out var progress) ||
                progress is null || progress.ToSlot != toSlot)
                return;
            AtomicFile.WriteJson(file, progress with { Failures = failures });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"WARNUNG: switch-progress.json nicht schreibbar ({ex.Message}).");
        }
    }

    /// <summary>
    /// Start always restamps StartedAt; Done, Skip and Fail keep an existing StartedAt and stamp
    /// the current time only for a step that never started.
    /// </summary>
    public void Start(string key) => Set(key, s => s with
    {
        State = SwitchStep.Running, StartedAt = Stamp()
    });

    public void Done(string key, string? detail = null) => Set(key, s => s with
    {
        State = SwitchStep.Done, StartedAt = s.StartedAt ?? Stamp(),
        FinishedAt = Stamp(), Detail = detail
    });

    public void Skip(string key, string? detail = null) => Set(key, s => s with
    {
        State = SwitchStep.Skipped, StartedAt = s.StartedAt ?? Stamp(),
        FinishedAt = Stamp(), Detail = detail
    });

    public void Fail(string key, string detail) => Set(key, s => s with
    {
        State = SwitchStep.Failed, StartedAt = s.StartedAt ?? Stamp(),
        FinishedAt = Stamp(), Detail = detail
    });

    /// <summary>Marks whatever step is currently running as failed (rollback paths).</summary>
    public void FailRunning(string detail)
    {
        SwitchStep? running;
        // The running step is picked under the lock, but Fail takes the lock again on its own, so
        // the lock is not held across both.
        lock (_gate) running = _steps.FirstOrDefault(s => s.State == SwitchStep.Running);
        if (running is not null) Fail(running.Key, detail);
    }

    public bool IsDone(string key)
    {
        lock (_gate)
        {
            // Skipped counts as finished too, so callers can treat a skipped step as not needing
            // to run again.
            return _steps.Any(s => s.Key == key &&
                (s.State == SwitchStep.Done || s.State == SwitchStep.Skipped));
        }
    }

    private void Set(string key, Func<SwitchStep, SwitchStep> change)
    {
        lock (_gate)
        {
            var index = _steps.FindIndex(s => s.Key == key);
            // Keys outside HostOrder are ignored without writing or logging.
            if (index < 0) return;
            _steps[index] = change(_steps[index]);
            Write();
        }
    }

    private string Stamp() => _now().ToString("O");

    private void Write()
    {
        try
        {
            // Failures is always written as 0 here and the second stamp is the current time;
            // RecordFailures is the only place another count is set.
            AtomicFile.WriteJson(_file,
                new SwitchProgress(SwitchProgress.CurrentSchemaVersion,
                                   _from, _to, _startedAt, Stamp(),
                                   _steps.ToList(), Environment.ProcessId, 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_warned) return;
            _warned = true;
            _log($"WARNUNG: switch-progress.json nicht schreibbar ({ex.Message}) — die Umschaltung läuft trotzdem weiter.");
        }
    }
}
