using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Switch
{
    /// <summary>
    /// /switch-Modus: <c>--list</c> zeigt Ring, Slots und Pin-Stand;
    /// <c>--to &lt;Ziel&gt;</c> setzt (mit <c>--now</c> sofort, mit <c>--pin [&lt;Dauer&gt;]</c> festgestellt,
    /// <c>--wait</c> wartet sequenziell auf die Quittung); <c>--release</c> löst die Festlegung.
    /// </summary>
    public enum SwitchMode
    {
        List,
        To,
        Release,
        Cancel,
    }

    /// <summary>
    /// Optionen des /switch-Befehls, geparst aus <c>argv</c>.
    /// </summary>
    public sealed partial record SwitchOptions(SwitchMode Mode, string? Target, bool Now, bool Pin,
        TimeSpan? PinDuration, string? Reason, bool Wait, string? DataRoot, string? InstallRoot)
    {
        /// <summary>Bekannte Optionen.</summary>
        public static readonly IReadOnlyList<string> KnownOptions =
        [
            "--list", "--to", "--release", "--cancel", "--now", "--wait",
            "--pin", "--reason", "--root", "--install-root",
        ];

        /// <summary>
        /// <c>--reason</c> ist Nutzeranzeige, keine Metrik — höchstens 500 Zeichen.
        /// </summary>
        public const int MaxReasonLength = 500;

        public SwitchMode Mode { get; init; } = Mode;

        /// <summary>
        /// <c>--to &lt;Ziel&gt;</c>: Version <c>x.y.z</c> oder Schlüsselwort
        /// <c>current|previous|older|newer|oldest|newest|ring</c> — Auflösung erst gegen die Slots/den Pin
        /// am Ort (siehe <see cref="SwitchTargets.Resolve"/>).
        /// </summary>
        public string? Target { get; init; } = Target;

        /// <summary>
        /// <c>--now</c>: das Ziel wird sofort gesetzt.
        /// </summary>
        public bool Now { get; init; } = Now;

        /// <summary>
        /// <c>--pin</c>: als Festlegung nehmen.
        /// </summary>
        public bool Pin { get; init; } = Pin;

        /// <summary>Nur <c>--pin 14d|12h</c>; ohne → Dauerhaft-Pin.</summary>
        public TimeSpan? PinDuration { get; init; } = PinDuration;

        /// <summary>
        /// <c>--reason &lt;Text&gt;</c>: <b>nur</b> mit <c>--to … --pin</c> — der Grund gehört zur
        /// <i>Festlegung</i>; nicht mit <c>--list</c> oder <c>--cancel</c>.
        /// </summary>
        public string? Reason { get; init; } = Reason;

        /// <summary>Es wird gewartet, bis die Quittung vorliegt (sequenzieller Prozess; exit=Ergebnis).</summary>
        public bool Wait { get; init; } = Wait;

        /// <summary>Vorbelegung aus --root; fehlt sie → bootstrap-Datei unter <see cref="InstallRoot"/>.</summary>
        public string? DataRoot { get; init; } = DataRoot;

        /// <summary>
        /// Vorbelegung aus --install-root; fehlt sie → abgeleitet aus der Lage der eigenen Exe
        /// (<c>…\current\agent\</c> bzw. in einem Slot <c>…\versions\&lt;v&gt;\agent\</c>).
        /// </summary>
        public string? InstallRoot { get; init; } = InstallRoot;

        /// <summary>Parst <paramref name="args"/> (argv nach dem Unterbefehl) in <paramref name="options"/>.</summary>
        public static bool TryParse(string[] args, out SwitchOptions? options, out string error)
        {
            options = null;
            SwitchMode? mode = null;
            string? target = null, reason = null, root = null, installRoot = null;
            var now = false; var pin = false; var wait = false;
            TimeSpan? pinDuration = null;

            // Also rejects repeating the same mode, such as "--list --list", since any second mode
            // flag finds mode already set.
            bool SetMode(SwitchMode m, out string err) { err = ""; if (mode != null) { err = "nur eines von --list, --to, --release angeben"; return false; } mode = m; return true; }
            // Takes the next argument as the value only if it does not start with "--". So
            // "--reason --now" yields null, and the caller reports a missing value instead of
            // swallowing the option. A single dash such as "-5" is still taken as a value.
            string? Peek(ref int i) => i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : null;

            for (var i = 0; i < args.Length; i++)
            {
                // Values are consumed by Peek or the --pin branch and never reach this check, so
                // any other token, including positional text, is rejected here.
                if (!KnownOptions.Contains(args[i])) { error = $"unbekanntes Argument '{args[i]}'"; return false; }
                switch (args[i])
                {
                    case "--list":    if (!SetMode(SwitchMode.List, out error)) return false; break;
                    case "--cancel":  if (!SetMode(SwitchMode.Cancel, out error)) return false; break;
                    case "--release": if (!SetMode(SwitchMode.Release, out error)) return false; break;
                    case "--to":      if (!SetMode(SwitchMode.To, out error)) return false; target = Peek(ref i); if (string.IsNullOrWhiteSpace(target)) { error = "--to braucht ein Ziel (Version oder Schlüsselwort)"; return false; } break;
                    case "--now":     now = true; break;
                    case "--wait":    wait = true; break;
                    case "--pin":
                        pin = true;
                        // The duration is optional, but a following token without "--" is always
                        // taken as one. So "--pin 1.1.0" fails as an invalid duration, while
                        // "--pin --wait" pins without a limit.
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                        {
                            var token = args[++i];
                            var m = DurationPattern().Match(token);
                            // Accepts digits followed by a lowercase d or h and nothing else; \z
                            // also rejects a trailing newline. Zero and values above int.MaxValue
                            // fail the check. For example, "14d" gives 14 days and "12h" gives 12
                            // hours.
                            if (!m.Success || !int.TryParse(m.Groups[1].Value, out var n) || n <= 0)
                            { error = $"--pin: Dauer '{token}' ungültig (z. B. 14d oder 12h)"; return false; }
                            pinDuration = m.Groups[2].Value == "d" ? TimeSpan.FromDays(n) : TimeSpan.FromHours(n);
                        }
                        break;
                    case "--reason":  reason = Peek(ref i); if (string.IsNullOrWhiteSpace(reason)) { error = "--reason braucht einen Text"; return false; } if (reason.Length > MaxReasonLength) { error = $"--reason ist zu lang ({reason.Length} Zeichen, höchstens {MaxReasonLength})"; return false; } break;
                    case "--root":    root = Peek(ref i); if (root is null || !Path.IsPathRooted(root)) { error = "--root braucht einen absoluten Pfad"; return false; } break;
                    case "--install-root": installRoot = Peek(ref i); if (installRoot is null || !Path.IsPathRooted(installRoot)) { error = "--install-root braucht einen absoluten Pfad"; return false; } break;
                    default: error = $"unbekanntes Argument '{args[i]}'"; return false;
                }
            }

            // Cross-option rules run only after the loop because options may come in any order;
            // "--now --to 1.1.0" is accepted.
            if (mode is null) { error = "--list, --to oder --release angeben"; return false; }
            // Release may still carry --reason; only List and Cancel reject it below.
            if (mode != SwitchMode.To && (now || pin || wait)) { error = "--now, --pin und --wait gibt es nur mit --to"; return false; }
            if (mode == SwitchMode.List && reason != null) { error = "--reason gibt es nicht mit --list"; return false; }
            if (mode == SwitchMode.Cancel && reason != null) { error = "--reason gibt es nicht mit --cancel"; return false; }
            // --reason ist die Begründung der Festlegung — "--to X --reason Y" ohne Festlegung wäre
            // eine ganz normale sanfte Wahl, deren Grund nirgends hinginge.
            if (mode == SwitchMode.To && reason != null && !pin) { error = "--reason gibt es mit --to nur zusammen mit --pin (der Grund gehört zur Festlegung)"; return false; }

            // Target is non-null only in To mode. Repeating --now or --wait is harmless, and a
            // repeated --reason or --root keeps the last value.
            options = new SwitchOptions(mode.Value, target, now, pin, pinDuration, reason, wait, root, installRoot);
            error = "";
            return true;
        }

        [GeneratedRegex(@"\A(\d+)([dh])\z")]
        private static partial Regex DurationPattern();
    }
}
