using System.IO;
using Evralin.Runtime.Common.Files;

namespace ObbeNia.Core.Docker;

/// <summary>Ein Journaleintrag der Migration: Art, Ziel und optional der alte Wert.</summary>
public sealed record JournalEntry(JournalEntryKind Kind, string Target, string? OldValue);

/// <summary>Das Json-Bild des Migrations-Journals (Schema 1).</summary>
public sealed record DockerMigrationJournalData(int SchemaVersion, bool Completed, IReadOnlyList<JournalEntry> Entries, string? DumpPath, IReadOnlyDictionary<string, long>? Counts, string? DumpSha256 = null);

/// <summary>Ein vorhandenes, aber nicht lesbares Migrations-Journal.</summary>
public sealed class DockerJournalUnreadableException(string message) : Exception(message);

/// <summary>Schreibt <c>docker-migration-journal.json</c> im Zustandsverzeichnis hinter jedem Schritt der Übernahme und liest es für den Rückweg.</summary>
public sealed class DockerMigrationJournal
{
    /// <summary>Fixer Dateiname des Journals.</summary>
    public const string FileName = "docker-migration-journal.json";

    public DockerMigrationJournal(string stateDir) => Path = System.IO.Path.Combine(stateDir, FileName);

    /// <summary>Voll aufgelöster Pfad zur Journaldatei.</summary>
    public string Path { get; }

    /// <summary>Ob die Journaldatei existiert.</summary>
    public bool Exists => File.Exists(Path);

    /// <summary>Liest die Datei; fehlt sie, ein leeres Bild. Vorhanden, aber nicht lesbar → <see cref="DockerJournalUnreadableException"/>.</summary>
    public DockerMigrationJournalData Load()
    {
        if (!File.Exists(Path)) return new DockerMigrationJournalData(SchemaVersion: 1, Completed: false, Entries: [], DumpPath: null, Counts: null);
        if (AtomicFile.TryReadJson<DockerMigrationJournalData>(Path, out var data) && data is not null)
            return data with { Entries = data.Entries ?? [] }; // fehlende Liste gilt als leer
        throw new DockerJournalUnreadableException($"Docker-Übernahme: Journal {Path} ist vorhanden, aber nicht lesbar — Rückweg nicht automatisch möglich, bitte prüfen.");
    }

    /// <summary>Ob die Migration schreibend begann: mindestens ein Eintrag, dessen Art weder <c>None</c> noch <c>ContainerStarted</c> ist (ein nur zum Messen gestarteter Container schreibt nichts).</summary>
    public bool MigrationStarted
    {
        get
        {
            if (!Exists) return false;
            try
            {
                return Load().Entries.Any(static e => e.Kind is not (JournalEntryKind.None or JournalEntryKind.ContainerStarted));
            }
            catch (DockerJournalUnreadableException)
            {
                return true; // nicht lesbar gilt als begonnen
            }
        }
    }

    /// <summary>Hängt einen Eintrag an und schreibt das Journal atomar.</summary>
    public void Record(JournalEntry entry)
    {
        var data = Load();
        AtomicFile.WriteJson(Path, data with { Entries = [.. data.Entries, entry] });
    }

    /// <summary>Vermerkt Dump-Pfad, SHA-256 und Zeilenzahlen im Journal.</summary>
    public void SetDump(string dumpPath, string sha256, IReadOnlyDictionary<string, long> counts) =>
        AtomicFile.WriteJson(Path, Load() with { DumpPath = dumpPath, DumpSha256 = sha256, Counts = counts });

    /// <summary>Markiert die Migration als abgeschlossen.</summary>
    public void MarkCompleted() => AtomicFile.WriteJson(Path, Load() with { Completed = true });

    /// <summary>Benennt das Journal nach einem Rückweg mit Zeitstempel um und liefert den neuen Pfad.</summary>
    public string ArchiveRolledBack(DateTime now)
    {
        var target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, $"docker-migration-journal.rolled-back-{now:yyyyMMdd-HHmmss}.json");
        File.Move(Path, target, true);
        return target;
    }
}
