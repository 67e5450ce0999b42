/*
 * Checks a slot directory against its manifest. Entries are walked in ordinal key order, and each
 * file is compared by length and SHA-256. Every problem becomes a SlotDeviation instead of an
 * exception, and Verify flattens these to their messages. With expectExact, the directory tree is
 * also scanned for files the manifest does not list. IndexProblems is a separate, disk-free check
 * of the manifest's own structure.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Evralin.Runtime.Common.Contracts;

namespace Evralin.Runtime.Common.Slots;

/// <summary>
/// Prüft einen Slot-Ordner gegen seinen Index (<c>slot.json</c>): jede Datei auf Größe und SHA-256;
/// mit <c>expectExact</c> sind auch Dateien außerhalb des Index (außer <c>slot.json</c>) Abweichungen.
/// </summary>
public static partial class SlotHashVerifier
{
    private const string IndexFileName = "slot.json";
    private const string Missing = "fehlt";
    private const string Unreadable = "nicht lesbar";

    public static IReadOnlyList<string> Verify(string slotDir, SlotManifest manifest, bool expectExact) =>
        VerifyDetailed(slotDir, manifest, expectExact).Select(d => d.Message).ToList();

    /// <param name="progress">(geprüfte Bytes, Bytes gesamt) nach jeder Datei.</param>
    public static IReadOnlyList<SlotDeviation> VerifyDetailed(string slotDir, SlotManifest manifest, bool expectExact,
        Action<long, long>? progress = null)
    {
        var deviations = new List<SlotDeviation>();
        // A missing files map is reported once and then treated as empty, so the remaining checks
        // still run.
        var files = manifest.Files ?? new Dictionary<string, SlotFile>();
        if (manifest.Files is null)
        {
            deviations.Add(new SlotDeviation(IndexFileName, "files", Missing, $"{IndexFileName}: files {Missing}"));
        }
        // The total counts only non-null entries. Progress is advanced by the expected size even
        // for missing or unreadable files, so done always ends equal to total; sizes 100 and 300
        // report (100,400) then (400,400).
        long total = files.Values.Sum(f => f?.Size ?? 0), done = 0;
        foreach (var (rel, expected) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var file = Path.Combine(slotDir, rel);
            // Null entries skip both hashing and progress, which matches their contributing 0 to
            // the total.
            if (expected is null)
            {
                deviations.Add(new SlotDeviation(rel, "sha256/size", "null", $"{rel}: ungültiger Eintrag (sha256/size)"));
                continue;
            }
            if (!File.Exists(file))
            {
                deviations.Add(new SlotDeviation(rel, expected.Sha256, Missing, $"{rel}: {Missing}"));
            }
            else
            {
                try
                {
                    using var stream = File.OpenRead(file);
                    // Lowercase hex matches the lowercase-only pattern enforced by IndexProblems,
                    // so the ordinal comparison below is exact.
                    var sha = Convert.ToHexStringLower(SHA256.HashData(stream));
                    // Length and hash must both match; either mismatch gives the same deviation
                    // carrying the actual hash.
                    if (stream.Length != expected.Size || sha != expected.Sha256)
                    {
                        deviations.Add(new SlotDeviation(rel, expected.Sha256, sha, $"{rel}: Hash weicht ab"));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    deviations.Add(new SlotDeviation(rel, expected.Sha256, Unreadable, $"{rel}: {Unreadable} ({ex.Message})"));
                }
            }
            done += expected.Size;
            progress?.Invoke(done, total);
        }
        if (expectExact && Directory.Exists(slotDir))
        {
            foreach (var file in Directory.EnumerateFiles(slotDir, "*", SearchOption.AllDirectories))
            {
                // Paths are normalized to forward slashes so they compare against manifest keys on
                // Windows as well.
                var rel = Path.GetRelativePath(slotDir, file).Replace('\\', '/');
                // The manifest file itself is exempt from the not-in-index check.
                if (rel != IndexFileName && !files.ContainsKey(rel))
                {
                    deviations.Add(new SlotDeviation(rel, Missing, "vorhanden", $"{rel}: nicht im Index"));
                }
            }
        }
        return deviations;
    }

    /// <summary>Strukturprüfung des Index: Schema, Hashes, Größen und sichere relative Pfade.</summary>
    public static IReadOnlyList<string> IndexProblems(SlotManifest index)
    {
        var problems = new List<string>();
        if (index.SchemaVersion != SlotManifest.CurrentSchemaVersion)
        {
            problems.Add($"schemaVersion {index.SchemaVersion} statt {SlotManifest.CurrentSchemaVersion}");
        }
        foreach (var (rel, file) in index.Files ?? new Dictionary<string, SlotFile>())
        {
            // This rejects entries such as "/x", "a\b", "a//b", "a/", "./a" or "a/../b", and the
            // manifest's own name.
            if (rel.Length == 0 || rel == IndexFileName || Path.IsPathRooted(rel) || rel.Contains('\\')
                || rel.Split('/').Any(p => p is "" or "." or ".."))
            {
                problems.Add($"{rel}: unzulässiger Pfad");
            }
            // A missing hash is matched as an empty string and fails, as does uppercase hex or any
            // length other than 64.
            if (file is null || !Sha256Hex().IsMatch(file.Sha256 ?? "") || file.Size < 0)
            {
                problems.Add($"{rel}: ungültiger Eintrag (sha256/size)");
            }
        }
        return problems;
    }

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256Hex();
}
