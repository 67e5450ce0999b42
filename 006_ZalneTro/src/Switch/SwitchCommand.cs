/*
 * Runs the switch subcommand. It checks for help first, then parses the arguments, requires
 * administrator rights and resolves the install and data roots, and only then dispatches to list,
 * release, cancel or switch-to, all of which work on JSON state files located through
 * UpdaterPaths. Switch-to resolves and fully verifies the target slot, checks version bounds,
 * bad-version and pin blocks and the update window, and then writes a locally sourced slot-ready
 * file, optionally followed by a pin request. With --wait it then polls the launcher state until
 * the flip is confirmed, rolled back or timed out. Pin and release only write the pin request
 * file. Console, clock, delay and the admin check all come from SwitchEnvironment, so they can be
 * replaced.
 */
namespace Switch
{  // ZalneTro switch ... — Version wechseln oder festlegen, vor Ort als Administrator.
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Evralin.Runtime.Common.Cli;
    using Evralin.Runtime.Common.Contracts;
    using Evralin.Runtime.Common.Files;
    using Evralin.Runtime.Common.Slots;
    using Evralin.Runtime.Common.Versions;
    using Updater;

    public static class SwitchCommand
    {
        /// <summary>
        /// Printed to stderr only after a parse error, followed by the pointer to further help; the
        /// full text lives in SwitchHelp.
        /// </summary>
        public const string UsageText = """
              ZalneTro.exe switch --list
              ZalneTro.exe switch --to <version|current|previous|older|newer|oldest|newest|ring>
                                     [--now] [--pin [<dauer, z. B. 14d|12h>]] [--reason <text>] [--wait]
              ZalneTro.exe switch --release [--reason <text>]
              ZalneTro.exe switch --cancel
              (optional: --root <DataRoot> --install-root <InstallRoot>, sonst aus launcher-config.json)
            """;

        /// <summary>
        /// Minimum spacing between progress lines during hash verification; a line for the
        /// completed count is printed regardless of this interval.
        /// </summary>
        private static readonly TimeSpan ProgressLineInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Wait sleeps this long before each look at the state files.
        /// </summary>
        private static readonly TimeSpan WaitPollInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Wait makes WaitMax / WaitPollInterval polls, here 600 s / 5 s = 120; WaitMax is internal
        /// so the help text can quote it in minutes.
        /// </summary>
        internal static readonly TimeSpan WaitMax = TimeSpan.FromMinutes(10);

        // --- Einstieg ------------------------------------------------------------

        public static int Run(string[] args)
        {
            // The disposable returned by Utf8Output is held until Run returns, so it covers all
            // output of the command.
            using var _ = CliHelp.Utf8Output();
            return Run(args, ConsoleEnvironment());
        }

        /// <summary>
        /// The admin check here is the real IsAdministrator, the clock is UTC and delays use
        /// Task.Delay; an unknown process path is passed on as an empty string.
        /// </summary>
        private static SwitchEnvironment ConsoleEnvironment() => new(
            IsAdministrator, Environment.ProcessPath ?? "", Console.Out, Console.Error,
            () => DateTimeOffset.UtcNow, d => Task.Delay(d), Environment.MachineName,
            Console.IsOutputRedirected);

