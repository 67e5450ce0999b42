using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evralin.Runtime.Common.Versions;

namespace Switch
{
    /// <summary>
    /// Ziel-Auflösung des /switch — als statische, reine Logik statt im Programm
    /// verdrahtet: Schlüsselwort + Slot-Liste + aktiver Slot + Vorgänger + Ring-Version rein,
    /// reine Funktion raus; das Programm verdrahtet nur E/A.
    /// </summary>
    public static class SwitchTargets
    {
        /// <summary>Schlüsselwörter, die <c>--to</c> neben einer Version annimmt.</summary>
        public static readonly string[] Keywords = ["current", "previous", "older", "newer", "oldest", "newest", "ring"];

        /// <summary>
        /// Löst ein <c>--to</c>-Ziel gegen den vorgefundenen Ort auf (ohne E/A): Version <c>x.y.z</c> →
        /// diese; Schlüsselwort →
        /// <list type="bullet">
        /// <item><c>current</c> ⇒ aktiver Slot; <c>previous</c> ⇒ der vorherige Slot;
        /// <c>older</c>/<c>newer</c> ⇒ der direkte Nachbar des aktiven Slots;
        /// <c>oldest</c>/<c>newest</c> ⇒ der älteste/neueste vorhandene Slot;
        /// <c>ring</c> ⇒ die Ring-Version, sofern als Slot vorhanden.</item>
        /// </list>
        /// Nicht auflösbar → <c>null</c> und Begründung in <paramref name="reason"/>.
        /// </summary>
        public static string? Resolve(string word, IReadOnlyList<EvralinVersion> available, EvralinVersion active,
            string? previousSlot, string? ringVersion, out string reason)
        {
            // Reason stays empty whenever a version is returned.
            reason = "";
            switch (word)
            {
                case "current":
                    // The active slot is returned without checking it against available.
                    return active.ToString();
                case "previous":
                    if (previousSlot is null) { reason = "launcher.json kennt keinen vorherigen Slot"; return null; }
                    // The stored slot name is returned as is, neither parsed nor checked against
                    // available.
                    return previousSlot;
                case "older":
                    // Relies on available being ascending, as Available returns it: the last lower
                    // version is the direct neighbour. The cast to nullable makes an empty result
                    // null instead of a default version.
                    return Pick(available.Where(v => v.CompareTo(active) < 0).Select(v => (EvralinVersion?)v).LastOrDefault(),
                        "es gibt keinen älteren Slot", out reason);
                case "newer":
                    return Pick(available.Where(v => v.CompareTo(active) > 0).Select(v => (EvralinVersion?)v).FirstOrDefault(),
                        "es gibt keinen neueren Slot", out reason);
                case "oldest":
                    // Index 0 is the oldest only because available is ascending.
                    return Pick(available.Count > 0 ? available[0] : null, "keine Slots vorhanden", out reason);
                case "newest":
                    return Pick(available.Count > 0 ? available[^1] : null, "keine Slots vorhanden", out reason);
                case "ring":
                    if (ringVersion is null) { reason = "Ring-Version unbekannt (state\\pin.json fehlt oder ohne ringVersion — der Updater hat noch keine Antwort des Lizenzservers gespiegelt)"; return null; }
                    // The ring version must parse and also exist as a slot folder.
                    if (!EvralinVersion.TryParse(ringVersion, out var r) || !available.Contains(r))
                    { reason = $"Ring-Version {ringVersion} ist hier nicht als Slot vorhanden"; return null; }
                    return r.ToString();
                default:
                    if (!EvralinVersion.TryParse(word, out var v))
                    { reason = $"'{word}' ist weder eine Version (x.y.z) noch ein Schlüsselwort ({string.Join(", ", Keywords)})"; return null; }
                    // An explicit version is normalised through ToString but not checked against
                    // available.
                    return v.ToString();
            }
        }

        private static string? Pick(EvralinVersion? v, string missing, out string reason)
        { reason = v is null ? missing : ""; return v?.ToString(); }

        /// <summary>Alle als Slot vorhandenen Versionsordner (x.y.z), aufsteigend.</summary>
        public static IReadOnlyList<EvralinVersion> Available(string versionsDir) =>
            Directory.Exists(versionsDir)
                ? Directory.GetDirectories(versionsDir).Select(Path.GetFileName)
                    .Select(n => EvralinVersion.TryParse(n!, out var v) ? (EvralinVersion?)v : null)
                    .Where(v => v is not null).Select(v => v!.Value).Order().ToList()
                : Array.Empty<EvralinVersion>();
    }
}
