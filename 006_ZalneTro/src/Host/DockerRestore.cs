/*
 * Performs a one-time import of a Docker installation's database. It runs only while the marker
 * file is in the Pending state. The checks run in a fixed chain, and the first failure stops the
 * rest: archive exists, hash matches, mongorestore exits 0, counts are readable, and every
 * expected collection count matches. The marker is then rewritten as Done or Failed, so later
 * starts skip it either way, and false tells the caller to stop.
 */
using System.Security.Cryptography;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Host;

/// <summary>
/// Übernahme der Daten einer Docker-Installation (<c>state\docker-restore.json</c>, vom Setup im Zustand
/// <c>Pending</c> abgelegt): nach dem Start von mongod, vor node, das Archiv (SHA-256 geprüft) mit mongorestore
/// von <c>SourceDb</c> nach <c>TargetDb</c> einspielen und die Dokumentzahlen vergleichen; dann <c>Done</c> oder
/// <c>Failed</c> mit Begründung.
/// </summary>
public sealed class DockerRestore(HostPaths paths, IMongoRestoreTools tools, Action<string> log, Action<string> critical)
{
    /// <summary>false, wenn eine anstehende Übernahme gescheitert ist.</summary>
    public bool RunIfPending(CancellationToken ct)
    {
        // A missing or unreadable marker counts as nothing pending, not as a failure.
        if (!AtomicFile.TryReadJson<DockerRestoreMarker>(paths.DockerRestoreFile, out var marker)
            || marker.State != DockerRestoreState.Pending)
        {
            return true;
        }
        log($"Docker-Übernahme: {marker.Archive} ({marker.SourceDb} → {marker.TargetDb}) wird eingespielt.");
        var started = DateTimeOffset.UtcNow.ToString("O");
        string? failure = null;
        IReadOnlyDictionary<string, long>? after = null;
        if (!File.Exists(marker.Archive))
        {
            failure = $"Archiv {marker.Archive} fehlt";
        }
        else if (!string.Equals(Sha256(marker.Archive), marker.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            failure = $"Archiv {marker.Archive}: SHA-256 weicht ab";
        }
        else if (tools.Restore(marker.Archive, $"{marker.SourceDb}.*", $"{marker.TargetDb}.*", ct) is var exit and not 0)
        {
            failure = $"mongorestore endete mit Exitcode {exit}";
        }
        else if ((after = tools.CountCollections(marker.TargetDb, ct)) is null)
        {
            failure = "Dokumentzahlen nach dem Einspielen nicht ermittelbar";
        }
        else if (marker.Counts.FirstOrDefault(c => !after.TryGetValue(c.Key, out var n) || n != c.Value) is { Key: not null } diff)
        {
            failure = $"Sammlung {diff.Key}: {diff.Value} Dokumente erwartet, {(after.TryGetValue(diff.Key, out var n) ? n : 0)} vorhanden";
        }

        var finished = marker with
        {
            State = failure is null ? DockerRestoreState.Done : DockerRestoreState.Failed,
            StartedAt = started,
            FinishedAt = DateTimeOffset.UtcNow.ToString("O"),
            Message = failure,
            CountsAfter = after,
        };
        // The marker is written on failure too, which leaves it no longer Pending, so a failed
        // import is not retried on the next start.
        AtomicFile.WriteJson(paths.DockerRestoreFile, finished);
        if (failure is not null)
        {
            critical($"Docker-Übernahme gescheitert: {failure}.");
            return false;
        }
        log("Docker-Übernahme abgeschlossen, Dokumentzahlen stimmen.");
        return true;
    }

    private static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
