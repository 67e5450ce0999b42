using System.IO.Compression;
using System.Text;

namespace ObbeNia.Core;

/// <summary>
/// Das Support-Bundle bei Fehlern: Fehlertext, Eingaben (den Schlüssel NUR als Fingerprint, SHA-256 vorn),
/// setup.log, health.json und die Enden der Logs; ZIP-Name in UTC. Darf selbst NIE den Setup-Lauf kippen:
/// jedes Fehlschlagen hier ist nur eine Warnung.
/// </summary>
public static class SupportBundle
{
    private const int TailLines = 200;

    /// <summary>
    /// Returns the bundle path, or null on any failure. Every exception is caught and logged as a
    /// warning, so this never throws.
    /// </summary>
    public static string? TryCreate(string besideDir,
                                    string? setupLogPath,
                                    string dataRoot,
                                    string failureText,
                                    Action<string> log,
                                    SetupInputs? inputs = null)
    {
        try
        {
            Directory.CreateDirectory(besideDir);
            // The name has one-second resolution in UTC. A second bundle in the same second hits
            // an existing file, fails to open, and ends as a warning with null.
            string path = Path.Combine(besideDir,
                                       $"support-bundle-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.zip");

            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                AddText(zip, "fehler.txt", failureText);

                // inputs is optional, and eingaben.txt is written only when it is given.
                if (inputs is not null) AddText(zip, "eingaben.txt", Describe(inputs));

                AddFileOrNote(zip, "setup.log", setupLogPath);
                AddFileOrNote(zip, "health.json", Path.Combine(dataRoot, "state", "health.json"));

                var logs = Path.Combine(dataRoot, "logs");

                if (Directory.Exists(logs))
                {
                    // Nur die Tails — ganze Logs (Container/Update) wachsen unbegrenzt.
                    foreach (var file in Directory.GetFiles(logs, "*.log", SearchOption.AllDirectories))
                    {
                        // Entry names are relative to the logs directory, with forward slashes as
                        // ZIP separators.
                        AddText(zip, "tails/" + Path.GetRelativePath(logs, file).Replace('\\', '/'), Tail(file));
                    }
                }
                else
                {
                    AddText(zip, "tails/HINWEIS.txt", $"Log-Verzeichnis \"{logs}\" existiert (noch) nicht.");
                }
            }

            log($"Support-Bundle erstellt: {path}");
            return path;
        }
        catch (Exception ex)
        {
            log($"WARNUNG: Support-Bundle konnte nicht erstellt werden ({ex.GetType().Name}: {ex.Message}).");
            return null;
        }
    }

    private static string Describe(SetupInputs inputs)
    {
        // A null key is treated as empty and reported as "(leer)" without hashing.
        string norm = inputs.LicenseKey ?? "";

        // Fingerprint = die ersten 12 Hex-Stellen (2^48) des SHA-256 des normalisierten Schlüssels —
        // zum Abgleich mit einer notierten Kennung, ohne den Schlüssel zu verteilen.
        string fingerprint = norm.Length == 0
            ? "(leer)"
            : Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(norm)))
                   [..12];

        return $"""
            Installationsverzeichnis : {inputs.InstallRoot}
            Datenverzeichnis         : {inputs.DataRoot}
            Backup-Verzeichnis       : {inputs.BackupRoot ?? "(leer = <Daten>\\backup)"}
            Lizenzserver             : {inputs.LicenseServerUrl}
            Reporting                : {inputs.ReportingUrl}
            App-Port                 : {inputs.AppPort}
            MongoDB-Port             : {inputs.MongoPort}
            Standortname             : {(string.IsNullOrWhiteSpace(inputs.SiteName) ? "(leer)" : inputs.SiteName)}
            Lizenzschlüssel          : {norm.Length} Zeichen, Fingerprint {fingerprint}… (Schlüssel selbst nicht im Bundle)

            """;
    }

    private static void AddText(ZipArchive zip, string entryName, string content)
    {
        using var entry = zip.CreateEntry(entryName).Open();
        using var writer = new StreamWriter(entry, Encoding.UTF8);
        writer.Write(content);
    }

    private static void AddFileOrNote(ZipArchive zip, string entryName, string? path)
    {
        // A missing path or file becomes a note entry, so the bundle always contains both entries.
        AddText(zip,
                entryName,
                path is not null && File.Exists(path) ? ReadShared(path) : $"fehlt ({path ?? "kein Pfad"})");
    }

    // Das Setup-Log hält einen Schreib-FileStream offen, health.json schreibt der Installer laufend:
    // mit geteilten Locks lesen (sonst stünde im Bundle genau dann NICHT der Fehler).
    private static string ReadShared(string path)
    {
        try
        {
            using var fs = new FileStream(path,
                                          FileMode.Open,
                                          FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(fs);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            return $"(nicht lesbar: {ex.GetType().Name}: {ex.Message})";
        }
    }

    private static string Tail(string path)
    {
        string content = ReadShared(path);
        // Splits on '\n' only, so CRLF lines keep their '\r'. The join uses '\n', so the line
        // endings stay as they were.
        var lines = content.Split('\n');

        // Content with up to 200 pieces is returned unchanged. The whole file is read before it is
        // trimmed.
        return lines.Length <= TailLines ? content : string.Join("\n", lines.TakeLast(TailLines));
    }
}