        /// <summary>
        /// The checks run in a fixed order (help, parse, admin, roots), and each one returns its
        /// own exit code before any state file is read.
        /// </summary>
        public static int Run(string[] args, SwitchEnvironment env)
        {
            // Hilfe hat immer Vorrang.
            if (args.Any(CliHelp.IsHelpSwitch))
            {
                env.Out.Write(SwitchHelp.Text);
                return SwitchExitCodes.Ok;
            }
            // A successful parse that still yields null options is treated as a usage error too,
            // so opts is non-null from here on.
            if (!SwitchOptions.TryParse(args, out var opts, out var parseError) || opts is null)
            {
                env.Err.WriteLine($"switch: {parseError}.");
                env.Err.WriteLine(UsageText);
                env.Err.WriteLine(CliHelp.MoreHelp);
                return SwitchExitCodes.Usage;
            }
            // Rights are checked only after parsing, so malformed arguments get a usage error even
            // without elevation.
            if (!env.IsAdministrator())
            {
                env.Err.WriteLine("switch: Administratorrechte erforderlich (state\\ ist SYSTEM und Administratoren vorbehalten) — Eingabeaufforderung „Als Administrator ausführen“.");
                return SwitchExitCodes.NotAdmin;
            }
            if (!SwitchRoots.TryResolve(env.ExePath, opts.InstallRoot, opts.DataRoot,
                    out var installRoot, out var dataRoot, out var rootsError))
            {
                env.Err.WriteLine($"switch: {rootsError}");
                return SwitchExitCodes.RootsUnknown;
            }
            // From here on every mode finds its state files through this paths object.
            var paths = new UpdaterPaths(dataRoot, installRoot);
            try
            {
                // Any mode other than List, Release and Cancel is handled as a switch-to.
                return opts.Mode switch
                {
                    SwitchMode.List => List(paths, env),
                    SwitchMode.Release => Release(paths, opts, env),
                    SwitchMode.Cancel => Cancel(paths, env),
                    _ => To(paths, opts, env),
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // I/O and access errors from any mode share the RootsUnknown exit code with
                // unresolvable roots; all other exceptions propagate.
                env.Err.WriteLine($"switch: Zugriff auf Zustandsdateien fehlgeschlagen: {ex.Message}");
                return SwitchExitCodes.RootsUnknown;
            }
        }

        // --- Modi ----------------------------------------------------------------

        private static int Cancel(UpdaterPaths paths, SwitchEnvironment env)
        {
            // A missing slot-ready file is not an error: there is nothing to withdraw, so the exit
            // code is Ok.
            if (!File.Exists(paths.SlotReadyFile))
            {
                env.Out.WriteLine("Keine Umschaltung vorgemerkt — nichts zurückzunehmen.");
                return SwitchExitCodes.Ok;
            }
            // An unreadable file is left in place rather than deleted.
            if (!AtomicFile.TryReadJson<SlotReady>(paths.SlotReadyFile, out var ready) || ready is null)
            {
                env.Err.WriteLine("switch: slot-ready.json ist unlesbar — nichts geändert.");
                return SwitchExitCodes.RootsUnknown;
            }
            // Only entries written with the local source may be withdrawn; entries from the
            // updater stay and the exit code is TargetUnavailable.
            if (ready.Source != SlotReady.LocalSource)
            {
                env.Err.WriteLine($"switch: die Vormerkung auf {ready.Slot} stammt vom Updater (Ring/Server), nicht von hier — sie wird nicht zurückgenommen; dafür eine andere Version festlegen (--pin).");
                return SwitchExitCodes.TargetUnavailable;
            }
            // Deleting the file is the whole withdrawal; no other state is changed.
            File.Delete(paths.SlotReadyFile);
            env.Out.WriteLine($"Vormerkung auf {ready.Slot} zurückgenommen.");
            return SwitchExitCodes.Ok;
        }

        /// <summary>
        /// The step order matters: resolve the target, handle same-version, run a cheap bounds
        /// pre-check, do the full slot verification, check bounds again, then the bad-version and
        /// pin blocks, then the update window, and only after all of that write the slot-ready
        /// file, the optional pin request and the optional wait.
        /// </summary>
        private static int To(UpdaterPaths paths, SwitchOptions opts, SwitchEnvironment env)
        {
            EvralinVersion target, active;
            LauncherState? launcher;
            // On failure TryReadLauncher has already printed the reason and launcher is null, so
            // the method returns at once.
            if (!TryReadLauncher(paths, env, out launcher, out active))
            {
                return SwitchExitCodes.RootsUnknown;
            }
            PinState? mirror = ReadMirror(paths);
            var available = SwitchTargets.Available(paths.VersionsDir);
            // Keywords resolve against the verified slot list, the active version, the previous
            // slot and the ring version from the server mirror; a resolved string can still fail
            // to parse, which the next check reports.
            string? resolved = SwitchTargets.Resolve(opts.Target, available, active,
                launcher.PreviousSlot, mirror?.RingVersion, out var resolveError);
            if (resolved is null || !EvralinVersion.TryParse(resolved, out target))
            {
                env.Err.WriteLine($"switch: Ziel '{opts.Target}' nicht auflösbar: {(resolved is null ? resolveError : $"'{resolved}' ist keine gültige Version")}.");
                return SwitchExitCodes.TargetUnavailable;
            }

            // Target equals active: without --pin there is nothing to do; with --pin only a pin
            // request is written, and no slot-ready file, so no flip happens.
            if (target.CompareTo(active) == 0)
            {
                if (!opts.Pin)
                {
                    env.Out.WriteLine($"{target} ist bereits aktiv — nichts zu tun.");
                    return SwitchExitCodes.Ok;
                }
                WritePinRequest(paths, opts, target.ToString(), mirror, env);
                return SwitchExitCodes.Ok;
            }

            // The pre-check below runs only if both slot.json files are readable; if either is
            // not, it is skipped and the verified manifest is checked later instead.
            string targetDir = paths.SlotDir(target.ToString());
            // Bekannte Grenzen schon vor der aufwendigen Prüfung des Ziel-Slots.
            if (AtomicFile.TryReadJson<SlotManifest>(Path.Combine(targetDir, "slot.json"), out var targetMeta)
                && targetMeta is not null
                && AtomicFile.TryReadJson<SlotManifest>(Path.Combine(paths.SlotDir(active.ToString()), "slot.json"), out var activeMeta)
                && activeMeta is not null)
            {
                string? bounds = Bounds(target, active, targetMeta, activeMeta);
                if (bounds is not null)
                {
                    env.Err.WriteLine($"switch: {bounds}");
                    return SwitchExitCodes.BoundsViolated;
                }
            }
            // Returns null with a reason if the directory is missing, slot.json is unreadable, the
            // version does not match, or any hash deviates.
            SlotManifest? targetManifest = VerifySlot(targetDir, target.ToString(), env, out var verifyError, printProgress: env.ProgressLines);
            if (targetManifest is null)
            {
                if (!opts.Pin)
                {
                    env.Err.WriteLine($"switch: Ziel {target} nicht verwendbar: {verifyError}.");
                    return SwitchExitCodes.TargetUnavailable;
                }
                // --pin + --to ohne verwendbaren Slot: switch installiert nicht, also nur der Antrag —
                // der Updater lädt, prüft und schaltet, sobald der Lizenzserver bestätigt hat.
                env.Out.WriteLine($"Slot {target} ist hier nicht verwendbar ({verifyError}) — nur Festlegungsantrag; " +
                                  "der Updater lädt die Version, sobald der Lizenzserver die Festlegung bestätigt.");
                // With --pin an unusable slot still gets the pin request, but no slot-ready file
                // is written, so --wait is only answered with a note.
                WritePinRequest(paths, opts, target.ToString(), mirror, env);
                if (opts.Wait)
                {
                    env.Out.WriteLine($"Hinweis: {target} wird erst geladen — --wait wartet darauf nicht; Fortschritt mit " +
                                      "switch --list bzw. im Updater-Log.");
                }
                return SwitchExitCodes.Ok;
            }
            // Unlike the pre-check, an unreadable active manifest now blocks the switch, because
            // the bounds cannot be proven without it.
            if (!AtomicFile.TryReadJson<SlotManifest>(Path.Combine(paths.SlotDir(active.ToString()), "slot.json"), out var current)
                || current is null)
            {
                env.Err.WriteLine($"switch: slot.json des aktiven Slots {active} unlesbar — Grenzen nicht prüfbar.");
                return SwitchExitCodes.BoundsViolated;
            }
            // Bounds are checked again against the verified manifest, since the pre-check may have
            // been skipped.
            string? boundsViolation = Bounds(target, active, targetManifest, current);
            if (boundsViolation is not null)
            {
                env.Err.WriteLine($"switch: {boundsViolation}");
                return SwitchExitCodes.BoundsViolated;
            }
            // A badVersion entry for the target blocks a plain switch; --pin bypasses both this
            // check and the pin check below.
            if (!opts.Pin && AtomicFile.TryReadJson<FailedSlots>(paths.FailedSlotsFile, out var failed)
                && failed is not null && failed.Entries.Any(e => e.IsBadVersion && e.Slot == target.ToString()))
            {
                env.Err.WriteLine($"switch: {target} wurde vom Lizenzserver zurückgezogen (badVersion) — ohne Festlegung " +
                                  "rollt der Server sofort wieder zurück; lokal nur mit --pin übersteuerbar.");
                return SwitchExitCodes.ServerPinBlocks;
            }
            // Blocks only when the effective pin names a different version; HasOpenRequest decides
            // whether the message blames a local request or the server.
            PinInfo? effective = PinSync.Effective(paths);
            if (!opts.Pin && effective is not null && effective.Version != target.ToString())
            {
                env.Err.WriteLine(PinSync.HasOpenRequest(paths)
                    ? $"switch: offener Festlegungsantrag auf {effective.Version} — lokal nur mit --pin übersteuerbar (oder erst --release)."
                    : $"switch: vom Server festgelegt auf {effective.Version} — lokal nur mit --pin übersteuerbar.");
                return SwitchExitCodes.ServerPinBlocks;
            }
            string? window = null;
            // Without --now, a readable config must be in auto-nightly mode with a window, or the
            // exit code is Usage; an unreadable config only produces a warning and the switch is
            // still scheduled.
            if (!opts.Now)
            {
                if (AtomicFile.TryReadJson<UpdateWindowConfig>(paths.UpdateConfigCacheFile, out var config) && config is not null)
                {
                    if (config.Mode != "auto-nightly" || config.NightlyWindow is null)
                    {
                        env.Err.WriteLine($"switch: ohne Update-Fenster nur mit --now (Update-Modus „{config.Mode}“" +
                                          (config.Mode == "auto-nightly" ? " ohne Fenster" : "") +
                                          ") — der Host schaltet eine lokale Vormerkung sonst nie um.");
                        return SwitchExitCodes.Usage;
                    }
                    // Shown to the user as e.g. "Start–End" from the configured window bounds.
                    window = $"{config.NightlyWindow.Start}–{config.NightlyWindow.End}";
                }
                else
                {
                    env.Err.WriteLine("switch: WARNUNG: Update-Konfiguration (state\\update-config-cache.json) nicht lesbar — ob ein Update-Fenster kommt, ist unbekannt; ohne Fenster mit --now umschalten. Eine nicht ausgeführte Vormerkung verwirft der Updater nach 24 h.");
                }
            }
            // The rollback flag is set when the target is lower than active, e.g. active 1.2.0 and
            // target 1.1.0 gives true; immediate follows --now and the source is local, so
            // --cancel can withdraw it.
            SlotReadyWriter.Write(paths.SlotReadyFile, target.ToString(), "normal", env.Now(),
                target.CompareTo(active) < 0, opts.Now, SlotReady.LocalSource);
            env.Out.WriteLine($"Umschaltung von {active} auf {target} vorgemerkt" +
                (opts.Now ? " (sofort)." : window is not null ? $" — Umschaltung im nächsten Update-Fenster {window}." : " (im Update-Fenster)."));
            // The pin request is written only after the flip has been scheduled.
            if (opts.Pin)
            {
                WritePinRequest(paths, opts, target.ToString(), mirror, env);
            }
            if (!opts.Wait)
            {
                return SwitchExitCodes.Ok;
            }
            // Waiting starts only after the slot-ready file exists, so the poll loop has something
            // to observe.
            return Wait(paths, target.ToString(), env);
        }

        /// <summary>Grenzen am aktiven Slot (Invariante 8 + Rückwärtsschutz). null = zulässig.</summary>
        private static string? Bounds(EvralinVersion target, EvralinVersion active, SlotManifest targetSlot, SlotManifest activeSlot)
        {
            // Ordinal comparison: any difference in MongoMajor blocks the switch in either
            // direction.
            if (!string.Equals(targetSlot.MongoMajor, activeSlot.MongoMajor, StringComparison.Ordinal))
            {
                return $"mongoMajor von {target} ('{targetSlot.MongoMajor}') weicht vom aktiven ('{activeSlot.MongoMajor}') ab " +
                       "(Invariante 8) — kein Wechsel.";
            }
            // Backward: the target must not be below the active slot's MinimumPreviousVersion. For
            // example, with active 1.2.0 and a minimum of 1.1.0, target 1.0.5 is refused, 1.1.0 is
            // allowed, and an unparseable minimum refuses any backward step.
            if (target.CompareTo(active) < 0)
            {
                if (!EvralinVersion.TryParse(activeSlot.MinimumPreviousVersion, out var minPrev))
                {
                    return $"minimumPreviousVersion des aktiven Slots {active} unbekannt — kein Rückwärtswechsel.";
                }
                if (target.CompareTo(minPrev) < 0)
                {
                    return $"{target} liegt unter minimumPreviousVersion ({minPrev}) der aktiven Version {active} — " +
                           "deren Daten versteht die ältere Version nicht.";
                }
            }
            else if (!EvralinVersion.TryParse(targetSlot.MinimumPreviousVersion, out var targetMinPrev)
                     || targetMinPrev.CompareTo(active) > 0)
            {
                // Forward: the target's MinimumPreviousVersion must parse and must not exceed
                // active. For example, a target whose minimum is 1.5.0 is refused while 1.4.0 is
                // active; a value that does not parse also lands here with the same message.
                return $"minimumPreviousVersion von {target} ('{targetSlot.MinimumPreviousVersion}') ist höher als die " +
                       $"aktive Version {active}.";
            }
            // Null means allowed; callers treat any string as the reason for refusal.
            return null;
        }

        /// <summary>
        /// Die vollständige Slot-Prüfung (Manifest, Version, Hashes) — optional mit Fortschrittszeilen.
        /// </summary>
        private static SlotManifest? VerifySlot(string slotDir, string version, SwitchEnvironment env, out string error, bool printProgress)
        {
            // The cheap checks come first (directory, manifest, version); hashes are only computed
            // once these pass.
            if (!Directory.Exists(slotDir))
            {
                error = $"Slot versions\\{version} fehlt";
                return null;
            }
            if (!AtomicFile.TryReadJson<SlotManifest>(Path.Combine(slotDir, "slot.json"), out var manifest) || manifest is null)
            {
                error = "slot.json fehlt oder ist unlesbar";
                return null;
            }
            // The manifest version must equal the directory name exactly as a string, e.g.
            // directory 1.1.0 with slot.json version 1.1.0.
            if (manifest.Version != version)
            {
                error = $"slot.json nennt Version {manifest.Version}";
                return null;
            }
            // This line is printed even when printProgress is false, e.g. once per slot in --list.
            env.Out.WriteLine($"prüfe {version} …");
            // lastLine starts at MinValue, so the first callback always prints; lastDone starts at
            // -1, so the final-line check below fires if nothing was printed.
            var lastLine = DateTimeOffset.MinValue;
            long total = 0, lastDone = -1;
            // The callback records the total and prints when everything is done or the interval
            // has elapsed since the last printed line.
            var deviations = SlotHashVerifier.VerifyDetailed(slotDir, manifest, true, (done, t) =>
            {
                total = t;
                var now = env.Now();
                if (printProgress && (done >= t || now - lastLine >= ProgressLineInterval))
                {
                    lastLine = now;
                    lastDone = done;
                    env.Out.WriteLine($"fortschritt {done} {t}");
                }
            }).Select(d => d.Message).ToList();
            // Makes sure a final "total total" line appears, e.g. total 1000 with the last printed
            // count at 800 prints 1000 1000; if there were no callbacks, total is 0 and nothing is
            // printed.
            if (printProgress && lastDone != total && total > 0)
            {
                env.Out.WriteLine($"fortschritt {total} {total}");
            }
            if (deviations.Count > 0)
            {
                // The message gives the number of deviations and only the first one.
                error = $"Prüfung fehlgeschlagen ({deviations.Count} Abweichung(en), z. B. {deviations[0]})";
                return null;
            }
            // On success error is empty and the manifest is returned for the bounds check.
            error = "";
            return manifest;
        }

        private static void WritePinRequest(UpdaterPaths paths, SwitchOptions opts, string version, PinState? mirror, SwitchEnvironment env)
        {
            var now = env.Now();
            // Without a duration ExpiresAt stays null, which means an unlimited pin; otherwise the
            // expiry is now plus the duration.
            DateTimeOffset? expiresAt = opts.PinDuration.HasValue ? now + opts.PinDuration.Value : null;
            // Each request gets a fresh GUID, and BasedOnSeq is the sequence number of the
            // mirrored server state, or 0 when nothing has been mirrored yet.
            var request = new PinRequest(
                SchemaVersion: PinRequest.CurrentSchemaVersion,
                RequestId: Guid.NewGuid().ToString(),
                Action: PinRequest.Pin,
                Version: version,
                ExpiresAt: expiresAt is null ? null : Iso(expiresAt.Value),
                Reason: opts.Reason,
                Immediate: opts.Now,
                BasedOnSeq: mirror?.Seq ?? 0,
                CreatedAt: Iso(now));
            // The request is written to the single pin request path that List reads back as the
            // open request.
            AtomicFile.WriteJson(paths.PinRequestFile, request);
            env.Out.WriteLine($"Festlegungsantrag auf {version}" +
                              (expiresAt is null ? " (unbegrenzt)" : $" bis {Iso(expiresAt.Value)}") +
                              " gestellt — lokal sofort wirksam, der Updater meldet ihn beim nächsten Zyklus an den Lizenzserver.");
        }

        private static int Release(UpdaterPaths paths, SwitchOptions opts, SwitchEnvironment env)
        {
            PinState? mirror = ReadMirror(paths);
            var now = env.Now();
            // A release carries no version or expiry and is never immediate; it is also based on
            // the mirror's sequence number.
            var request = new PinRequest(PinRequest.CurrentSchemaVersion, Guid.NewGuid().ToString(), PinRequest.Release, null, null,
                opts.Reason, false, mirror?.Seq ?? 0, Iso(now));
            AtomicFile.WriteJson(paths.PinRequestFile, request);
            env.Out.WriteLine("Antrag „Festlegung aufheben“ gestellt — lokal sofort wirksam, der Updater meldet ihn beim nächsten Zyklus an den Lizenzserver.");
            return SwitchExitCodes.Ok;
        }

        /// <summary>
        /// Decides the outcome from the launcher state and the presence of the slot-ready and
        /// flip-request files, checked after each delay.
        /// </summary>
        private static int Wait(UpdaterPaths paths, string target, SwitchEnvironment env)
        {
            env.Out.WriteLine($"warte auf die Umschaltung auf {target} (höchstens {(int)WaitMax.TotalMinutes} min) …");
            int maxPolls = (int)(WaitMax.Ticks / WaitPollInterval.Ticks);
            bool sawSettle = false;
            for (int i = 0; i < maxPolls; i++)
            {
                // Blocks synchronously on the injected delay, so a substituted delay sets the
                // speed of the loop.
                env.Delay(WaitPollInterval).GetAwaiter().GetResult();
                AtomicFile.TryReadJson<LauncherState>(paths.LauncherStateFile, out var state);
                bool hasFlip = File.Exists(paths.SlotReadyFile) || File.Exists(paths.FlipRequestFile);
                // Target active: success only when no flip file remains and the flip is confirmed;
                // otherwise keep polling until timeout.
                if (state?.ActiveSlot == target)
                {
                    sawSettle = false;
                    if (!hasFlip && state.LastFlipConfirmed)
                    {
                        env.Out.WriteLine($"{target} ist aktiv und bestätigt.");
                        return SwitchExitCodes.Ok;
                    }
                    continue;
                }
                // A remaining slot-ready or flip-request file means the switch is still pending or
                // running.
                if (hasFlip)
                {
                    sawSettle = false;                                              // Umschaltung läuft.
                    continue;
                }
                // Target not active and no flip file: the first such poll only sets sawSettle, and
                // a second one in a row reports NotSwitched. Any poll with a flip file or an
                // active target resets this, so one quiet poll is not taken as failure.
                if (sawSettle)
                {
                    env.Err.WriteLine($"switch: Umschaltung auf {target} ist nicht erfolgt (zurückgerollt oder vom Host " +
                                      $"verworfen) — aktiv ist {state?.ActiveSlot ?? "unbekannt"}; Details im Host-/Launcher-Log.");
                    return SwitchExitCodes.NotSwitched;
                }
                sawSettle = true;                          // evtl. noch laufende Rollback-Phase abwarten.
            }
            // After all polls the slot-ready file is left untouched, so the switch may still
            // happen later.
            env.Err.WriteLine($"switch: Zeitüberschreitung nach {(int)WaitMax.TotalMinutes} min — die Umschaltung auf {target} " +
                              "ist weiter vorgemerkt bzw. läuft (z. B. außerhalb des Update-Fensters ohne --now).");
            return SwitchExitCodes.WaitTimeout;
        }

        /// <summary>
        /// Read-only report; it writes no state files.
        /// </summary>
        private static int List(UpdaterPaths paths, SwitchEnvironment env)
        {
            if (!TryReadLauncher(paths, env, out var launcher, out var active))
            {
                return SwitchExitCodes.RootsUnknown;
            }
            var mirror = ReadMirror(paths);
            var slots = SwitchTargets.Available(paths.VersionsDir);
            env.Out.WriteLine("Slots:");
            foreach (var slot in slots)
            {
                var v = slot.ToString();
                // Each slot gets the full hash verification without progress lines, so listing
                // takes longer the more slots there are; the failure reason is shown in place of
                // "ok".
                string status = VerifySlot(paths.SlotDir(v), v, env, out var err, printProgress: false) is null ? err : "ok";
                // The active mark wins if a slot is recorded as both active and previous.
                string mark = v == launcher.ActiveSlot ? "  (aktiv)" : v == launcher.PreviousSlot ? "  (vorherig)" : "";
                env.Out.WriteLine($"  {v,-12} {status}{mark}");
            }
            env.Out.WriteLine("Schlüsselworte:");
            foreach (var keyword in SwitchTargets.Keywords)
            {
                // Keywords resolve exactly as for --to; unresolvable ones show the reason instead
                // of a version.
                string? resolved = SwitchTargets.Resolve(keyword, slots, active, launcher.PreviousSlot, mirror?.RingVersion, out var reason);
                env.Out.WriteLine($"  {keyword,-10} {resolved ?? "— (" + reason + ")"}");
            }
            env.Out.WriteLine("Festlegung (Serverstand):");
            // A null mirror means no server answer has been stored yet, which is different from
            // "no pin".
            if (mirror is null)
            {
                env.Out.WriteLine("  unbekannt (noch keine Antwort des Lizenzservers gespiegelt)");
            }
            else if (mirror.Pin is { } pin)
            {
                env.Out.WriteLine($"  Stand Nr. {mirror.Seq}: festgelegt auf {pin.Version} durch {pin.SetBy} seit {pin.Since}" +
                                  (pin.ExpiresAt is not null ? $" bis {pin.ExpiresAt}" : " (unbegrenzt)") +
                                  (pin.Immediate ? ", sofort" : "") +
                                  (pin.AppliedState is not null ? $" — {pin.AppliedState}" + (pin.AppliedDetail is not null ? $": {pin.AppliedDetail}" : "") : "") +
                                  (pin.Reason is not null ? $" — Grund: {pin.Reason}" : ""));
            }
            else
            {
                env.Out.WriteLine($"  Stand Nr. {mirror.Seq}: keine Festlegung — folgt dem Ring" + (mirror.RingVersion is not null ? $" ({mirror.RingVersion})" : ""));
            }
            // A request file of any other action is listed as a pin request with its version and
            // optional expiry.
            if (AtomicFile.TryReadJson<PinRequest>(paths.PinRequestFile, out var request) && request is not null)
            {
                env.Out.WriteLine(request.Action == PinRequest.Release
                    ? $"Offener Antrag: aufheben (gestellt {request.CreatedAt})"
                    : $"Offener Antrag: festlegen auf {request.Version}" +
                      (request.ExpiresAt is not null ? $" bis {request.ExpiresAt}" : "") + $" (gestellt {request.CreatedAt})");
            }
            else
            {
                env.Out.WriteLine("Offener Antrag: keiner");
            }
            if (AtomicFile.TryReadJson<SlotReady>(paths.SlotReadyFile, out var ready) && ready is not null)
            {
                env.Out.WriteLine($"Vorgemerkte Umschaltung: {ready.Slot} ({(ready.IsLocal ? "lokal" : "Updater")}" +
                                  $"{(ready.Immediate ? ", sofort" : "")}{(ready.Rollback ? ", rückwärts" : "")})");
            }
            else
            {
                env.Out.WriteLine("Vorgemerkte Umschaltung: keine");
            }
            return SwitchExitCodes.Ok;
        }

        /// <summary>
        /// Fails if the launcher state is missing or unreadable, or if its ActiveSlot does not
        /// parse as a version; on failure launcher is null despite its non-nullable type, so
        /// callers must check the result.
        /// </summary>
        private static bool TryReadLauncher(UpdaterPaths paths, SwitchEnvironment env, out LauncherState launcher, out EvralinVersion active)
        {
            active = default;
            if (!AtomicFile.TryReadJson<LauncherState>(paths.LauncherStateFile, out var state) || state is null
                || !EvralinVersion.TryParse(state.ActiveSlot, out active))
            {
                launcher = null!;
                env.Err.WriteLine($"switch: aktiver Slot nicht ermittelbar ({paths.LauncherStateFile} fehlt oder ist unlesbar) — " +
                                  "stimmen die Wurzeln (--root/--install-root)?");
                return false;
            }
            launcher = state;
            return true;
        }

        // --- Helfer --------------------------------------------------------------

        private static PinState? ReadMirror(UpdaterPaths paths) => PinSync.ReadMirror(paths);
        /// <summary>
        /// Formats in UTC with whole seconds and a literal Z, using the invariant culture so the
        /// local culture cannot change the output.
        /// </summary>
        private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Outside Windows this returns true, so the rights check only applies on Windows.
        /// </summary>
        private static bool IsAdministrator()
        {
            if (!OperatingSystem.IsWindows())
            {
                return true;
            }
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }
}
