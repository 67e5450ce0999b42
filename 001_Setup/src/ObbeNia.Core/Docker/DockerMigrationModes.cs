using System;

namespace ObbeNia.Core.Docker;

/// <summary>Der Parser der <c>-DockerMigration</c>-Zeichenkette — für die beiden Wörter ohne Groß/Klein-Unterscheidung; <c>null</c>/leer → der Aufrufer vergibt den Standard.</summary>
public static class DockerMigrationModes
{
    /// <summary>Zugelassene Wortformen in Klartext.</summary>
    public const string AllowedValues = "\"migrate\" oder \"migrateIfPresent\"";

    /// <summary>Parst die Wörter <c>migrate</c> und <c>migrateIfPresent</c>; jeder andere nicht leere Wert → <c>false</c>.</summary>
    public static bool TryParse(string? raw, out DockerMigrationMode? mode)
    {
        mode = default;
        // Whitespace-only input counts as empty: returns true with a null mode, so the caller
        // applies its default instead of reporting an error.
        if (string.IsNullOrWhiteSpace(raw)) return true; // leer = kein Wert, kein Fehler
        // Input is trimmed and compared ordinally ignoring case, so " MIGRATE " yields Migrate.
        if (string.Equals(raw.Trim(), "migrate", StringComparison.OrdinalIgnoreCase)) { mode = DockerMigrationMode.Migrate; return true; }
        if (string.Equals(raw.Trim(), "migrateIfPresent", StringComparison.OrdinalIgnoreCase)) { mode = DockerMigrationMode.MigrateIfPresent; return true; }
        // Any other word fails, and mode stays null.
        return false;
    }

    /// <summary>Das Wort für den Modus — null → "".</summary>
    public static string ToWire(DockerMigrationMode? mode) => mode switch
    {
        DockerMigrationMode.Migrate => "migrate",
        DockerMigrationMode.MigrateIfPresent => "migrateIfPresent",
        _ => "",
    };
}
