using System.Security.Cryptography;
using System.Text;
using Evralin.Runtime.Common.Files;

namespace Host;

/// <summary>
/// Beobachtet <c>server.env</c> über einen SHA-256-Vergleich des Inhalts;
/// während eines laufenden Updates wird keine Änderung gemeldet.
/// </summary>
public sealed class ServerEnvWatch
{
    private readonly string _file;
    private readonly Func<bool> _updateInProgress;
    private string _knownHash;

    /// <summary>
    /// Existiert die Datei beim Start nicht oder ist sie nicht lesbar, gilt "" als
    /// bekannter Stand.
    /// </summary>
    public ServerEnvWatch(string file, Func<bool> updateInProgress)
    {
        _file = file;
        _updateInProgress = updateInProgress;
        _knownHash = CurrentHash() ?? "";
    }

    /// <summary>
    /// Liefert true, wenn sich der Inhalt seit dem letzten bekannten Stand
    /// geändert hat; eine fehlende oder leere Datei zählt als "".
    /// </summary>
    public bool Changed()
    {
        if (_updateInProgress())
        {
            // The known hash stays as it is, so a change made during the update is reported on the
            // first call afterwards.
            return false;
        }

        var now = CurrentHash();

        // Lesefehler bei vorhandener Datei: keine Änderung melden und den
        // bekannten Stand behalten.
        if (now is null)
        {
            return false;
        }

        if (now == _knownHash)
        {
            return false;
        }

        // Each change is reported only once.
        _knownHash = now;
        return true;
    }

    private string? CurrentHash()
    {
        if (!File.Exists(_file))
        {
            return "";
        }

        // null nur dann, wenn die Datei existiert, aber nicht gelesen werden konnte.
        if (AtomicFile.TryReadRawWithRetry(_file) is not {} raw)
        {
            // If the file vanished after the existence check, it counts as missing, so a deletion
            // is still reported.
            return File.Exists(_file) ? null : "";
        }

        // Empty content and a missing file both yield "", so switching between them is never
        // reported.
        return raw.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
