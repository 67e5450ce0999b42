using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Slots;
using System.Text.Json.Nodes;
using Evralin.Runtime.Common.Contracts;

namespace Host;

/// <summary>
/// Slot-Reverifikation: slot.json muss vorhanden und lesbar sein und eine
/// nicht-leere <c>files</c>-Liste tragen, alle Dateien müssen exakt zu den
/// SHA-256-Werten passen, und app\start.json muss sich laden lassen.
/// </summary>
public sealed class SlotReverifier
{
    private readonly HostPaths _paths;
    private readonly Action<string> _log;

    public SlotReverifier(HostPaths paths, Action<string> log)
    {
        _paths = paths;
        _log = log;
    }

    /// <summary>
    /// Prüft den Slot im angegebenen Verzeichnis; bei Fehlschlag steht der Grund in <paramref name="failure"/>.
    /// </summary>
    public bool Verify(string targetSlotDir, out string? failure)
    {
        var slotPath = Path.Combine(targetSlotDir, "slot.json");

        // A read that succeeds can still yield null, for example when the file holds only a JSON
        // null, so both outcomes are treated as an unreadable slot.
        if (!AtomicFile.TryReadJson<SlotManifest>(slotPath, out var slot) || slot is null)
        {
            failure = $"slot.json fehlt oder ist nicht lesbar: {slotPath}";
            _log(failure);
            return false;
        }

        // RULES §16.1: fehlt das Pflichtfeld, gilt der Slot als ungültig
        // (keine Default-Rettung).
        if (slot.Files is null || slot.Files.Count == 0)
        {
            failure = "slot.json: Pflichtfeld files fehlt oder ist leer";
            _log(failure);
            return false;
        }

        // Any deviation fails the slot. All deviations are joined with "; " into one failure text,
        // so the log shows every mismatching file at once.
        var deviations = SlotHashVerifier.Verify(targetSlotDir, slot, expectExact: true);
        if (deviations.Count > 0)
        {
            failure = "Slot-Reverifikation fehlgeschlagen: " + string.Join("; ", deviations);
            _log(failure);
            return false;
        }

        // start.json des Slots mit einem Platzhalter-Kontext laden, der nur zur
        // Prüfung dient.
        var startPath = Path.Combine(targetSlotDir, "app", "start.json");
        // The context exists only so start.json can be resolved. Port 0 and a URI under the
        // reserved .invalid domain ensure these values name no reachable server.
        var ctx = new PlaceholderContext(
            Slot: targetSlotDir,
            DataRoot: _paths.DataRoot,
            WorkDir: _paths.WorkDir,
            ConfigDir: _paths.ConfigDir,
            Port: 0,
            MongoUri: "mongodb://reverify.invalid/"
        );

        // Only whether loading succeeds matters here. The resolved result is not used further.
        var resolved = StartManifestLoader.Load(startPath, ctx, out var error);
        if (resolved is null)
        {
            failure = $"start.json ungültig: {error}";
            _log(failure);
            return false;
        }

        // On success failure is always null, so callers can rely on it being set on both paths.
        failure = null;
        return true;
    }
}
