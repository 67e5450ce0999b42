/*
 * Runs the background updater process. It validates the root arguments, opens the rotating log
 * under the root, applies test-mode overrides, takes the single-instance mutex and reads
 * site.json. It then wires the slot builder, reporting, license, pin, catalog, manifest and watch
 * components and enters an endless loop: each RunCycle checks supply staleness, syncs the license
 * document, fetches an offer, gates it, builds and stages an accepted slot and writes the ready
 * file, and the loop then sleeps for the poll interval. The local functions share state captured
 * from Run, notably the pending offer, deferredForLocal and the warn-once keys.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Hardening;
using Evralin.Runtime.Common.Logging;
using Evralin.Runtime.Common.Processes;
using Evralin.Runtime.Common.Slots;
using Evralin.Runtime.Common.Versions;
using Evralin.Runtime.Crypto;
using Evralin.Runtime.Updates;

namespace Updater;

/// <summary>
/// Rolle 2 (§5/§6.1): Updater im Hintergrund — geprüfte Updates nebenan. Parst <c>--root</c>/
/// <c>--install-root</c> (fehlen oder nicht existent → Exit 11, Spec §5) und läuft als Einzelinstanz über
/// <see cref="SingletonMutex"/>. Das gesperrte Prinzip (Spec §1): kein Slot wird verändert, bevor er
/// vollständig und verifiziert vorbereitet wurde.
/// </summary>
public static class UpdaterRole
{
    /// <summary>
    /// Event source name used for every entry written by WriteEventLog. If Windows cannot use or
    /// register this source, the catch there swallows the error and only the file log keeps the
    /// message.
    /// </summary>
    private const string EventSource = "Evralin";

    /// <summary>Prozessmodus <c>PROCESS_MODE_BACKGROUND_BEGIN</c>.</summary>
    private const uint ProcessModeBackgroundBegin = 0x00100000;

    /// <summary>
    /// SetLastError is true so that Marshal.GetLastWin32Error in EnableBackgroundMode returns the
    /// code from this call rather than from a later API call.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetPriorityClass", SetLastError = true)]
    [SupportedOSPlatform("windows")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetPriorityClass(IntPtr hProcess, uint dwPriorityClass);

    /// <summary>
    /// Returns a pseudo-handle for the calling process. It is passed straight to SetPriorityClass
    /// and needs no closing.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    [SupportedOSPlatform("windows")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Persisted shape of updater-first-start.json. FirstStartedAt holds a round-trip ("O")
    /// timestamp string, and EnsureFirstStartAnchor always writes SchemaVersion 1.
    /// </summary>
    private sealed record FirstStartMarker(int SchemaVersion, string FirstStartedAt);

    /// <param name="args">Kommandozeilenargumente, mindestens <c>--root</c> ist zwingend (Spec §5).</param>
    /// <returns>
    /// <c>0</c> (auch wenn die Mutex bereits gehalten wird — Spec §5), <c>11</c> bei fehlenden bzw.
    /// unbrauchbaren Wurzelpfaden oder fehlender site.json, <c>17</c> beim erzwungenen Testabsturz.
    /// </returns>
    public static int Run(string[] args)
    {
        // Both roots start null, so an absent flag falls through to the exit-11 checks below.
        string? root = null;
        string? installRoot = null;
        // Unknown arguments are skipped, and a repeated flag lets its last value win. A flag in
        // final position has no value after it, so it is ignored and its root stays null.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--root" && i + 1 < args.Length)
            {
                // The pre-increment consumes the value so it is not read again as a flag. For
                // example, ["--root", "C:\\a", "--install-root", "C:\\b"] yields root "C:\a" and
                // installRoot "C:\b" in two iterations of the loop.
                root = args[++i];
            }
            else if (args[i] == "--install-root" && i + 1 < args.Length)
            {
                installRoot = args[++i];
            }
        }

        // The root is checked before anything else because the log directory lives under it. A
        // relative path is rejected even if it exists relative to the working directory.
        if (root is null || !Path.IsPathRooted(root) || !Directory.Exists(root))
        {
            // Konsole: für wurzel-lose Fehlerpfade, in denen noch kein Logger existiert.
            Console.Error.WriteLine("Updater: --root fehlt, ist nicht absolut oder existiert nicht (Spec §5).");
            // No logger exists yet on this path, so the only trace is the console line above.
            return 11;
        }

        // Logfile sofort in --root nach dem Parsen der Wurzel (Spec §5): agent-updater via RotatingLogger.
        var logsDir = Path.Combine(root, "logs");
        // CreateDirectory does nothing when logs already exists, so restarts reuse the same
        // folder.
        Directory.CreateDirectory(logsDir);
        // The two size values are passed to RotatingLogger: 20 * 1024 * 1024 = 20,971,520 and 10.
        // The logger is disposed only when Run returns.
        using var logger = new RotatingLogger(Path.Combine(logsDir, "agent-updater"), 20L * 1024 * 1024, 10);
        logger.Log("INFO", $"Updater: Wurzeln geparst — --root \"{root}\" " +
            $"--install-root \"{installRoot ?? "(fehlt)"}\" (Spec §5).");

        // §11 (TESTMODUS): alle EVRALIN_TEST_* wirken nur mit EVRALIN_TEST_MODE=1.
        var testMode = Environment.GetEnvironmentVariable("EVRALIN_TEST_MODE") == "1";
        // Only the exact string "1" enables test mode. Values such as "true" or "yes" leave every
        // EVRALIN_TEST_* variable below without effect.
        if (testMode)
        {
            // Defaults to "run", so an unset variable or any value other than "crash" or "exit0"
            // continues the normal start.
            var behavior = Environment.GetEnvironmentVariable("EVRALIN_TEST_UPDATER_BEHAVIOR") ?? "run";
            logger.Log("INFO", $"TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — EVRALIN_TEST_UPDATER_BEHAVIOR={behavior}.");
            if (behavior == "crash")
            {
                logger.Log("ERR", "Updater: Testmodus erzwingt sofortigen Absturz (EVRALIN_TEST_UPDATER_BEHAVIOR=crash).");
                // Returns 17 before the install root is checked and before the mutex is taken, so
                // a forced crash never holds the instance lock.
                return 17;
            }

            // Both forced exits come before the install-root check, so these test paths work even
            // when no install root is given.
            if (behavior == "exit0")
            {
                // Expliziter Testmodus-Sonderpfad: exit 0 vor dem Anlegen der Mutex-Instanz.
                logger.Log("INFO", "Updater: Testmodus erzwingt sofortiges Selbst-Beenden (EVRALIN_TEST_UPDATER_BEHAVIOR=exit0) — " +
                    "UpdaterSupervisorTests prüft damit den Kein-Neustart-Pfad, ohne den vollen Update-Zyklus (Task 12) durchlaufen zu müssen.");
                // Exits with 0 without touching the mutex, site.json or any slot state.
                return 0;
            }
        }

        // The install root is validated only after the test behaviours. Its error still goes to
        // the console, not to the already open log.
        if (installRoot is null || !Path.IsPathRooted(installRoot) || !Directory.Exists(installRoot))
        {
            Console.Error.WriteLine("Updater: --install-root fehlt, ist nicht absolut oder existiert nicht (Spec §5).");
            return 11;
        }

        // Every file and directory location used below is derived from these two roots.
        var paths = new UpdaterPaths(root, installRoot);
        var options = new UpdaterOptions();

        // These overrides stay null outside test mode, so a normal run uses the pinned keys, the
        // site.json poll interval with jitter, the site.json server URL and the registry identity.
        string? updateKeysJson = null;
        string? licenseKeysJson = null;
        int? pollSecondsOverride = null;
        string? appBaseUrlOverride = null;
        ActivationIdentityValues? testIdentity = null;
        if (testMode)
        {
            updateKeysJson = Environment.GetEnvironmentVariable("EVRALIN_TEST_UPDATE_KEYS");
            if (!string.IsNullOrEmpty(updateKeysJson))
            {
                logger.Log("INFO", "TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — EVRALIN_TEST_UPDATE_KEYS gesetzt (an Task 12 durchgereicht).");
            }

            licenseKeysJson = Environment.GetEnvironmentVariable("EVRALIN_TEST_LICENSE_KEYS");
            if (!string.IsNullOrEmpty(licenseKeysJson))
            {
                logger.Log("INFO", "TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — EVRALIN_TEST_LICENSE_KEYS gesetzt (für die Prüfung des Lizenzdokuments, LicenseDocumentSync).");
            }

            var pollRaw = Environment.GetEnvironmentVariable("EVRALIN_TEST_POLL_SECONDS");
            // Only a positive integer is accepted. Values such as "0", "-5" or "abc" are ignored,
            // and the site interval with jitter applies.
            if (!string.IsNullOrEmpty(pollRaw) && int.TryParse(pollRaw, out var pollSeconds) && pollSeconds > 0)
            {
                // When set, this replaces the whole wait computation in the loop, so no jitter is
                // added.
                pollSecondsOverride = pollSeconds;
                logger.Log("INFO", $"TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — EVRALIN_TEST_POLL_SECONDS={pollSeconds} " +
                    "übersteuert das site.json-Poll-Intervall (kein Jitter in diesem Modus).");
            }

            appBaseUrlOverride = Environment.GetEnvironmentVariable("EVRALIN_TEST_APP_BASE_URL");
            if (!string.IsNullOrEmpty(appBaseUrlOverride))
            {
                logger.Log("INFO", $"TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — EVRALIN_TEST_APP_BASE_URL=\"{appBaseUrlOverride}\" übersteuert die Update-Info-Ziel-URL.");
            }

            var testLicenseKey = Environment.GetEnvironmentVariable("EVRALIN_TEST_LICENSE_KEY");
            var testMachineGuid = Environment.GetEnvironmentVariable("EVRALIN_TEST_MACHINE_GUID");
            // Both values are required. If only one is set, it is ignored and the registry
            // identity is used.
            if (!string.IsNullOrEmpty(testLicenseKey) && !string.IsNullOrEmpty(testMachineGuid))
            {
                testIdentity = new ActivationIdentityValues(testLicenseKey, testMachineGuid);
                logger.Log("INFO", "TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — EVRALIN_TEST_LICENSE_KEY/EVRALIN_TEST_MACHINE_GUID ersetzen den Ausweis aus der Registry.");
            }
        }

        // A null result means another process holds the mutex; the two callbacks log the
        // explanation. The instance is held for the rest of Run, which returns only on the early
        // exits before the loop starts.
        using var instance = SingletonMutex.AcquireOrExplain(
            options.MutexName,
            message => Log(logger, "INFO", message),
            message => LogCritical(logger, message));
        // A second instance ends with 0 rather than an error code, so a duplicate start is not
        // reported as a failure.
        if (instance is null)
        {
            return 0;
        }

        // Written to both the file log and the event log, so each successful instance start is
        // visible to administrators.
        LogEvent(logger, "Updater gestartet (Spec §5/§8.8).");

        // site.json is read only after the mutex is held, so a duplicate instance never touches
        // it. A missing file, unparseable JSON and a literal null all end with 11.
        if (!AtomicFile.TryReadJson<SiteConfig>(paths.SiteConfigFile, out var site) || site is null)
        {
            LogCritical(logger, $"Updater: site.json fehlt oder ist nicht lesbar/parsebar ({paths.SiteConfigFile}) — Start verweigert.");
            return 11;
        }

        // The background priority mode is requested only on Windows, and only after configuration
        // has been read successfully.
        if (OperatingSystem.IsWindows())
        {
            EnableBackgroundMode(logger);
        }

        // From here on nothing returns: all remaining setup feeds the endless loop below.
        LogEvent(logger, "Updater: Kontext vollständig — Update-Zyklus startet (§6.1.1-7).");

        // One client is shared by all slot downloads. Redirects are refused, and each connect
        // attempt is bounded by DownloadStepTimeout.
        using var downloadHttp = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = options.DownloadStepTimeout,
        })
        {
            // Per-Schritt-Timeouts steuert der Download-Code (Gesamtlaufzeit unbeschränkt, §6.1.3) — der
            // HttpClient-Default (100 s) darf große Downloads nicht abschneiden.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        // Meldepfad §7.6.1: reason "slot-abweichung" je abweichender Slot, Wiederholung unterdrückt
        // (DeviationRewarnInterval); der Absender wird gesetzt, sobald der ReportingClient existiert.
        Reporting.IReporter? deviationReporter = null;
        // Maps a deviation key (slot plus deviation set) to the time of its last report, compared
        // ordinally. Kept in memory only, so a restart reports again.
        var deviationReportedAt = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        // Ein etwaig bestehender Download-Zwischenstand wird beim Updater-Hochlauf gelöscht.
        var downloadProgress = new DownloadProgressFile(paths.DownloadProgressFile, options);
        // Clearing at startup means a download interrupted before a restart is not resumed from
        // its old progress file.
        downloadProgress.Clear();

        // The deviation callback reaches ReportSlotDeviation. Until deviationReporter is assigned
        // further down, a deviation is logged but not sent.
        var slotBuilder = new SlotBuilder(paths, options,
            message => Log(logger, "INFO", message),
            (slot, deviations) => ReportSlotDeviation(slot, deviations),
            downloadProgress);
        var stager = new LauncherStager(paths, message => Log(logger, "INFO", message));
        var janitor = new SlotJanitor(paths, options, message => Log(logger, "INFO", message));
        using var notifier = new UpdateInfoNotifier(site.App, appBaseUrlOverride, message => Log(logger, "INFO", message));

        // Der Updater meldet über einen eigenen Outbox-Spool (Spec §7.6.1).
        var outboxOptions = new Host.HostOptions();
        // The updater uses its own outbox directory. Only the file cap is taken from a fresh
        // HostOptions.
        var outbox = new Reporting.Outbox(paths.OutboxDir, outboxOptions.OutboxMaxFiles,
            message => Log(logger, "INFO", message));
        // launcher.json is read once here, and the result is ignored if the read fails. The active
        // slot, or "unbekannt" when it cannot be read, stays fixed for the lifetime of this
        // reporting client.
        _ = AtomicFile.TryReadJson(paths.LauncherStateFile, out LauncherState? launcherState);
        using var reportingClient = new Reporting.ReportingClient(site.Reporting, site.Site.Id, launcherState?.ActiveSlot ?? "unbekannt",
            outbox, outboxOptions, message => Log(logger, "INFO", message));
        // From this point on, slot deviations are sent through the reporting client as well as
        // logged.
        deviationReporter = reportingClient;

        // Lizenz-Ausweis-Quelle (Spec §20): Testmodus nutzt die festen Testwerte, im Betrieb liest die Registry.
        var activationIdentity = testIdentity is null
            ? (IActivationIdentity)new RegistryActivationIdentity()
            : new FixedActivationIdentity(testIdentity);

        // Schlüssel für die Prüfung des Lizenzdokuments (Spec §18.2.1), Testmodus-Override wie beim Update-Anker.
        var licenseKeys = SignatureKeySet.CreatePinnedLicense(licenseKeysJson,
            message => Log(logger, "INFO", message));
        // Lizenzserver-URL aus site.json; leer oder fehlend → kein Lizenzserver.
        var licenseServerUrlRaw = site.License?.ServerUrl;
        // An empty string is treated like a missing URL, so all server-dependent clients below
        // stay null.
        string? licenseAppBaseUrl = licenseServerUrlRaw is { Length: > 0 } ? licenseServerUrlRaw : null;
        // A using declaration on a null value is allowed and disposes nothing, so the optional
        // clients need no extra guards.
        using var licenseClient = licenseAppBaseUrl is null
            ? null
            : new LicenseDocumentClient(licenseAppBaseUrl, options,
                message => Log(logger, "INFO", message));

        // License sync is always constructed, even with a null client, so RunCycle can call it
        // unconditionally.
        var licenseSync = new LicenseDocumentSync(paths, options, licenseClient, activationIdentity, licenseKeys,
            reportingClient, message => Log(logger, "INFO", message),
            message => LogCritical(logger, message));

        // Update manifests are checked against a key set separate from the license keys above. The
        // test JSON, when present, replaces the pinned default.
        var keys = SignatureKeySet.CreatePinned(updateKeysJson,
            message => Log(logger, "INFO", message));
        var gate = new ManifestGate(keys, message => Log(logger, "INFO", message));
        // The manifest, pin and catalog clients share the license server URL and the activation
        // identity, so they are either all present or all absent.
        using var manifestClient = licenseAppBaseUrl is null
            ? null
            : new ManifestClient(licenseAppBaseUrl, activationIdentity, options, message => Log(logger, "INFO", message));
        using var pinClient = licenseAppBaseUrl is null
            ? null
            : new PinClient(licenseAppBaseUrl, activationIdentity, options, message => Log(logger, "INFO", message));
        using var catalogClient = licenseAppBaseUrl is null
            ? null
            : new VersionsCatalogClient(licenseAppBaseUrl, activationIdentity, options, message => Log(logger, "INFO", message));

        // Reported once at startup. The loop still runs, because license sync and the disk guard
        // work without a manifest client.
        if (manifestClient is null)
        {
            LogCritical(logger, "Updater: license.serverUrl fehlt in site.json — ohne Lizenzserver gibt es keine Updates (Teil C, E-10). Reparatur/Neuinstallation mit aktuellem Setup ausführen.");
        }

        // Festplattenguard (§6.1.5, §16.3): unabhängig vom Lizenzserver.
        var diskWatch = new DiskWatch(paths, options, reportingClient, message => Log(logger, "INFO", message));

        // Defender-Ausschluss-Prüfung (§5): nur unter Windows; im Testmodus nur mit EVRALIN_TEST_DEFENDER=1.
        var defenderTestOverride = testMode ? Environment.GetEnvironmentVariable("EVRALIN_TEST_DEFENDER") : null;
        // Stays null when the check is off, and RunCycle then skips it through the
        // null-conditional call.
        DefenderExclusionWatch? defenderWatch = null;
        // On Windows outside test mode the check runs. In test mode, IsEnabled decides using the
        // EVRALIN_TEST_DEFENDER value read just above.
        if (OperatingSystem.IsWindows() && DefenderExclusionWatch.IsEnabled(OperatingSystem.IsWindows(), testMode, defenderTestOverride))
        {
            if (testMode)
            {
                LogEvent(logger, "TESTMODUS aktiv (EVRALIN_TEST_MODE=1) — EVRALIN_TEST_DEFENDER=1: Defender-Ausschluss-Prüfung trotz Testmodus eingeschaltet.");
            }

            // Exclusions are queried through the PowerShell-based implementation, and findings are
            // sent through the shared reporting client.
            defenderWatch = new DefenderExclusionWatch(paths, options, new PowerShellDefenderExclusions(),
                reportingClient, message => Log(logger, "INFO", message));
        }
        else
        {
            // The log names the reason: test mode without EVRALIN_TEST_DEFENDER=1 on Windows, or a
            // non-Windows platform.
            Log(logger, "INFO", $"Defender-Ausschluss-Prüfung entfällt ({(OperatingSystem.IsWindows() ? "Testmodus, EVRALIN_TEST_DEFENDER≠1" : "kein Windows")}).");
        }

        // Jitter spreads the polls of many machines over time. A single Random instance is reused
        // for every wait.
        var jitter = new Random();
        // Meldepfad §7.6.1: je Problemart genau eine Meldung (kanonischer Schlüssel).
        var warnedOnceKeys = new HashSet<string>(StringComparer.Ordinal);
        // MinValue makes the first stalled cycle warn immediately, because the difference to now
        // always exceeds any rewarn interval.
        var lastSupplyStalledWarnAt = DateTimeOffset.MinValue;
        // Caches the first-start time so that the marker file is read or written at most once per
        // run in the common case.
        DateTimeOffset? firstStartAnchor = null;
        // Tracks content failures per release and decides when a release is given up for good.
        var releaseGiveUp = new ReleaseGiveUp(reportingClient, message => Log(logger, "INFO", message));

        // Akzeptiertes, noch nicht fertig vorbereitetes Angebot (Pendenz, §6.1.4/§6.1.6).
        (UpdateManifest Manifest, UpdateOffer Offer)? pending = null;
        // Set when a locally queued switch blocked an offer. RunCycle clears it and drops the ETag
        // once that switch is no longer pending.
        var deferredForLocal = false;

        // The marker lives in the state directory, so the anchor survives updater restarts.
        var firstStartFile = Path.Combine(paths.StateDir, "updater-first-start.json");
        // Watches for a poll-request file so that an external trigger can cut the sleep short.
        var pollWatch = new PollRequestWatch(paths, options,
            message => Log(logger, "INFO", message));
        // The loop has no break, so Run never returns once it is reached.
        while (true)
        {
            try
            {
                // Any exception from a cycle is caught below, so a failed cycle only delays work
                // until the next iteration.
                RunCycle();
            }
            catch (Exception ex)
            {
                // Robustheit: kein unerwarteter Fehler darf diese Schleife töten.
                try { Log(logger, "INFO", $"WARNUNG: Updater: unerwarteter Fehler im Update-Zyklus: {ex.GetType().Name}: {ex.Message} — wird beim nächsten Zyklus erneut versucht."); }
                catch { /* bewusst geschluckt: der Updater muss am Leben bleiben */ }
            }

            // The wait is computed after every cycle, so site.json values read at startup stay in
            // force until the process restarts.
            TimeSpan wait;
            if (pollSecondsOverride is { } pollOverride)
            {
                // In test mode the override is used exactly as given, with no jitter.
                wait = TimeSpan.FromSeconds(pollOverride);
            }
            else
            {
                // Symmetric jitter: the upper bound of Next is exclusive, hence the +1. With
                // PollJitterMax at 5 minutes (300,000 ms) and a 60-minute interval, the wait lands
                // between 55 and 65 minutes inclusive.
                var jitterMs = (int)options.PollJitterMax.TotalMilliseconds;
                var jitterApplied = jitter.Next(-jitterMs, jitterMs + 1);
                wait = TimeSpan.FromMinutes(site.Updates.PollIntervalMinutes) + TimeSpan.FromMilliseconds(jitterApplied);
                if (wait < TimeSpan.Zero)
                {
                    // Clamped because a jitter larger than the interval would give a negative
                    // TimeSpan, which a sleep cannot take.
                    wait = TimeSpan.Zero;
                }
            }

            // Sofort-Abruf-Anstoß (§6.1.0): der Schlummer endet vorzeitig, sobald eine Anfrage-Datei erscheint;
            // dann wird der nächste Abruf ohne ETag ausgeführt.
            if (pollWatch.Sleep(wait))
            {
                // A true result means the request file woke the sleep early. Forgetting the ETag
                // forces the next fetch to return full content instead of a not-modified answer.
                manifestClient?.ForgetETag();
            }
        }

        // Protokolliert die Slot-Abweichung und meldet sie höchstens einmal je DeviationRewarnInterval
        // (gleicher Slot + Abweichungssatz = gleicher Schlüssel).
        void ReportSlotDeviation(string slot, IReadOnlyList<SlotDeviation> deviations)
        {
            // The log shows the total count but at most SlotDeviationReport.MaxFiles messages, so
            // a slot with many bad files does not flood the log.
            Log(logger, "INFO",
                $"WARNUNG: Slot {slot} weicht vom Index ab ({deviations.Count} Datei(en)): " +
                string.Join("; ", deviations.Take(SlotDeviationReport.MaxFiles).Select(d => d.Message)) + ".");

            // Equal slot and deviation set give the same key, so a repeat inside
            // DeviationRewarnInterval is logged but not reported again.
            var key = SlotDeviationReport.Key(slot, deviations);
            var now = DateTimeOffset.UtcNow;
            if (deviationReportedAt.TryGetValue(key, out var at)
                && now - at < options.DeviationRewarnInterval)
            {
                return;
            }

            // The timestamp is stored before sending, so a failing Report call is not retried on
            // every poll.
            deviationReportedAt[key] = now;
            deviationReporter?.Report(ReportEvents.SlotDeviation,
                SlotDeviationReport.Details(slot, deviations));
        }

        // Verankerung des Updater-Erststarts (§6.1.2): ein persistierter updater-first-start.json-Marker
        // überlebt Neustarts; fehlt er, wird dieser Lauf als Erststart festgehalten.
        DateTimeOffset EnsureFirstStartAnchor()
        {
            // After the first successful call, the cached value is returned without any file
            // access.
            if (firstStartAnchor is DateTimeOffset cached)
            {
                return cached;
            }

            // The marker is used only if it reads, is non-null and its timestamp parses. Any other
            // case falls through and writes a new marker.
            if (AtomicFile.TryReadJson<FirstStartMarker>(firstStartFile, out var marker)
                && marker is not null
                && DateTimeOffset.TryParse(marker.FirstStartedAt, out var persisted))
            {
                firstStartAnchor = persisted;
                return persisted;
            }

            var now = DateTimeOffset.UtcNow;
            // An unreadable or unparseable marker is overwritten with now, which restarts the
            // stall window from this run.
            AtomicFile.WriteJson(firstStartFile, new FirstStartMarker(1, now.ToString("O")));
            firstStartAnchor = now;
            return now;
        }

        // Liegt eine lokal vorgemerkte Umschaltung vor, hat sie Vorrang vor dem Angebot (§15.18.5);
        // die Pendenz wird verworfen.
        bool SlotReadyPendingLocal(string offeredVersion)
        {
            // Returns false when nothing is queued locally, and also when the check reports no
            // occupying entry, so the offer proceeds normally.
            if (!QueuedSlotReady.IsLocalPending(paths, message => Log(logger, "INFO", message),
                    out var occupied))
            {
                return false;
            }

            if (occupied is null)
            {
                return false;
            }

            // Ein und derselbe Stand wird nicht in jedem Abruftakt wiederholt.
            if (warnedOnceKeys.Add($"local-ready:{occupied.Slot}@{occupied.ReadyAt}"))
            {
                // The warn-once key contains slot and ready time, so a new local queue entry is
                // logged again while the same one is logged only once.
                Log(logger, "INFO",
                    $"lokal vorgemerkte Umschaltung auf {occupied.Slot} hat Vorrang — Angebot {offeredVersion} " +
                    "wartet, bis der Host sie verarbeitet hat.");
            }

            // Dropping the pending offer stops preparation. The flag lets RunCycle re-fetch
            // without an ETag once the local switch is gone, so the offer can come back.
            deferredForLocal = true;
            pending = null;
            return true;
        }

        // Wäre das Manifest älter als das zuletzt akzeptierte (lastManifest)?
        bool MarkerWouldRegress(UpdateManifest manifest)
        {
            // A missing or unreadable lastManifest never counts as a regression, so the first
            // accepted offer always writes the marker.
            if (!AtomicFile.TryReadJson(paths.LastManifestFile, out LastManifest? last) || last is null)
            {
                return false;
            }

            // True only if both timestamps parse and the new one is strictly earlier. For example,
            // a manifest published one day before the stored one returns true; equal or
            // unparseable timestamps return false.
            return DateTimeOffset.TryParse(last.PublishedAt, out var lastPublished)
                && DateTimeOffset.TryParse(manifest.PublishedAt, out var newPublished)
                && newPublished < lastPublished;
        }

        // Ein akzeptiertes Angebot vorbereiten (§6.1.4): Pin prüfen, Aktualitätsmarker fortschreiben,
        // Slot aufbauen, Launcher stagen, Ready-Datei schreiben und aufräumen.
        void ProcessAcceptedOffer(UpdateManifest manifest, UpdateOffer offer, DateTimeOffset acceptedAt, string activeVersion)
        {
            // Endgültig aufgegebene Releases werden nicht weiter verfolgt (§6.1.4).
            if (releaseGiveUp.IsGivenUp(manifest))
            {
                // Clearing pending stops later cycles from resuming a release that has been given
                // up.
                pending = null;
                return;
            }

            // Kein Angebot, das am Pin vorbeiläuft (§6.1.4/§15.18.5).
            var pinNow = PinSync.Effective(paths);
            // Any pin other than the offered version drops the offer. Versions are compared
            // ordinally, so the strings must match exactly.
            if (pinNow is not null && !string.Equals(pinNow.Version, manifest.Version, StringComparison.Ordinal))
            {
                Log(logger, "INFO", $"Angebot {manifest.Version} nicht fortgesetzt: Maschine ist festgelegt auf {pinNow.Version}.");
                pending = null;
                return;
            }

            // Lokal vorgemerkter Stand hat Vorrang vor einem fremden Angebot (§15.18.5).
            if (SlotReadyPendingLocal(manifest.Version))
            {
                return;
            }

            // A downgrade needs both versions to parse and the offer to compare lower than the
            // active version. If either fails to parse, isDowngrade is false.
            var pinned = pinNow is not null;
            var isDowngrade = EvralinVersion.TryParse(manifest.Version, out var offeredVersion)
                && EvralinVersion.TryParse(activeVersion, out var activeSemVer)
                && offeredVersion.CompareTo(activeSemVer) < 0;
            // An offer counts as a rollback when the server flags it as one, or when a pin forces
            // a version lower than the active one.
            var isRollbackVariant = offer.Rollback || (pinned && isDowngrade);
            var isPinnedImmediate = pinned && pinNow!.Immediate;

            // The lastManifest marker advances only when this version first becomes pending, is
            // not a rollback, and would not move the published time backwards. Retries of the same
            // pending offer therefore do not refresh the stall clock.
            if ((pending is null || !string.Equals(pending.Value.Manifest.Version, manifest.Version, StringComparison.Ordinal))
                && !isRollbackVariant
                && !MarkerWouldRegress(manifest))
            {
                AtomicFile.WriteJson(paths.LastManifestFile,
                    new LastManifest(1, manifest.PublishedAt, acceptedAt.ToString("O"), manifest.Version));
            }

            // Stored before the build so that a build that does not finish (no space, timeout)
            // resumes in the next cycle through the default fetch branch.
            pending = (manifest, offer);

            // True when slot-ready.json already names this version with the same immediate and
            // rollback flags, so it need not be rewritten.
            var readyAlreadyPending = false;
            if (AtomicFile.TryReadJson(paths.SlotReadyFile, out SlotReady? existingReady) && existingReady is not null
                && string.Equals(existingReady.Slot, manifest.Version, StringComparison.Ordinal)
                && existingReady.Immediate == isPinnedImmediate
                && existingReady.Rollback == isRollbackVariant)
            {
                readyAlreadyPending = true;
            }

            // The async build is awaited synchronously. An exception surfaces unwrapped and
            // reaches the catch in the main loop.
            switch (slotBuilder!.EnsureSlotAsync(offer, manifest, downloadHttp!, CancellationToken.None)
                .GetAwaiter().GetResult())
            {
                // pending is kept, so the build is retried each cycle. The warning appears once
                // per version.
                case DownloadOutcome.SkippedNoSpace:
                    if (warnedOnceKeys.Add($"no-space:{manifest.Version}"))
                    {
                        Log(logger, "INFO", $"WARNUNG: kein Platz für Version {manifest.Version} — Download übersprungen (§6.1.3, einmal je Version geloggt).");
                    }

                    return;
                // pending is dropped only when RecordContentFailure answers true; otherwise the
                // next cycle retries the same offer.
                case DownloadOutcome.FailedContent:
                    if (releaseGiveUp.RecordContentFailure(manifest, slotBuilder.LastContentFailureReason))
                    {
                        pending = null;
                    }

                    return;
                // Only a ready slot continues to staging; every other outcome keeps pending for a
                // retry.
                case DownloadOutcome.SlotReady:
                    break;
                default:
                    return;
            }

            // Staging and the ready file rely on the slot's own slot.json. If it is unreadable,
            // pending is kept and the cycle ends here.
            var slotDir = paths.SlotDir(manifest.Version);
            if (!AtomicFile.TryReadJson(Path.Combine(slotDir, "slot.json"), out SlotManifest? builtSlot) || builtSlot is null)
            {
                Log(logger, "INFO", $"WARNUNG: slot.json von Version {manifest.Version} nach SlotReady nicht lesbar — Staging/slot-ready.json/Aufräumen übersprungen.");
                return;
            }

            // The launcher is staged before the early return below, so a matching ready file still
            // gets a newer launcher.
            stager!.StageIfNewer(slotDir, builtSlot);

            // A matching ready file already exists, so notification, rewrite and cleanup are
            // skipped.
            if (readyAlreadyPending)
            {
                pending = null; // passende slot-ready.json liegt bereits vor
                return;
            }

            // Checked again because the build can take long, and the host may have queued a local
            // switch in the meantime.
            if (SlotReadyPendingLocal(manifest.Version))
            {
                return;
            }

            // Update-Info (§6.1.7) vor dem Schreiben der Ready-Datei.
            notifier!.NotifyAsync(slotDir, builtSlot, CancellationToken.None).GetAwaiter().GetResult();

            // The ready file is written last, after notification, carrying the urgency, the
            // rollback flag and the pinned-immediate flag for the host.
            SlotReadyWriter.Write(paths.SlotReadyFile, manifest.Version, manifest.Urgency, DateTimeOffset.UtcNow,
                isRollbackVariant, isPinnedImmediate);

            // Aufräumen (§6.1.6).
            janitor!.CleanUp(manifest.Version);

            // The offer is fully prepared, so later cycles do not process it again until the
            // server offers something new.
            pending = null;
        }

        // Neuer Inhalt vom Lizenzserver: Gate-Prüfung gegen den aktiven Slot, dann Ablehnen, Warnen oder Akzeptieren.
        void ProcessFresherOffer(
            UpdateOffer offer,
            string activeVersion,
            LastManifest? last,
            DateTimeOffset now)
        {
            // mongoMajor des aktiven Slots aus dessen eigenem slot.json (§6.1.3).
            if (!AtomicFile.TryReadJson(Path.Combine(paths.SlotDir(activeVersion), "slot.json"), out SlotManifest? activeSlotManifest)
                || activeSlotManifest is null)
            {
                // The gate needs the active slot's mongoMajor, so the cycle stops rather than
                // checking with a guessed value.
                Log(logger, "INFO", $"WARNUNG: slot.json des aktiven Slots ({activeVersion}) unlesbar — Zyklus übersprungen (nie mit geratenem mongoMajor prüfen, Invariante 8).");
                // Dropping the ETag makes the next fetch return the same content again, so the
                // offer is not lost behind a not-modified answer.
                manifestClient?.ForgetETag();
                return;
            }

            // The return value is ignored, so failedSlots stays null when the file is absent and
            // is passed to the gate that way.
            AtomicFile.TryReadJson<FailedSlots>(paths.FailedSlotsFile, out var failedSlots);
            // The effective pin is re-read after PinSync.Mirror in RunCycle, so the gate sees the
            // pin from this fetch.
            var pin = PinSync.Effective(paths);

            // All gate inputs come from files read in this cycle plus the fetched offer, and the
            // gate returns the outcome and any follow-up actions.
            var gateResult = gate!.Evaluate(
                offer,
                last,
                activeVersion,
                activeSlotManifest.MongoMajor,
                failedSlots,
                now,
                activeSlotManifest.MinimumPreviousVersion,
                pin);

            // A retryable result forces the next fetch without an ETag, so the same offer is
            // evaluated again.
            if (gateResult.Retryable)
            {
                manifestClient?.ForgetETag();
            }

            // The failed-slots update comes from the gate and is persisted whatever the outcome.
            if (gateResult.FailedSlotsUpdate is { } stampUpdate)
            {
                AtomicFile.WriteJson(paths.FailedSlotsFile, stampUpdate);
            }

            // Only when a pin exists. If ReportNotApplicable answers true, a critical entry is
            // written; otherwise one warning per pin version.
            if (gateResult.PinNotApplicable && pin is not null)
            {
                pending = null;
                if (PinSync.ReportNotApplicable(paths, pin, gateResult.Reason, reportingClient, message => Log(logger, "INFO", message)))
                {
                    LogCritical(logger, $"Updater: {gateResult.Reason}");
                }
                else if (warnedOnceKeys.Add($"pin-not-applicable:{pin.Version}"))
                {
                    // Meldepfad §7.6.3: genau eine Erklärung je Pin-Version.
                    Log(logger, "INFO", $"WARNUNG: {gateResult.Reason} (einmal geloggt).");
                }

                // The pin case ends the offer here, so the outcome switch below is not reached.
                return;
            }

            switch (gateResult.Outcome)
            {
                // A plain rejection is silent unless the offered version is already listed in
                // failed-slots.
                case GateOutcome.Reject:
                    pending = null;

                    // Angebot einer bereits als fehlgeschlagen vermerkten Version: einmal je Version warnen.
                    var rejectedOfferVersion = PeekVersion(offer.ManifestRaw);
                    // The comparison with true also covers a null failedSlots, which counts as not
                    // listed.
                    if (!string.IsNullOrEmpty(rejectedOfferVersion)
                        && failedSlots?.Entries.Any(e => string.Equals(e.Slot, rejectedOfferVersion, StringComparison.Ordinal)) == true)
                    {
                        if (warnedOnceKeys.Add($"failed-slots:{rejectedOfferVersion}"))
                        {
                            Log(logger, "INFO", $"WARNUNG: {gateResult.Reason} (einmal je Version geloggt).");
                        }
                    }

                    break;
                // A warn-and-reject outcome is written to both logs as critical and sent as a
                // degraded event with the gate's reason.
                case GateOutcome.RejectAndWarn:
                    pending = null;
                    LogCritical(logger, $"Updater: {gateResult.Reason}");
                    reportingClient.Report(ReportEvents.Degraded, new Dictionary<string, string> { ["grund"] = gateResult.Reason });
                    break;
                // Accept always comes with a parsed manifest, and the fetch time is used as the
                // acceptance time.
                case GateOutcome.Accept:
                    ProcessAcceptedOffer(gateResult.Manifest!, offer, now, activeVersion);
                    break;
            }
        }

        // Ein Update-Zyklus: Versorgungsprüfung (§6.1.2), Lizenzdokument, Defender-Prüfung, Abruf beim
        // Lizenzserver mit Pin-/Katalog-Abgleich und Angebotsverarbeitung, zuletzt der Festplattenguard (§6.1.5).
        void RunCycle()
        {
            // One timestamp is used throughout the cycle, so the stall check, the fetch and the
            // gate all see the same time.
            var now = DateTimeOffset.UtcNow;
            // last stays null when the file is missing, and the stall check then falls back to the
            // first-start anchor.
            AtomicFile.TryReadJson<LastManifest>(paths.LastManifestFile, out var last);
            // Without an accepted manifest, the clock starts at the first updater start. With
            // MaxManifestAgeDays 30 and a first start 31 days ago, the supply counts as stalled.
            var stalled = last is not null
                ? ManifestGate.IsSupplyStalled(last, site!.Updates.MaxManifestAgeDays, now)
                : now - EnsureFirstStartAnchor() > TimeSpan.FromDays(site!.Updates.MaxManifestAgeDays);

            // The warning repeats at most once per SupplyStalledRewarnInterval, while the
            // condition is checked every cycle.
            if (stalled && now - lastSupplyStalledWarnAt >= options.SupplyStalledRewarnInterval)
            {
                // Stored before the report, so a failure in logging or reporting does not cause a
                // warning every cycle.
                lastSupplyStalledWarnAt = now;
                // Meldepfad §7.6.2: kritisch + reason supply-stalled.
                LogCritical(logger, $"Updater: Update-Versorgung gestört — zuletzt akzeptiertes Manifest ist " +
                    $"älter als {site.Updates.MaxManifestAgeDays} Tage (oder es wurde seit " +
                    "Updater-Erststart noch nie eines akzeptiert), §6.1.2.");
                // Sent with the configured day limit as its only detail, since the age of the
                // marker itself is not included.
                reportingClient!.Report(ReportEvents.SupplyStalled,
                    new Dictionary<string, string> { ["maxManifestAgeDays"] = site.Updates.MaxManifestAgeDays.ToString() });
            }

            // Lizenzdokument-Bezug und -Prüfung (Spec §18.5).
            licenseSync.RunIfDue();

            // Defender-Ausschluss-Prüfung (§5).
            defenderWatch?.CheckIfDue();

            // Without a manifest client no fetch, pin or catalog work runs. License sync, the
            // Defender check and the disk guard still do.
            if (manifestClient is not null)
            {
                // Ausstehende Pin-Mitteilungen werden im Abruftakt versendet (§7.5.7).
                if (pinClient is not null)
                {
                    // Queued pin notices are sent before fetching, in the same poll cycle.
                    PinSync.SendPending(paths, pinClient, reportingClient!, message => Log(logger, "INFO", message));
                }

                // Re-read every cycle, so a host-side slot switch is seen at the next poll.
                AtomicFile.TryReadJson<LauncherState>(paths.LauncherStateFile, out var launcherState);
                var activeVersion = launcherState?.ActiveSlot;
                if (activeVersion is null)
                {
                    // Without an active slot there is nothing to compare against, so the fetch is
                    // skipped until launcher.json is readable.
                    Log(logger, "INFO", "WARNUNG: launcher.json.activeSlot fehlt/unlesbar — Zyklus übersprungen (§6.1.2).");
                }
                else
                {
                    // Fires once after a locally queued switch has been processed: the ETag is
                    // dropped so the blocked offer can arrive again.
                    if (deferredForLocal
                        && !QueuedSlotReady.IsLocalPending(paths, message => Log(logger, "INFO", message),
                            out _))
                    {
                        // Lokale Vorbereitung beendet: nächster Abruf ohne ETag.
                        manifestClient.ForgetETag();
                        deferredForLocal = false;
                    }

                    // The pending offer is passed along with the active version, so the fetch can
                    // take it into account.
                    var fetchResult = manifestClient.FetchAsync(activeVersion, pending?.Offer, now, CancellationToken.None)
                        .GetAwaiter().GetResult();
                    // The server's pin is mirrored before the gate and the discard checks below,
                    // which read it back through PinSync.Effective.
                    PinSync.Mirror(paths, fetchResult.Pin, message => Log(logger, "INFO", message));

                    // Versionskatalog-Abgleich (§6.1.2/§7.2).
                    if (catalogClient is not null)
                    {
                        // The catalog sync receives a clock delegate rather than the cycle's fixed
                        // timestamp.
                        VersionsCatalogSync.Run(paths, catalogClient, () => DateTimeOffset.UtcNow,
                            message => Log(logger, "INFO", message));
                    }

                    // Eine vorgemerkte Umschaltung, die nicht zum geltenden Pin passt, wird verworfen.
                    QueuedSlotReady.DiscardIfNotPinned(paths, message => Log(logger, "INFO", message),
                        PinSync.Effective(paths)?.Version);

                    // Success goes to the gate, NoUpdate drops all preparation, and any other
                    // status resumes the pending offer.
                    switch (fetchResult.Status)
                    {
                        case ManifestFetchStatus.Success:
                            // Success always carries an offer. last is the value read at the start
                            // of this cycle.
                            ProcessFresherOffer(fetchResult.Offer!, activeVersion, last, now);
                            break;
                        // The server no longer offers anything, so the pending offer and any
                        // locally queued switch are discarded.
                        case ManifestFetchStatus.NoUpdate:
                            // Kein Angebot mehr: eine laufende Pendenz wird nicht fortgesetzt.
                            if (pending is { } acceptedLocally)
                            {
                                Log(logger, "INFO",
                                    $"Lizenzserver bietet {acceptedLocally.Manifest.Version} nicht mehr an — " +
                                    "Download wird nicht fortgesetzt.");
                            }

                            // Cleared whether or not something was pending, so a later offer
                            // starts from a clean state.
                            pending = null;
                            // NoUpdate also removes a locally queued switch, in addition to the
                            // pending offer.
                            QueuedSlotReady.DiscardOnNoUpdate(paths, message => Log(logger, "INFO", message));
                            break;
                        // Other statuses, such as not-modified or failures, deliver no new
                        // content, so only an existing pending offer continues.
                        default:
                            // Kein neuer Inhalt: eine bestehende Pendenz wird weiter vorbereitet.
                            if (pending is { } p)
                            {
                                // Expired links cannot be downloaded. pending is kept, and the
                                // next full fetch brings fresh links.
                                if (p.Offer.LinksExpired(now))
                                {
                                    Log(logger, "INFO", $"Links des Angebots für {p.Manifest.Version} abgelaufen — nächster Abruf holt neue.");
                                }
                                else
                                {
                                    // Resumes the same offer. ProcessAcceptedOffer repeats the
                                    // give-up, pin and local checks before building.
                                    ProcessAcceptedOffer(p.Manifest, p.Offer, now, activeVersion);
                                }
                            }

                            break;
                    }

                    // Eine vorgemerkte Umschaltung auf eine inzwischen unzulässige Version wird verworfen.
                    QueuedSlotReady.DiscardIfBadVersion(paths, message => Log(logger, "INFO", message),
                        PinSync.Effective(paths)?.Version);
                }
            }

            // Festplattenguard (§6.1.5): unabhängig vom Lizenzserver.
            diskWatch.CheckIfDue();
        }
    }

    /// <summary>Schreibt eine Meldung ins Log.</summary>
    private static void Log(RotatingLogger logger, string level, string message) => logger.Log(level, message);

    /// <summary>Schreibt eine Meldung als INFO ins Log und als Information ins Ereignisprotokoll.</summary>
    private static void LogEvent(RotatingLogger logger, string message)
    {
        // Informational messages go to both logs, so startup milestones also appear in the Windows
        // event log.
        logger.Log("INFO", message);
        // Outside Windows this call returns at once, so only the file line remains.
        WriteEventLog(message, critical: false);
    }

    /// <summary>
    /// Schreibt eine Meldung ins Log UND ins Ereignisprotokoll (§7.7.3, zwingend bei kritischen Zuständen).
    /// Tolerant: fehlende Rechte dürfen den Updater nicht kippen.
    /// </summary>
    private static void LogCritical(RotatingLogger logger, string message)
    {
        // The file log line is written first, so it exists even if the event log write fails.
        logger.Log("CRITICAL", message);
        // Critical messages become Error entries in the event log.
        WriteEventLog(message, critical: true);
    }

    /// <summary>
    /// Schreibt einen Eintrag ins Windows-Ereignisprotokoll (Quelle <c>Evralin</c>): Fehler bei kritischen
    /// Meldungen, sonst Information. Außerhalb von Windows und bei jedem Fehler geschieht nichts.
    /// </summary>
    internal static void WriteEventLog(string message, bool critical)
    {
        // The EventLog API is used only on Windows, so elsewhere the call returns at once.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Any failure, such as missing rights or an unregistered source, is swallowed, so logging
        // never stops the updater.
        try
        {
            // Only two entry types are used: Error for critical messages, Information otherwise.
            var type = critical ? EventLogEntryType.Error : EventLogEntryType.Information;
            EventLog.WriteEntry(EventSource, message, type);
        }
        catch
        {
            // §7.6.3 Warn&Continue: fehlendes/gesperrtes Ereignisprotokoll wird ignoriert.
        }
    }

    /// <summary>Liest das Top-Level-Feld <c>version</c> aus einem Roh-Manifest; <c>null</c>, wenn es fehlt oder das JSON ungültig ist.</summary>
    internal static string? PeekVersion(string json)
    {
        // Only the root object is checked. A version property that is missing or not a string
        // returns null.
        try
        {
            // The document is disposed after reading, because JsonDocument uses pooled memory.
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.String
                ? version.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught. Any other exception propagates to the caller and, in a
            // cycle, to the main loop.
            return null;
        }
    }

    /// <summary>
    /// Aktiviert den <c>PROCESS_MODE_BACKGROUND_BEGIN</c>-Prozessmodus für den Updater (Spec §5). Schlägt
    /// <c>SetPriorityClass</c> fehl, wird dies als Warnung geloggt und der Updater läuft weiter.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void EnableBackgroundMode(RotatingLogger logger)
    {
        // The background mode applies to the whole current process. A failure is logged as WARN
        // and start-up continues.
        if (!SetPriorityClass(GetCurrentProcess(), ProcessModeBackgroundBegin))
        {
            // Read right after the failed call, so the logged code belongs to SetPriorityClass.
            var err = Marshal.GetLastWin32Error();
            // Goes to the file log only, not to the event log.
            logger.Log("WARN",
                $"Updater: Background-Mode (PROCESS_MODE_BACKGROUND_BEGIN) konnte nicht aktiviert " +
                $"werden (Win32 {err}) — Downloads laufen mit normaler Prozesspriorität weiter (§5).");
        }
    }
}
