/*
 * Records each slot file's size and UTC last-write time when a slot is activated, then later
 * re-reads them from disk and reports any deviations. Capture builds the record from the
 * manifest's files plus slot.json. Write and TryRead persist it as JSON through AtomicFile.
 * Compare needs the same record schema, the same manifest version and the same file set, and
 * otherwise returns null instead of a list. That lets callers tell "not checkable" apart from "no
 * deviations".
 */
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Slots;

namespace Updater;

/// <summary>
/// Integritaets-Datei (spec: „Datums-Record": je Datei Groesse + letzte Aenderung) — beim Aktivieren eines
/// Slots erfasst und spaeter gegen den Stand auf Disk geprueft.
/// </summary>
public sealed record SlotStatRecord(
    int SchemaVersion,
    string Version,
    IReadOnlyDictionary<string, SlotFileStat> Files)
{
    public const int CurrentSchemaVersion = 1;
    private const string IndexFileName = "slot.json";

    /// <summary>
    /// Throws on the first missing file, so a record only exists for a complete slot.
    /// </summary>
    public static SlotStatRecord Capture(string slotDir, SlotManifest index)
    {
        // Ordinal sorted keys keep the written JSON in a stable order, whatever order the manifest
        // lists its files in.
        var files = new SortedDictionary<string, SlotFileStat>(StringComparer.Ordinal);
        foreach (string relative in index.Files.Keys.Append(IndexFileName))
        {
            var info = new FileInfo(Path.Combine(slotDir, relative));
            if (!info.Exists)
                throw new FileNotFoundException($"{relative} fehlt im Slot {slotDir}.");
            files[relative] = new SlotFileStat(info.Length, info.LastWriteTimeUtc);
        }
        return new SlotStatRecord(CurrentSchemaVersion, index.Version, files);
    }

    /// <summary>
    /// <c>null</c> = nicht anwendbar (falsches Schema, falsche Version, falsche Dateimenge) — „nicht prueffaehig",
    /// kein bestaetigter Defekt.
    /// </summary>
    public IReadOnlyList<SlotDeviation>? Compare(string slotDir, SlotManifest index)
    {
        string[] expected = index.Files.Keys.Append(IndexFileName).ToArray();
        // The count check together with the containment check means the stored keys must match the
        // manifest keys plus slot.json exactly. One extra or missing entry yields null.
        if (SchemaVersion != CurrentSchemaVersion
            || Files is null
            || !string.Equals(Version, index.Version, StringComparison.Ordinal)
            || Files.Count != expected.Length
            || !expected.All(Files.ContainsKey))
        {
            return null;
        }

        var deviations = new List<SlotDeviation>();
        // Checks each file in order: missing, then size, then time. Only the first mismatch is
        // reported per file. For example, a file stored at 100 bytes that now has 120 gets only a
        // size deviation, even if its time changed too.
        foreach ((string rel, SlotFileStat stat) in Files)
        {
            // slot.json steht nicht im Manifest und hat daher keinen erwarteten Hash — an seiner Stelle steht
            // der Dateiname als Hinweiswert.
            var expectedHash = index.Files.TryGetValue(rel, out SlotFile? expectedFile)
                ? expectedFile.Sha256
                : IndexFileName;
            var info = new FileInfo(Path.Combine(slotDir, rel));
            if (!info.Exists)
                deviations.Add(new SlotDeviation(rel, expectedHash, "fehlt", $"{rel}: fehlt"));
            else if (info.Length != stat.Size)
                deviations.Add(new SlotDeviation(rel, expectedHash, $"{info.Length} Bytes (erwartet {stat.Size})", $"{rel}: Größe geändert (erwartet {stat.Size}, ist {info.Length})"));
            else if (info.LastWriteTimeUtc != stat.LastWriteTimeUtc)
                deviations.Add(new SlotDeviation(rel, expectedHash, "geändert am " + info.LastWriteTimeUtc.ToString("O"), $"{rel}: Änderungszeit weicht ab (erwartet {stat.LastWriteTimeUtc:O}, ist {info.LastWriteTimeUtc:O})"));
        }
        // An empty list means every recorded file still matches.
        return deviations;
    }

    public static bool TryRead(string path, out SlotStatRecord? record)
        => AtomicFile.TryReadJson(path, out record);

    public void Write(string path) => AtomicFile.WriteJson(path, this);
}

public sealed record SlotFileStat(long Size, DateTime LastWriteTimeUtc);
