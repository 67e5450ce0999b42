/*
 * Tracks one download's progress in memory and mirrors it to a JSON file: Start and Phase always
 * write, Advance writes at most once per interval, and Clear drops the state and deletes the file.
 */
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Updater;

/// <summary>Ergebnis eines Slot-Aufbaus (<see cref="SlotBuilder.EnsureSlotAsync"/>).</summary>
public enum DownloadOutcome
{
    SlotReady,
    SkippedNoSpace,
    FailedTransport,
    FailedContent,
}

/// <summary>Empfänger des Download-Fortschritts: Start, Phasenwechsel, Bytes, Ende.</summary>
public interface IDownloadProgressSink
{
    void Start(string version, string kind, string phase, long bytesTotal);

    void Phase(string phase, long bytesTotal);

    void Advance(long bytes);

    void Clear();
}

/// <summary>
/// Schreibt den Fortschritt nach <c>state\download-progress.json</c> (§13.3), höchstens alle
/// <see cref="UpdaterOptions.ProgressWriteInterval"/> und bei jedem Phasenwechsel; <see cref="Clear"/> löscht die Datei.
/// </summary>
public sealed class DownloadProgressFile(string path, UpdaterOptions options) : IDownloadProgressSink
{
    private DownloadProgress? _current;
    private DateTimeOffset _lastWrite = DateTimeOffset.MinValue;

    public void Start(string version, string kind, string phase, long bytesTotal)
    {
        var now = DateTimeOffset.UtcNow.ToString("O");
        _current = new DownloadProgress(DownloadProgress.CurrentSchemaVersion, version, kind, phase, 0, bytesTotal, now, now);
        Write(force: true);
    }

    public void Phase(string phase, long bytesTotal)
    {
        // Before Start, or after Clear, phase and byte updates are ignored.
        if (_current is null) return;
        // A new phase restarts the byte count at zero with its own total.
        _current = _current with { Phase = phase, BytesDone = 0, BytesTotal = bytesTotal };
        Write(force: true);
    }

    public void Advance(long bytes)
    {
        if (_current is null) return;
        _current = _current with { BytesDone = _current.BytesDone + bytes };
        // Throttled, so the last bytes may reach the file only with the next forced write or
        // interval.
        Write(force: false);
    }

    public void Clear()
    {
        _current = null;
        // Delete and write errors are swallowed; progress file errors are not passed to callers.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Write(bool force)
    {
        var now = DateTimeOffset.UtcNow;
        if (!force && now - _lastWrite < options.ProgressWriteInterval) return;
        // Set before writing, so a failed write still counts toward the throttle; UpdatedAt is
        // stamped on the written copy only.
        _lastWrite = now;
        try { AtomicFile.WriteJson(path, _current! with { UpdatedAt = now.ToString("O") }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
