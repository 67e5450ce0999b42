using System.Globalization;
using Evralin.Runtime.Common.Contracts;

namespace Updater;

/// <summary>
/// Verschleißschutz: ein Release, dessen Inhalt nicht zum signierten Manifest
/// passt, wird bis zu <see cref="MaxAttempts"/>-mal geholt — und danach dauerhaft
/// aufgegeben. Ohne das packt der Updater bis zur Heilung JEDEN Zyklus dieselben Daten aus.
/// <para>
/// Der Zähler gilt je signierter Version und Index-Hash: ein neues Release ist ein neuer
/// Versuch. So heilt die Lage ohne Bedienereingriff — das erste Release mit korrekt
/// hinterlegtem Asset bekommt sofort wieder die volle Bahn.
/// </para>
/// <para>
/// Die Aufgabe wird genau EINMAL je (Version, Index-Hash) gemeldet (Log + Meldung) — der
/// Zähler wächst danach weiter.
/// </para>
/// </summary>
public sealed class ReleaseGiveUp(Reporting.IReporter reporter, Action<string> log)
{
    /// <summary>
    /// With 2, the first failure returns false and the second returns true.
    /// </summary>
    public const int MaxAttempts = 2;

    private readonly Dictionary<string, int> _failures = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    /// <summary>
    /// The key is version plus index hash, so the same version with a different index hash starts a
    /// fresh count.
    /// </summary>
    private static string Key(UpdateManifest m) => m.Version + "|" + m.Index.Sha256;

    /// <summary>Ist diese signierte Version bereits verschlissen — dann NICHT erneut packen?</summary>
    public bool IsGivenUp(UpdateManifest manifest) =>
        _failures.GetValueOrDefault(Key(manifest)) >= MaxAttempts;

    /// <summary>
    /// Zählt einen inhaltlichen Fehlversuch. Liefert <c>true</c>, sobald die Version
    /// verschlissen ist.
    /// </summary>
    public bool RecordContentFailure(UpdateManifest manifest, string? reason)
    {
        var key = Key(manifest);
        // The count keeps growing past MaxAttempts and is held in memory by this instance only.
        var attempts = _failures[key] = _failures.GetValueOrDefault(key) + 1;
        if (attempts < MaxAttempts) return false;

        // HashSet.Add returns false for a key already present, so the log and report happen once
        // per key for this instance.
        if (_reported.Add(key))
        {
            // A blank reason is replaced so the log and report never carry an empty reason.
            var detail = string.IsNullOrWhiteSpace(reason) ? "unbekannt (siehe Updater-Log)" : reason;
            log($"WARNUNG: Version {manifest.Version} nach {attempts}x inhaltlich fehlgeschlagenem Download " +
                $"aufgegeben — wartet auf eine neuere Version vom Server (§6.1.2, einmal je Version " +
                $"gemeldet). Letzter Grund: {detail}");
            reporter.Report(ReportEvents.Degraded, new Dictionary<string, string>
            {
                ["befund"] = "release-aufgegeben",
                ["version"] = manifest.Version,
                ["indexSha256"] = manifest.Index.Sha256,
                ["fehlversuche"] = attempts.ToString(CultureInfo.InvariantCulture),
                ["grund"] = detail
            });
        }
        return true;
    }
}
