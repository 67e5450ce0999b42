using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Reporting
{
    /// <summary>
    /// Outbox für noch nicht hochgeladene Berichte: je Bericht eine JSON-Datei im Outbox-Ordner,
    /// benannt nach dem Zeitpunkt des Berichts, damit die Dateinamen-Sortierung die Reihenfolge ergibt.
    /// Höchstens <c>maxFiles</c> Dateien; darüber werden die ältesten verworfen.
    /// </summary>
    public sealed class Outbox
    {
        private readonly string outboxDir;
        private readonly int maxFiles;
        private readonly Action<string> log;

        public Outbox(string outboxDir, int maxFiles, Action<string> log)
        {
            this.outboxDir = outboxDir;
            this.maxFiles = maxFiles;
            this.log = log;
        }

        public void Enqueue(Report report)
        {
            Directory.CreateDirectory(outboxDir);
            // The name starts with the report's At value so that ordinal file-name sorting follows
            // At's text order; the GUID suffix keeps two reports with the same At from overwriting
            // each other.
            var name = $"{SanitizeForFileName(report.At)}-{Guid.NewGuid():N}.json";
            AtomicFile.WriteJson(Path.Combine(outboxDir, name), report);
            // The cap is checked after writing, so the new file counts; with maxFiles at zero,
            // every file is deleted, the new one included.
            EnforceCap();
        }

        /// <summary>
        /// Alle lesbaren ausstehenden Berichte, nach Dateiname sortiert; unlesbare Dateien werden übergangen.
        /// </summary>
        public IReadOnlyList<(string Path, Report Report)> Pending()
        {
            if (!Directory.Exists(outboxDir)) return Array.Empty<(string, Report)>();
            var result = new List<(string, Report)>();
            foreach (var path in SortedFiles())
            {
                // Unreadable files are skipped but not removed, so they stay in the folder and
                // still count toward the cap.
                if (AtomicFile.TryReadJson<Report>(path, out var report) && report is not null)
                    result.Add((path, report));
            }
            return result;
        }

        /// <summary>
        /// Entfernt eine Datei; Fehler beim Löschen werden ignoriert.
        /// </summary>
        public void Remove(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }         // Datei bleibt liegen
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Deckel der Outbox — über <c>maxFiles</c> hinaus werden die ältesten Dateien verworfen.
        /// </summary>
        private void EnforceCap()
        {
            var files = SortedFiles();
            var excess = files.Count - maxFiles;
            if (excess <= 0) return;
            // Files are sorted ascending, so this drops the earliest names first; with 12 files
            // and maxFiles 10, the first 2 are deleted.
            foreach (var path in files.Take(excess))
            {
                log($"Outbox-Deckel erreicht ({maxFiles} Dateien) — älteste Datei wird verworfen: {Path.GetFileName(path)}");
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Alle JSON-Dateien der Outbox, ordinal nach Dateiname sortiert.</summary>
        private List<string> SortedFiles()
        {
            if (!Directory.Exists(outboxDir)) return new List<string>();
            // Ordinal comparison keeps the order independent of culture.
            return Directory.GetFiles(outboxDir, "*.json").OrderBy(Path.GetFileName, StringComparer.Ordinal).ToList();
        }

        private static string SanitizeForFileName(string at) =>
            new string(at.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
    }
}
