/*
 * Builds the unpacked slot directory for one version from a full or jump package, checks it
 * against the signed index and renames it into place, reporting the result as a DownloadOutcome.
 * EnsureSlotAsync first checks any slot already present. It then fetches the index and compares it
 * with the size and hash in the manifest, and prunes stale files in the partial directory. Next it
 * tries the jump package if the active slot matches its FromVersion and passes a quick check, and
 * builds from the full package when none is chosen or the jump's content fails. Across calls,
 * state lives in the per-version unreadable counter, in marker and counter files in the partial
 * directory, and in the last log line, which becomes LastContentFailureReason.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Net;
using Evralin.Runtime.Common.Slots;
using Evralin.Runtime.Common.Versions;
using Evralin.Runtime.Updates.Packages;
using Evralin.Runtime.Updates.Patching;

namespace Updater;

/// <summary>
/// Baut den Slot einer Version aus einem Voll- oder Sprungpaket im Partial-Verzeichnis, prüft ihn gegen den signierten
/// Index und benennt ihn atomar in den endgültigen Slot um. Vorhandene, geprüfte Slots bleiben unberührt; ein defekter,
/// nicht aktiver Slot wird erst nach erfolgreichem Neubau beiseitegelegt.
///
/// Sprungpakete werden gegen den aktiven Slot gepatcht, fehlende Pfade kommen aus dem aktiven Slot. Scheitert ein
/// Sprungpaket am Inhalt, folgt einmalig das Vollpaket (Konzept §7.3 Schritt 9). Vor dem Laden wird der Platzbedarf
/// geprüft (Konzept §4a).
/// </summary>
public sealed class SlotBuilder
{
    /// <summary>Ein Sprungpaket, das <see cref="JumpTransportFailureLimit"/> Zyklen in Folge vom Server abgewiesen wird (nicht
    /// ladbar), gilt für diese Verteilung als technisch unbrauchbar (§7.3) → ab dem nächsten Zyklus Vollpaket.</summary>
    public const int JumpTransportFailureLimit = 2;

    /// <summary>Wie viele Zyklen in Folge ein Slot nicht bestätigt lesbar sein darf, bevor diese Lage gemeldet wird
    /// (§5 Schritt 6a, §1.5c4). Zyklen davor werden leise nachgeprüft.</summary>
    public const int UnreadableReportCycles = 2;

    /// <summary>
    /// Package files in the partial directory are named prefix, SHA-256, suffix; IsPackageFile
    /// matches both ends, so cleanup can keep packages while deleting other files.
    /// </summary>
    private const string PackageFilePrefix = "package-";
    private const string PackageFileSuffix = ".tar.zst";
    /// <summary>Merker für ein Sprungpaket, dessen Inhalt (Hash, Größe, Archivformat, Index/package.json-Konsistenz)
    /// bereits erwiesen unstimmig ist — da liegt ein kaputtes Paket; nicht erneut laden (Konzept §7.3 Schritt 9).</summary>
    private const string JumpFailedPrefix = "jump-failed-";
    /// <summary>Zaehler fuer wiederholte Server-Ablehnungen eines Sprungpaket-Transfers: nach zwei
    /// sichtbaren Zyklen kippt der Zaehler in den <see cref="JumpFailedPrefix"/>-Merker (§7.3).</summary>
    private const string JumpTransportPrefix = "jump-transport-";

    /// <summary>Fund-Wert einer Abweichung, deren Datei nicht gelesen werden konnte.</summary>
    private const string Unreadable = "nicht lesbar";

    /// <summary>
    /// Supplies every directory and file location; all slot, partial, stat and marker paths are
    /// derived from a version or hash through it.
    /// </summary>
    private readonly UpdaterPaths _paths;
    private readonly UpdaterOptions _options;
    private readonly Action<string> _log;
    /// <summary>
    /// Optional; Report skips it when null and catches anything it throws, so a failing receiver
    /// never changes a slot decision.
    /// </summary>
    private readonly Action<string, IReadOnlyList<SlotDeviation>>? _onDeviations;
    /// <summary>
    /// Optional progress sink; EnsureSlotAsync clears it in its finally block, so a failed build
    /// never leaves a stale progress display.
    /// </summary>
    private readonly IDownloadProgressSink? _progress;
    /// <summary>
    /// Counts, per version, how many calls in a row found an existing slot whose deviations were
    /// all unreadable; it lives only as long as this instance and is reset when the slot verifies
    /// or shows a real deviation.
    /// </summary>
    private readonly Dictionary<string, int> _unreadableCycles;

    /// <param name="log">Protokollzeilen 1:1.</param>
    /// <param name="onDeviations">Meldet Abweichungen eines Slots an den Aufrufer (§4a2, §1.5c4).</param>
    public SlotBuilder(UpdaterPaths paths, UpdaterOptions options, Action<string> log,
        Action<string, IReadOnlyList<SlotDeviation>>? onDeviations = null,
        IDownloadProgressSink? progress = null)
    {
        _paths = paths;
        _options = options;
        _log = log;
        _onDeviations = onDeviations;
        _progress = progress;
        // Ordinal comparison keys versions exactly as written, so two spellings of one version are
        // counted separately.
        _unreadableCycles = new Dictionary<string, int>(StringComparer.Ordinal);
        // The downloader gets the raw log callback, not Log, so its lines never overwrite
        // _lastMessage and cannot become the content failure reason.
        _downloader = new RangeDownloader(_options, _log);
    }

    /// <summary>
    /// Example: hash "ab12" gives "package-ab12.tar.zst"; because the name carries the hash, a
    /// partial download of one package is never resumed as another.
    /// </summary>
    public static string PackageFileName(string sha256)
    {
        return PackageFilePrefix + sha256 + PackageFileSuffix;
    }

    /// <summary>
    /// Only the existence of this marker is checked; its text is the UTC time it was written.
    /// </summary>
    public static string JumpFailedFileName(string sha256)
    {
        return JumpFailedPrefix + sha256;
    }

    /// <summary>
    /// Holds the number of consecutive server rejections as invariant-culture text;
    /// CountJumpTransportFailure reads, increments and rewrites it.
    /// </summary>
    public static string JumpTransportFileName(string sha256)
    {
        return JumpTransportPrefix + sha256;
    }

    /// <summary>Arbeitsverzeichnis im Partial-Verzeichnis, in dem der Slot entsteht.</summary>
    public const string StagingDirName = "slot";
    // Präfix der Temp-Dateien beim Auspacken.
    private const string TempFilePrefix = "entry-";
    /// <summary>
    /// The same name serves as the index written into staging and the file read back when checking
    /// an existing slot or the active slot.
    /// </summary>
    private const string IndexFileName = "slot.json";
    /// <summary>
    /// One 64 KiB buffer size for all file streams, hashing loops and copies.
    /// </summary>
    private const int CopyBufferSize = 65536;

    /// <summary>
    /// Assigned in the constructor; readonly, so one downloader serves every build of this
    /// instance.
    /// </summary>
    private readonly RangeDownloader _downloader;

    /// <summary>Fuehrt Auspacken und Hashpruefung aus und liefert SlotReady oder den fuer diese Lage passenden Fehlerzweig.</summary>
    public async Task<DownloadOutcome> EnsureSlotAsync(
        UpdateOffer offer, UpdateManifest manifest, HttpClient http, CancellationToken ct)
    {
        // Both are reset at the start of every call so a reason from an earlier call cannot leak
        // into this one.
        _lastMessage = null;
        LastContentFailureReason = null;
        try
        {
            var outcome = await EnsureSlotCoreAsync(offer, manifest, http, ct).ConfigureAwait(false);
            // Only a content outcome keeps the last log line as its reason; any other outcome
            // leaves LastContentFailureReason null.
            if (outcome == DownloadOutcome.FailedContent)
            {
                LastContentFailureReason = _lastMessage;
            }
            return outcome;
        }
        catch (Exception ex)
        {
            // Any exception not handled further down becomes FailedTransport, so the next cycle
            // retries instead of treating the package as broken.
            Log($"SlotBuilder: unerwarteter Fehler bei Version {manifest.Version}: {ex.GetType().Name}: {ex.Message}.");
            return DownloadOutcome.FailedTransport;
        }
        finally
        {
            // Runs on success, failure and exception alike.
            _progress?.Clear();
        }
    }

    /// <summary>Grund des letzten FailedContent-Ausgangs — für die Fehlerseite im Wartungspaket (§7.3 Schritt 6).</summary>
    public string? LastContentFailureReason { get; private set; }

    /// <summary>Letzte Log-Zeile — der Grund, wenn der Bau am Inhalt scheitert (§7.3 Schritt 6).</summary>
    private string? _lastMessage;

    private void Log(string message)
    {
        // Stored before forwarding, so the line logged just before a FailedContent return is the
        // reason reported for it.
        _lastMessage = message;
        _log(message);
    }

    private async Task<DownloadOutcome> EnsureSlotCoreAsync(
        UpdateOffer offer, UpdateManifest manifest, HttpClient http, CancellationToken ct)
    {
        // The version becomes a directory name through SlotDir and PartialSlotDir, so it must
        // parse and may hold no '/', '\\', ':' or "..".
        if (!EvralinVersion.TryParse(manifest.Version, out var packageVersion)
            || manifest.Version.IndexOfAny(['/', '\\', ':']) >= 0
            || manifest.Version.Contains(".."))
        {
            Log($"Version \"{manifest.Version}\" ist keine gültige Slot-Version — Slot wird nicht gebaut.");
            return DownloadOutcome.FailedContent;
        }

        var slotDir = _paths.SlotDir(manifest.Version);
        var partialDir = _paths.PartialSlotDir(manifest.Version);

        // Set only when an existing slot failed the check, is not the active one and the active
        // slot is known; BuildFromPackageAsync moves the old slot aside only then.
        bool replaceExisting = false;
        if (Directory.Exists(slotDir))
        {
            // existingIndex is set whenever the returned list is empty, because every earlier
            // return inside VerifyExistingSlot carries exactly one deviation.
            var deviations = VerifyExistingSlot(slotDir, manifest, out var existingIndex);
            if (deviations.Count == 0)
            {
                Log($"Slot {manifest.Version} existiert bereits und ist vollständig geprüft — SlotReady ohne Netzzugriff.");
                // A verified slot ends any unreadable streak, and a leftover partial directory
                // from an earlier attempt is no longer needed.
                _unreadableCycles.Remove(manifest.Version);
                if (Directory.Exists(partialDir))
                {
                    DeleteDirectory(partialDir);
                }
                // Ein fremd gebauter oder verschobener Slot kommt ohne Metadaten — leise nachziehen, nicht melden (§5 Schritt 6a).
                if (!File.Exists(_paths.SlotStatFile(manifest.Version)))
                {
                    TryWriteStat(slotDir, existingIndex!);
                }
                return DownloadOutcome.SlotReady;
            }

            // The list is not empty here, so this is true only when every deviation has the
            // Unreadable finding, which points to access trouble rather than a bad slot.
            bool allUnreadable = deviations.All(d => d.Found == Unreadable);
            if (allUnreadable)
            {
                // Lese-, Virenscanner- oder Rechteproblem: nie als Paketfehler melden — der Slot bleibt unangetastet.
                // Der Zähler wächst über mehrere Zyklen; gemeldet wird erst ab UnreadableReportCycles (§1.5c4).
                int cycles = _unreadableCycles[manifest.Version] = _unreadableCycles.GetValueOrDefault(manifest.Version) + 1;
                if (cycles == UnreadableReportCycles)
                {
                    Report(manifest.Version, deviations);
                }
                Log($"Slot {manifest.Version} ist derzeit nicht vollständig lesbar ({Summary(deviations)}) — "
                    + $"nächster Zyklus prüft erneut{(cycles >= UnreadableReportCycles ? $" (seit {cycles} Zyklen, gemeldet)." : ".")}");
                // The slot is left untouched and a transport outcome makes the next cycle check
                // again.
                return DownloadOutcome.FailedTransport;
            }

            // A real deviation ends the unreadable streak and is always reported.
            _unreadableCycles.Remove(manifest.Version);
            Report(manifest.Version, deviations);
            Log($"Slot {manifest.Version} existiert, besteht die Prüfung aber nicht: {Summary(deviations)}.");
            // Active returns FailedContent and Unknown returns FailedTransport; only NotActive
            // falls through and marks the slot for replacement.
            switch (SlotState(slotDir))
            {
                case ActiveState.Active:
                    Log($"Slot {manifest.Version} ist der aktive Slot — wird nicht ersetzt.");
                    return DownloadOutcome.FailedContent;
                case ActiveState.Unknown:
                    Log($"Aktiver Slot nicht bestimmbar (weder current-Junction noch launcher.json) — " +
                        $"defekter Slot {manifest.Version} bleibt unangetastet.");
                    return DownloadOutcome.FailedTransport;
            }

            replaceExisting = true;
        }

        // A rollback only logs here; the jump package is excluded below by leaving jumpSha null
        // and by ChooseJump.
        if (offer.Rollback)
        {
            Log($"Rollback auf {manifest.Version}: Ziel-Slot fehlt — Vollpaket wird geladen (Teil-C-Spec §7.3 Schritt 2).");
        }

        // Alle Download-Adressen müssen HTTPS sein (außer Loopback).
        foreach (var url in new[] { offer.Index.Url, offer.Full.Url }.Concat(
            offer.Package is { } p && !offer.Rollback ? [p.Url] : []))
        {
            // Checks the index URL, the full URL and, unless this is a rollback, the jump URL
            // before any network access; one non-HTTPS, non-loopback URL fails the whole offer as
            // content.
            if (!HttpsPolicy.IsHttpsOrLoopback(url))
            {
                Log($"Download verweigert ({url}): nur HTTPS erlaubt (außer Loopback-Testserver), §10.1/§14.3.");
                return DownloadOutcome.FailedContent;
            }
        }

        // The index is fetched before any package, so a failing index stops the build without
        // downloading anything.
        var indexResult = await FetchIndexAsync(offer.Index.Url, manifest, http, ct).ConfigureAwait(false);
        if (indexResult.Error is { } indexError)
        {
            return indexError;
        }
        // Bytes is set whenever Error is null.
        var indexBytes = indexResult.Bytes!;

        // ParseIndex logs its own reason, which then becomes the content failure reason.
        var index = ParseIndex(indexBytes, manifest);
        if (index is null)
        {
            return DownloadOutcome.FailedContent;
        }

        // Teildatei nach Version/Hash (Konzept §14.3): Teilstände anderer Hashes sind wertlos.
        var jumpSha = offer.Rollback ? null : offer.Package?.Sha256;
        // On a rollback jumpSha is null, so every jump package, failure marker and transport
        // counter in the partial directory is deleted.
        CleanStaleFiles(partialDir, offer.Full.Sha256, jumpSha);

        JumpSource? jump = null;
        // A failure marker for this exact jump hash skips the jump; a new jump hash in a later
        // offer gets a fresh attempt.
        if (jumpSha is not null && File.Exists(Path.Combine(partialDir, JumpFailedFileName(jumpSha))))
        {
            Log($"Sprungpaket für {manifest.Version} ist bereits einmal gescheitert — direkt Vollpaket.");
        }
        else
        {
            jump = ChooseJump(offer, manifest.Version);
        }
        if (jump is not null)
        {
            // Non-null here, because ChooseJump returns null whenever the offer has no package.
            var pkg = offer.Package!;
            var built = await BuildFromPackageAsync(new PackageRef(PackageKind.Jump, pkg.Url, pkg.Sha256, pkg.Size, pkg.FromVersion),
                manifest, indexBytes, index, jump, replaceExisting, http, ct).ConfigureAwait(false);
            // Content is the only result not handled in this switch; it falls through to the one
            // full package attempt in the same call.
            switch (built)
            {
                case BuildResult.Ready:
                    return DownloadOutcome.SlotReady;
                case BuildResult.NoSpace:
                    return DownloadOutcome.SkippedNoSpace;
                case BuildResult.Transport:
                    return DownloadOutcome.FailedTransport;
                case BuildResult.TransferStatusFailed:
                    // Only a server rejection is counted; a dropped connection or local error
                    // returns transport without touching the counter.
                    CountJumpTransportFailure(partialDir, manifest.Version, pkg.Sha256);
                    return DownloadOutcome.FailedTransport;
            }

            // Sprungpaket unbrauchbar — einmaliger Rückfall auf das Vollpaket (Konzept §7.3 Schritt 9).
            Log($"Sprungpaket für {manifest.Version} unbrauchbar — einmaliger Rückfall auf das Vollpaket " +
                $"(Teil-C-Spec §7.3 Schritt 9).");
        }

        // FromVersion is null for a full package, and UnpackAsync requires package.json to name
        // the same null.
        var fullPackage = new PackageRef(PackageKind.Full, offer.Full.Url, offer.Full.Sha256, offer.Full.Size, null);
        var result = await BuildFromPackageAsync(fullPackage, manifest, indexBytes, index, null, replaceExisting, http, ct).ConfigureAwait(false);
        // A server rejection of the full package counts as an ordinary transport failure; no
        // counter or marker exists for full packages.
        return result switch
        {
            BuildResult.Ready => DownloadOutcome.SlotReady,
            BuildResult.NoSpace => DownloadOutcome.SkippedNoSpace,
            BuildResult.Transport or BuildResult.TransferStatusFailed => DownloadOutcome.FailedTransport,
            _ => DownloadOutcome.FailedContent,
        };
    }

    /// <summary>Prüft einen vorhandenen Slot gegen den signierten Index-Verweis und gegen seinen Index (§5 Schritt 6a).
    /// Unlesbare Dateien zählen als Abweichung mit dem Fund <see cref="Unreadable"/>, nie als Paketfehler.</summary>
    private static IReadOnlyList<SlotDeviation> VerifyExistingSlot(string slotDir, UpdateManifest manifest, out SlotManifest? index)
    {
        // Stays null on every failure path, which the caller relies on.
        index = null;
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(Path.Combine(slotDir, IndexFileName));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing index gets the finding "fehlt", not Unreadable, so the caller treats it as
            // a real deviation and may rebuild.
            return [new SlotDeviation(IndexFileName, manifest.Index.Sha256, "fehlt", $"slot.json: fehlt")];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read or permission errors get the Unreadable finding, so the caller waits and
            // retries instead of replacing the slot.
            return [new SlotDeviation(IndexFileName, manifest.Index.Sha256, Unreadable, $"slot.json: nicht lesbar ({ex.Message})")];
        }

        // Lowercase hex, compared to the manifest value by plain ordinal string equality.
        var sha = Sha256Hex(bytes);
        // Size and hash must both match, so a slot built against another index is rebuilt even if
        // its files match that index.
        if (bytes.Length != manifest.Index.Size || sha != manifest.Index.Sha256)
        {
            // Bestand gegen einen fremden Index geprüft (§6.1 Schritt 6, §1.5 Anm. 5/6) → Aufbau neu.
            return [new SlotDeviation(IndexFileName, manifest.Index.Sha256, sha, "slot.json: passt nicht zum signierten Index-Verweis")];
        }

        // Parsed only after the hash matched, so the index used for the file check is
        // byte-identical to the signed one.
        index = DeserializeIndex(bytes);
        if (index is null)
        {
            return [new SlotDeviation(IndexFileName, "gültiger Index", "nicht parsebar", "slot.json: nicht parsebar")];
        }
        // Per-file check of the slot's content against the index it now carries.
        return SlotHashVerifier.VerifyDetailed(slotDir, index, true);
    }

    /// <summary>Defekten Slot atomar beiseitelegen — der versions\-Pfad bleibt für den Neubau frei (§5 Schritt 6a).</summary>
    private bool MoveAside(string slotDir)
    {
        // The UTC timestamp down to milliseconds makes each move-aside name distinct, so repeated
        // attempts do not collide.
        var aside = $"{slotDir}.defekt-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
        try
        {
            // WithRetries gets the raw log callback; a failure that remains after it ends up in
            // the catch below.
            FileOps.WithRetries(() => Directory.Move(slotDir, aside), _log);
            Log($"Defekter Slot {slotDir} beiseitegelegt ({aside}) — der neu gebaute, geprüfte Slot ersetzt ihn.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"Defekter Slot {slotDir} konnte nicht beiseitegelegt werden ({ex.Message}) — nächster Zyklus versucht erneut.");
            // false makes BuildFromPackageAsync return Transport and leave the broken slot where
            // it is.
            return false;
        }
    }

    private async Task<(DownloadOutcome? Error, byte[]? Bytes)> FetchIndexAsync(string url, UpdateManifest manifest, HttpClient http, CancellationToken ct)
    {
        var expected = manifest.Index;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // This token limits only the wait for the response headers, since the request asks for
            // ResponseHeadersRead; body reads get their own per-read timeout.
            using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            headerCts.CancelAfter(_options.DownloadStepTimeout);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headerCts.Token).ConfigureAwait(false);
            // Any non-success status is a transport failure, so the next cycle retries.
            if (!response.IsSuccessStatusCode)
            {
                Log($"Index von Version {manifest.Version} nicht ladbar: Status {(int)response.StatusCode}.");
                return (DownloadOutcome.FailedTransport, null);
            }
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // One byte more than expected lets an oversized body be detected without reading all
            // of it; e.g. expected 1000 gives a 1001-byte buffer, and reading 1001 bytes marks the
            // body as too long.
            var buffer = new byte[checked((int)Math.Min(expected.Size + 1, int.MaxValue))];
            int total = 0;
            // Stops when the buffer is full or the stream ends, whichever comes first.
            while (total < buffer.Length)
            {
                // Lesen mit Frist je Schritt (§10.1): solange Bytes fließen, reicht auch eine langsame Leitung.
                using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A fresh timeout for every read, so a slow but steady transfer never hits a limit
                // on total time.
                stepCts.CancelAfter(_options.DownloadStepTimeout);
                var n = await body.ReadAsync(buffer.AsMemory(total), stepCts.Token).ConfigureAwait(false);
                // A zero-byte read means the body ended.
                if (n == 0) break;
                total += n;
            }

            // Copies only the bytes actually received, so a short body is hashed at its real
            // length.
            var bytes = buffer.AsSpan(0, total).ToArray();
            var sha = Sha256Hex(bytes);
            // A body that filled the extra byte fails the size test; the log then adds "+" because
            // only the first Size+1 bytes were read.
            if (bytes.Length != expected.Size || sha != expected.Sha256)
            {
                Log(
                    $"Index von Version {manifest.Version} passt nicht zum signierten Verweis " +
                    $"(erwartet {expected.Sha256}/{expected.Size} Bytes, ist {sha}/{bytes.Length}{(total > expected.Size ? "+" : "")} Bytes).");
                // Wrong bytes from the server are a content failure, not a retry.
                return (DownloadOutcome.FailedContent, null);
            }
            return (null, bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException or IOException or OperationCanceledException)
        {
            Log($"Index von Version {manifest.Version} nicht erreichbar ({url}): {ex.Message}.");
            return (DownloadOutcome.FailedTransport, null);
        }
    }

    /// <summary>Parst den Index und prüft ihn gegen das Manifest (Version, mongoMajor).</summary>
    private SlotManifest? ParseIndex(byte[] bytes, UpdateManifest manifest)
    {
        // Checks run in order: parse, structural problems, version, then mongoMajor; the first
        // failure logs and returns null.
        var index = DeserializeIndex(bytes);
        if (index is null)
        {
            Log($"Index von Version {manifest.Version} ist nicht parsebar.");
            return null;
        }
        var bad = SlotHashVerifier.IndexProblems(index);
        if (bad.Count > 0)
        {
            // Only the first 20 problems reach the log line.
            Log($"Index von Version {manifest.Version} ist ungültig: {string.Join("; ", bad.Take(20))}.");
            return null;
        }
        // Versions are compared as parsed values through CompareTo, not as strings.
        if (!EvralinVersion.TryParse(index.Version, out var indexVersion)
            || !EvralinVersion.TryParse(manifest.Version, out var manifestVersion)
            || indexVersion.CompareTo(manifestVersion) != 0)
        {
            Log($"Index-Version (\"{index.Version}\") weicht vom Manifest (\"{manifest.Version}\") ab — §6.1.4.");
            return null;
        }
        // mongoMajor must match the manifest exactly, case included.
        if (!string.Equals(index.MongoMajor, manifest.MongoMajor, StringComparison.Ordinal))
        {
            Log($"Index-mongoMajor (\"{index.MongoMajor}\") weicht vom Manifest (\"{manifest.MongoMajor}\") ab — Invariante 8.");
            return null;
        }
        return index;
    }

    private static SlotManifest? DeserializeIndex(byte[] bytes)
    {
        try
        {
            // Only JSON syntax errors are caught; a JSON document that is just null also yields
            // null.
            return JsonSerializer.Deserialize<SlotManifest>(bytes, JsonDefaults.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Prüft, ob ein nutzbarer Sprung zum aktuellen Slot als Startsource existiert (§4a2).</summary>
    private JumpSource? ChooseJump(UpdateOffer offer, string version)
    {
        // Rollback und Jump schließen sich aus.
        if (offer.Rollback || offer.Package is not { } claim)
        {
            // A rollback never uses a jump package, and an offer without a package has nothing to
            // jump with.
            return null;
        }
        // Any package kind other than the jump kind falls back to the full package.
        if (!string.Equals(claim.Kind, OfferPackage.JumpKind, StringComparison.Ordinal))
        {
            Log($"Paketart \"{claim.Kind}\" im Angebot für {version} unbekannt — Vollpaket.");
            return null;
        }
        // The jump only applies when the active slot is exactly the version the jump was made
        // from.
        var active = ActiveVersion();
        if (active is null || !string.Equals(active, claim.FromVersion, StringComparison.Ordinal))
        {
            Log($"Sprungpaket {claim.FromVersion} → {version} passt nicht zum aktiven Slot " +
                $"({active ?? "unbekannt"}) — Vollpaket.");
            return null;
        }

        // The active slot's own index decides which files can serve as patch sources and fill-ins.
        var dir = _paths.SlotDir(active);
        SlotManifest? index = null;
        try
        {
            // FileNotFoundException is an IOException, so a missing slot.json is also caught here
            // and leaves index null.
            index = DeserializeIndex(File.ReadAllBytes(Path.Combine(dir, IndexFileName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"slot.json des aktiven Slots {active} nicht lesbar ({ex.Message}).");
        }
        // A missing, unparsable or structurally invalid index of the active slot is reported as a
        // deviation of that slot and rules out the jump.
        if (index is null || SlotHashVerifier.IndexProblems(index).Count > 0)
        {
            Report(active, [new SlotDeviation(IndexFileName, "gültiger Index", "fehlt oder ungültig", "slot.json des aktiven Slots fehlt oder ist ungültig")]);
            Log("slot.json des aktiven Slots " + active + " fehlt oder ist ungültig — Vollpaket.");
            return null;
        }

        // Die Sprungquelle muss ihrem Index entsprechen (§4a3).
        var deviations = QuickCheck(active, dir, index);
        // Any remaining deviation in the active slot rules out the jump, since its files would
        // feed patches and fill-ins.
        if (deviations.Count > 0)
        {
            Report(active, deviations);
            Log($"Schnellprüfung des aktiven Slots {active}: {deviations.Count} Abweichung(en) " +
                $"({Summary(deviations)}) — Vollpaket statt Sprungpaket (Konzept §4a2).");
            return null;
        }
        // Carries the active version, directory and index into UnpackAsync, ApplyPatch and
        // FillFromActiveAsync.
        return new JumpSource(active, dir, index);
    }

    /// <summary>Schnellprüfung des aktiven Slots (§4a3): zuerst über die gespeicherten Metadaten (slot-stat); Abweichungen,
    /// deren Inhalt doch zum Index passt, frischen nur die Metadaten auf. Ohne passende Metadaten wird vollständig gehasht.</summary>
    private IReadOnlyList<SlotDeviation> QuickCheck(string active, string activeDir, SlotManifest activeIndex)
    {
        // The stat file is looked up by version, matching the name TryWriteStat uses.
        var path = _paths.SlotStatFile(active);
        if (SlotStatRecord.TryRead(path, out var record))
        {
            // A null record or a null comparison result falls through to full hashing, just like a
            // missing stat file.
            var differing = record?.Compare(activeDir, activeIndex);
            if (differing is not null)
            {
                // No file with changed metadata means the slot is accepted without hashing
                // anything.
                if (differing.Count == 0)
                {
                    return differing;
                }
                // Each path with changed metadata is hashed; only those whose content no longer
                // matches the index count as deviations.
                var real = differing.Where(d => !MatchesIndex(activeDir, activeIndex, d.Path)).ToList();
                // All changes were false alarms, so the stat is rewritten and the next quick check
                // can trust metadata again.
                if (real.Count == 0)
                {
                    Log($"Schnellprüfung des aktiven Slots {active}: {differing.Count} Datei(en) mit geänderten Metadaten, " +
                        $"Inhalt stimmt mit dem Index überein — Metadaten aufgefrischt.");
                    TryWriteStat(activeDir, activeIndex);
                }
                // Real deviations are returned without rewriting the stat, so the same files are
                // flagged again next time.
                return real;
            }
        }

        Log($"Keine passende Metadaten-Datei für den aktiven Slot {active} — vollständige Hash-Prüfung.");
        // Without usable metadata every file of the active slot is hashed.
        var deviations = SlotHashVerifier.VerifyDetailed(activeDir, activeIndex, false);
        // The stat is captured only after a clean full hash, so it never records a slot that
        // failed.
        if (deviations.Count == 0)
        {
            TryWriteStat(activeDir, activeIndex);
        }
        return deviations;
    }

    private static bool MatchesIndex(string slotDir, SlotManifest index, string rel)
    {
        // A path not in the index cannot match it and stays a deviation.
        if (!index.Files.TryGetValue(rel, out var spec))
        {
            return false;
        }
        try
        {
            // Hashes the whole file, so size and content are both checked.
            var (size, sha) = HashFile(Path.Combine(slotDir, rel));
            return size == spec.Size && string.Equals(sha, spec.Sha256, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as not matching.
            return false;
        }
    }

    /// <summary>Ziel des versions\current-Reparse-Points (launcher.json als Rückfall, Konzept §6.1 Schritt 7).</summary>
    private string? ActiveSlotDir()
    {
        try
        {
            // With returnFinalTarget true the chain of links is followed to its end; a path that
            // is not a link returns null and leads to the launcher.json fallback.
            if (Directory.ResolveLinkTarget(_paths.CurrentJunction, true) is { } link)
            {
                // Full path with no trailing separator, so it compares equal to the same form of
                // SlotDir.
                return Path.TrimEndingDirectorySeparator(Path.GetFullPath(link.FullName));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Rückfall: aktiver Slot laut launcher.json.
        if (AtomicFile.TryReadJson<LauncherState>(_paths.LauncherStateFile, out var state) &&
            state?.ActiveSlot is { Length: > 0 } slot)
        {
            // The slot name from launcher.json is turned into its directory and normalized the
            // same way as the junction target.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.SlotDir(slot)));
        }
        // Null means the active slot is unknown, which SlotState turns into Unknown and ChooseJump
        // into a full package.
        return null;
    }

    /// <summary>Ob der angegebene Slot der aktive ist (§5 Schritt 6a); ohne ablesbares Junction-Ziel bleibt der Slot geschützt.</summary>
    private ActiveState SlotState(string slotDir)
    {
        // Without a known active slot the slot under test is never treated as replaceable.
        var active = ActiveSlotDir();
        if (active is null)
        {
            return ActiveState.Unknown;
        }
        // Paths are compared ignoring case, so differently cased spellings of the same folder
        // count as the active slot.
        return string.Equals(active, Path.TrimEndingDirectorySeparator(Path.GetFullPath(slotDir)), StringComparison.OrdinalIgnoreCase)
            ? ActiveState.Active
            : ActiveState.NotActive;
    }

    private string? ActiveVersion()
    {
        var dir = ActiveSlotDir();
        if (dir is null)
        {
            return null;
        }
        // The active directory must sit directly under VersionsDir, e.g. versions\1.3.0 gives
        // version 1.3.0; anything else gives null and no jump.
        var parent = Path.GetDirectoryName(dir);
        if (!string.Equals(parent, Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.VersionsDir)), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return Path.GetFileName(dir);
    }

    /// <summary>Platz-Preflight (Konzept §4a1), Paket-Transfer mit Fortsetzung und der eigentliche Aufbau.</summary>
    private async Task<BuildResult> BuildFromPackageAsync(
        PackageRef pkg, UpdateManifest manifest, byte[] indexBytes, SlotManifest index,
        JumpSource? jump, bool replaceExisting, HttpClient http, CancellationToken ct)
    {
        var version = manifest.Version;
        // Label names the package in every log line of this build.
        var label = pkg.Label(version);
        var partialDir = _paths.PartialSlotDir(version);
        // The package file sits in the partial directory under a name derived from its hash.
        var packageFile = Path.Combine(partialDir, PackageFileName(pkg.Sha256));
        // The space check runs before anything is created or downloaded.
        if (!HasEnoughSpace(pkg.Size, index, out var required, out var available))
        {
            Log($"Platz-Preflight für {label} abgelehnt: benötigt {required} Bytes, frei {available} Bytes " +
                $"auf dem Laufwerk von {_paths.VersionsDir}.");
            return BuildResult.NoSpace;
        }

        Directory.CreateDirectory(partialDir);
        // Bytes already present from an earlier cycle; the download continues from this file.
        var have = File.Exists(packageFile) ? new FileInfo(packageFile).Length : 0L;
        // A file longer than announced cannot be a prefix of this package, so it is deleted and
        // loaded from the start.
        if (have > pkg.Size)
        {
            Log("Teildatei für " + label + " ist größer als angekündigt — wird neu geladen.");
            File.Delete(packageFile);
            have = 0;
        }

        // Resumed bytes are credited up front, so progress starts at the existing length rather
        // than zero.
        _progress?.Start(version, pkg.Kind == PackageKind.Jump ? DownloadProgress.KindJump : DownloadProgress.KindFull, DownloadProgress.PhaseDownload, pkg.Size);
        if (have > 0)
        {
            _progress?.Advance(have);
        }

        // Fehlt das Paket oder ist es unvollständig, wird es (fortgesetzt) geladen.
        if (have < pkg.Size || !File.Exists(packageFile))
        {
            // Skipped when the file already has the announced size; its hash is still checked
            // below.
            var download = await _downloader
                .DownloadAsync(pkg.Url, packageFile, pkg.Size, http, label, ct, b => _progress?.Advance(b))
                .ConfigureAwait(false);
            // The server refused the requested range, so the partial file is deleted, progress is
            // reset to the download phase and the package is loaded once more from zero.
            if (download == TransferResult.RangeNotSatisfiable)
            {
                // Der gespeicherte Rest passt nicht zur angekündigten Größe (Partial vom alten Paket u. ä.) — ganz neu laden.
                File.Delete(packageFile);
                _progress?.Phase(DownloadProgress.PhaseDownload, pkg.Size);
                download = await _downloader
                    .DownloadAsync(pkg.Url, packageFile, pkg.Size, http, label, ct, b => _progress?.Advance(b))
                    .ConfigureAwait(false);
            }

            // Ein Ende vor der angekündigten Größe (Verbindungsabbruch ohne Fehler, §10.1 Fehlerfall 4) zählt als Transfer.
            var length = File.Exists(packageFile) ? new FileInfo(packageFile).Length : 0L;
            // A download reported Complete that stays short but did grow is a transport failure,
            // and the partial file stays for the next cycle; a short file with no growth goes on
            // to hashing and fails there as content.
            if (download == TransferResult.Complete && length < pkg.Size && length > have)
            {
                Log($"Download {label} endete vor der angekündigten Größe ({length} von {pkg.Size} Bytes) — " +
                    "Teildatei bleibt für Fortsetzung erhalten (§14.3).");
                // Bytes arrived, so the server is not rejecting the jump package and its rejection
                // count starts over.
                if (pkg.Kind == PackageKind.Jump)
                {
                    ResetJumpTransportFailures(partialDir, pkg.Sha256);
                }
                return BuildResult.Transport;
            }
            // More data than announced counts as a broken package, not a transport failure.
            if (download == TransferResult.TooLarge)
            {
                DiscardAfterContentFailure(pkg, partialDir, packageFile);
                return BuildResult.Content;
            }
            if (download != TransferResult.Complete)
            {
                // A server rejection returns its own result so the caller can count it toward the
                // jump limit.
                if (download == TransferResult.FailedStatus)
                {
                    return BuildResult.TransferStatusFailed;
                }
                // Only progress on this attempt resets the jump counter; a failure that delivered
                // nothing leaves the count as it was.
                var transferred = File.Exists(packageFile) ? new FileInfo(packageFile).Length : 0L;
                if (pkg.Kind == PackageKind.Jump && transferred > have)
                {
                    ResetJumpTransportFailures(partialDir, pkg.Sha256);
                }
                return BuildResult.Transport;
            }
        }

        // Reaching this point means the full package is on disk, so earlier rejections no longer
        // matter.
        if (pkg.Kind == PackageKind.Jump)
        {
            ResetJumpTransportFailures(partialDir, pkg.Sha256);
        }

        _progress?.Phase(DownloadProgress.PhaseVerify, pkg.Size);
        // The whole package is hashed again, even when it was only resumed, and progress moves
        // through the verify phase.
        var (gotSize, gotSha) = HashFile(packageFile, b => _progress?.Advance(b));
        // A wrong size or hash discards the package; for a jump this also writes the failure
        // marker.
        if (gotSize != pkg.Size || gotSha != pkg.Sha256)
        {
            Log(
                $"{label}: Hash/Größe nach dem Download falsch (erwartet {pkg.Sha256}/{pkg.Size} Bytes, " +
                $"ist {gotSha}/{gotSize} Bytes) — Teilstand wird verworfen.");
            DiscardAfterContentFailure(pkg, partialDir, packageFile);
            return BuildResult.Content;
        }

        var staging = Path.Combine(partialDir, StagingDirName);
        // Removes an old staging tree and leftover temp files but keeps package files and jump
        // markers.
        ClearWorkArea(partialDir, staging);
        Directory.CreateDirectory(staging);
        // The unpack total counts every index path, duplicates included, matching how Place
        // credits size times target count.
        _progress?.Phase(DownloadProgress.PhaseUnpack, index.Files.Values.Sum(f => f.Size));
        try
        {
            // Content problems raised while unpacking are caught below as content failures; read
            // and write errors on local files are caught as transport.
            await UnpackAsync(pkg, manifest, indexBytes, index, jump, packageFile, partialDir, staging, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or PackageContentException)
        {
            // Beschädigtes oder unstimmiges Paket ist ein Inhaltsfehler (§7.3 Schritt 6).
            Log(label + " ist unbrauchbar: " + ex.Message);
            // A broken archive or mismatching package is discarded, so it is not unpacked again.
            DiscardAfterContentFailure(pkg, partialDir, packageFile);
            return BuildResult.Content;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Lokaler Dateizugriff zählt als Transfer. Das Paket bleibt für den nächsten Zyklus erhalten.
            Log($"Auspacken von {label} lokal fehlgeschlagen: {ex.Message} — nächster Zyklus versucht erneut.");
            // The package stays in the partial directory and the next cycle unpacks it again
            // without downloading.
            return BuildResult.Transport;
        }

        // Den signierten Index als slot.json in den Slot legen (§4a3).
        await File.WriteAllBytesAsync(Path.Combine(staging, IndexFileName), indexBytes, ct).ConfigureAwait(false);

        // Runs after slot.json is written into staging, so the tree is checked exactly as it will
        // be moved.
        var deviations = SlotHashVerifier.Verify(staging, index, true);
        if (deviations.Count > 0)
        {
            // Only the first MaxFiles deviations are logged.
            Log($"Slot {version} aus {label} besteht die Prüfung gegen den Index nicht: {string.Join("; ", deviations.Take(SlotDeviationReport.MaxFiles))}.");
            DiscardAfterContentFailure(pkg, partialDir, packageFile);
            return BuildResult.Content;
        }

        // Das Paket trägt keine Dateirechte; ohne Windows gilt wie dort eine .exe als ausführbar.
        if (!OperatingSystem.IsWindows())
        {
            // Only files ending in .exe get execute bits; the user and group bits are added to the
            // existing mode.
            foreach (var exe in Directory.EnumerateFiles(staging, "*.exe", SearchOption.AllDirectories))
            {
                File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute);
            }
        }

        // The final path may be occupied by a broken slot that was marked for replacement at the
        // start.
        var finalDir = _paths.SlotDir(version);
        if (Directory.Exists(finalDir))
        {
            // Defekter, nachweislich nicht-aktivierter Slot (Ersetzungsregel oben, §6.1 Schritt 6 — Anm. 6): beiseitelegen.
            if (!replaceExisting || SlotState(finalDir) != ActiveState.NotActive || !MoveAside(finalDir))
            {
                // Refused when the slot was not marked replaceable, has since become active or
                // unknown, or could not be moved aside; the partial directory and its staging tree
                // stay for a later attempt.
                Log($"Slot {version} kann nicht ersetzt werden — gebauter Slot bleibt für den nächsten Versuch liegen.");
                return BuildResult.Transport;
            }
        }
        try
        {
            // Directory.Move either renames the whole staging tree or throws, so the final path
            // never holds a partly unpacked slot.
            FileOps.WithRetries(() => Directory.Move(staging, finalDir), _log);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Der atomare Umbau hat nicht geklappt; das Partial mit seinem Paket bleibt liegen (Konzept §14.2).
            Log($"Atomarer Slot-Bau für Version {version} fehlgeschlagen ({staging} → {finalDir}): {ex.Message} " +
                $"— Paket bleibt für den nächsten Versuch erhalten.");
            // The staging tree and package stay in the partial directory for the next attempt.
            return BuildResult.Transport;
        }

        // After a successful move the package and partial directory are no longer needed.
        DeleteDirectory(partialDir);
        // Writes metadata for the new slot so later quick checks can skip hashing it.
        TryWriteStat(finalDir, index);
        Log($"Slot {version} aus {label} erfolgreich gebaut ({finalDir}).");
        return BuildResult.Ready;
    }

    /// <summary>Liest das Paket streamend: package.json gegen Manifest und Index prüfen, den Index abgleichen, Objekte an
    /// ihre Indexpfade legen und Patches gegen den aktiven Slot anwenden; beim Sprungpaket den Rest aus dem aktiven Slot
    /// übernehmen.</summary>
    private async Task UnpackAsync(
        PackageRef pkg, UpdateManifest manifest, byte[] indexBytes, SlotManifest index,
        JumpSource? jump, string packageFile, string workDir, string staging, CancellationToken ct)
    {
        // sha256 → Zielpfade (ein Inhalt kann an mehreren Stellen liegen)
        var pathsByHash = index.Files.GroupBy(f => f.Value.Sha256, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(f => f.Key).ToList(), StringComparer.Ordinal);
        // One size per hash, taken from the first index path with that hash; entries and patches
        // are checked against it.
        var sizeByHash = index.Files.GroupBy(f => f.Value.Sha256, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Value.Size, StringComparer.Ordinal);

        // Relative paths already placed in staging; FillFromActiveAsync copies only the index
        // paths missing from it.
        var written = new HashSet<string>(StringComparer.Ordinal);
        // Temp files are numbered in the partial directory, outside staging, so they never end up
        // in the slot; ClearWorkArea deletes leftovers.
        var tempCounter = 0;

        // Async file stream; PackageReader gets one callback for the package description and one
        // for each entry with its data stream.
        await using (var stream = new FileStream(packageFile, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, useAsync: true))
        {
            await PackageReader.ReadAsync(stream, description =>
            {
                // Kind, version, fromVersion and index hash must all match exactly; e.g. a full
                // package must name a null fromVersion, which equals the null in its PackageRef.
                if (description.Kind != pkg.Kind)
                {
                    throw new PackageContentException($"package.json nennt kind {description.Kind}, erwartet {pkg.Kind}.");
                }
                if (!string.Equals(description.Version, manifest.Version, StringComparison.Ordinal))
                {
                    throw new PackageContentException($"package.json nennt Version {description.Version}, erwartet {manifest.Version}.");
                }
                if (!string.Equals(description.FromVersion, pkg.FromVersion, StringComparison.Ordinal))
                {
                    throw new PackageContentException(
                        $"package.json nennt fromVersion {description.FromVersion ?? "null"}, erwartet {pkg.FromVersion ?? "null"}.");
                }
                if (!string.Equals(description.IndexSha256, manifest.Index.Sha256, StringComparison.Ordinal))
                {
                    throw new PackageContentException("package.json nennt einen anderen Index als das Manifest.");
                }
                // Each file or patch entry must produce a hash the index holds; other entry kinds
                // give null and are not checked here.
                foreach (var item in description.Entries)
                {
                    var hash = item.Kind switch
                    {
                        PackageEntryKind.File => item.Sha256,
                        PackageEntryKind.Patch => item.To,
                        _ => null,
                    };
                    if (hash is not null && !pathsByHash.ContainsKey(hash))
                    {
                        throw new PackageContentException("Eintrag " + item.Name + " gehört zu keinem Pfad des Index.");
                    }
                }
                return Task.CompletedTask;
            }, async (entry, data) =>
            {
                switch (entry.Kind)
                {
                    case PackageEntryKind.Index:
                    {
                        // Der Index im Paket muss byteweise dem signierten Index entsprechen.
                        if (entry.Size != manifest.Index.Size)
                        {
                            throw new PackageContentException($"Index im Paket hat {entry.Size} Bytes, erwartet {manifest.Index.Size}.");
                        }
                        // The index entry is read whole and compared byte for byte with the signed
                        // index bytes.
                        var bytes = new byte[entry.Size];
                        await data.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
                        if (!bytes.AsSpan().SequenceEqual(indexBytes))
                        {
                            throw new PackageContentException("Index im Paket weicht vom signierten Index ab.");
                        }

                        break;
                    }
                    case PackageEntryKind.File:
                    {
                        // The size expected for this hash comes from the index; a mismatch fails
                        // before anything is written.
                        var expectedSize = sizeByHash[entry.Sha256!];
                        if (entry.Size != expectedSize)
                        {
                            throw new PackageContentException($"Objekt {entry.Sha256![..12]}… hat {entry.Size} Bytes, erwartet {expectedSize}.");
                        }
                        // Each object gets its own temp file number, so two objects in one package
                        // never share a temp file.
                        var temp = Path.Combine(workDir, TempFilePrefix + (tempCounter++));
                        // Hash is computed while copying, so the object is read only once.
                        var sha = await CopyHashingAsync(data, temp, ct).ConfigureAwait(false);
                        if (sha != entry.Sha256)
                        {
                            throw new PackageContentException($"Objekt {entry.Sha256![..12]}… hat den Inhalt {sha[..12]}….");
                        }
                        // One object fills every index path with that hash, and each of them is
                        // marked as written.
                        Place(temp, pathsByHash[entry.Sha256!], staging, written);
                        // Progress is credited once per placed copy.
                        _progress?.Advance(expectedSize * pathsByHash[entry.Sha256!].Count);
                        break;
                    }
                    case PackageEntryKind.Patch:
                    {
                        // A full package must hold complete files only; a patch needs a jump
                        // source.
                        if (jump is null)
                        {
                            throw new PackageContentException("Patch in einem Vollpaket.");
                        }
                        // The temp number is taken and incremented here, so a patch's output never
                        // reuses an object's temp name.
                        ApplyPatch(entry, data, jump, workDir, tempCounter++, sizeByHash[entry.To!], pathsByHash[entry.To!], staging, written);
                        break;
                    }
                }
            }, ct).ConfigureAwait(false);
        }

        // Only a jump build fills the paths the package left out from the active slot.
        if (jump is not null)
        {
            await FillFromActiveAsync(index, jump, staging, written, ct).ConfigureAwait(false);
        }
    }

    private void ApplyPatch(
        PackageEntry entry, Stream delta, JumpSource jump,
        string workDir, int tempIndex, long targetSize, List<string> targets, string staging, HashSet<string> written)
    {
        var from = entry.From!;
        var to = entry.To!;
        // Picks the first active index path with the source hash; if none exists the default key
        // is null and the patch fails as content.
        var source = jump.Index.Files.FirstOrDefault(f => f.Value.Sha256 == from).Key
            ?? throw new PackageContentException($"Patch-Quelle {from[..12]}… gibt es im aktiven Slot {jump.Version} nicht.");
        var sourcePath = Path.Combine(jump.Dir, source);
        var temp = Path.Combine(workDir, TempFilePrefix + tempIndex);

        try
        {
            // The source file is hashed before patching, so a changed active slot is caught and
            // reported as a deviation of that slot.
            using var src = OpenShared(sourcePath);
            var (gotSize, gotSha) = HashStream(src);
            if (gotSha != from)
            {
                Report(jump.Version, [new SlotDeviation(source, from, gotSha, source + ": Hash weicht ab (Patch-Quelle)")]);
                throw new PackageContentException(
                    $"Patch-Quelle {source} im aktiven Slot ist verändert (erwartet {from[..12]}…, ist {gotSha[..12]}…, {gotSize} Bytes).");
            }
            // Rewinds after hashing, so the delta is applied to the same stream from its start.
            src.Position = 0;
            using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize);
            // The delta is applied to the source and written to the temp file, with the expected
            // size passed along.
            RsyncDeltaApplier.Apply(delta, src, output, targetSize);
        }
        catch (FileNotFoundException)
        {
            // A missing source file is a content failure of the jump, which triggers the full
            // package fallback.
            throw new PackageContentException($"Patch-Quelle {source} fehlt im aktiven Slot {jump.Version}.");
        }
        catch (DirectoryNotFoundException)
        {
            // A missing source directory is handled the same way as a missing file.
            throw new PackageContentException($"Patch-Quelle {source} fehlt im aktiven Slot {jump.Version}.");
        }

        // The patch result is hashed again; wrong size or hash fails the jump.
        var (gotSizeOut, gotShaOut) = HashFile(temp);
        if (gotSizeOut != targetSize || gotShaOut != to)
        {
            throw new PackageContentException(
                $"Patch {from[..12]}… → {to[..12]}… ergibt {gotShaOut[..12]}… ({gotSizeOut} Bytes) statt des Ziels.");
        }
        // The verified result fills every target path for this hash.
        Place(temp, targets, staging, written);
        _progress?.Advance(gotSizeOut * targets.Count);
    }

    /// <summary>Übernimmt alle Indexpfade, die das Sprungpaket nicht geliefert hat, aus dem aktiven Slot (Hash geprüft).</summary>
    private async Task FillFromActiveAsync(
        SlotManifest index, JumpSource jump, string staging, HashSet<string> written, CancellationToken ct)
    {
        // Maps each hash in the active slot to all of its paths, so any copy with the right
        // content can serve.
        var activeByHash = jump.Index.Files.GroupBy(f => f.Value.Sha256, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(f => f.Key).ToList(), StringComparer.Ordinal);

        // Every index path not delivered by the package must come from the active slot.
        foreach (var (rel, file) in index.Files)
        {
            if (written.Contains(rel))
            {
                continue;
            }
            // A hash absent from the active slot cannot be filled, so the jump fails and the full
            // package follows.
            if (!activeByHash.TryGetValue(file.Sha256, out var candidates))
            {
                throw new PackageContentException($"{rel} fehlt im Sprungpaket und im aktiven Slot {jump.Version}.");
            }
            var target = TargetPath(staging, rel);
            string? lastProblem = null;
            // Candidates are tried in order until one copies with the right hash; each bad
            // candidate is reported and its copy deleted.
            foreach (var candidate in candidates)
            {
                var activePath = Path.Combine(jump.Dir, candidate);
                string actual;
                try
                {
                    // Only a missing file or directory is caught; other read errors rise to
                    // BuildFromPackageAsync as transport failures.
                    await using var source = OpenShared(activePath);
                    actual = await CopyHashingAsync(source, target, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                {
                    lastProblem = candidate + " fehlt";
                    Report(jump.Version, [new SlotDeviation(candidate, file.Sha256, "fehlt", candidate + ": fehlt")]);
                    continue;
                }
                // The hash is of the bytes actually written, so the staged copy is known to match
                // the index.
                if (actual == file.Sha256)
                {
                    written.Add(rel);
                    break;
                }
                lastProblem = candidate + " hat den Inhalt " + actual[..12] + "…";
                Report(jump.Version, [new SlotDeviation(candidate, file.Sha256, actual, candidate + ": Hash weicht ab")]);
                File.Delete(target);
            }
            // No candidate matched; the last problem seen goes into the failure reason.
            if (!written.Contains(rel))
            {
                throw new PackageContentException($"{rel} lässt sich nicht aus dem aktiven Slot übernehmen ({lastProblem}).");
            }
        }
    }

    /// <summary>Legt den Inhalt von <paramref name="temp"/> an alle Zielpfade; die Temp-Datei wird dabei verbraucht.</summary>
    private static void Place(string temp, List<string> targets, string staging, HashSet<string> written)
    {
        // Example with three targets: two copies, then a move for the last one, so the temp file
        // is used up and never left behind.
        for (var i = 0; i < targets.Count; i++)
        {
            var rel = targets[i];
            var path = TargetPath(staging, rel);
            if (i == targets.Count - 1)
            {
                File.Move(temp, path, overwrite: true);
            }
            else
            {
                File.Copy(temp, path, overwrite: true);
            }
            written.Add(rel);
        }
    }

    /// <summary>Indexpfade dürfen den Staging-Verzeichnisbaum nie verlassen (§9.3 Schritt 5).</summary>
    private static string TargetPath(string staging, string rel)
    {
        // The trailing separator makes a sibling folder whose name merely starts with the staging
        // name fail the prefix test.
        var stagingRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(staging, rel));
        // A relative path that resolves outside staging, e.g. one made of "../x", is rejected as
        // content.
        if (!path.StartsWith(stagingRoot, StringComparison.Ordinal))
        {
            throw new PackageContentException($"Index-Pfad {rel} liegt außerhalb des Slots.");
        }
        // Parent folders are created, so Place and the fill step can write nested paths directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    // --- Platz- und Aufräumregeln ---

    /// <summary>Der freie Platz auf dem Laufwerk der Versionen muss Paket, ausgepackten Slot, die Größe des
    /// MongoDB-Datenverzeichnisses und die Reserve decken (§10.1 Schritt 5).</summary>
    private bool HasEnoughSpace(long packageSize, SlotManifest index, out long required, out long available)
    {
        // The unpacked size counts every index path, duplicates included.
        var unpack = index.Files.Values.Sum(f => f.Size);
        // The whole size of the data directory is added in full, even when it does not exist yet
        // (then zero).
        var reuse = GetDirectorySizeOrZero(_paths.DataMongoDir);
        try
        {
            // Example: package 100, unpacked 300, data 500 and reserve 50 bytes require 950; an
            // overflow sets the requirement to long.MaxValue.
            required = checked(packageSize + unpack + reuse + _options.SpaceReserveBytes);
        }
        catch (OverflowException)
        {
            required = long.MaxValue;
        }

        // Created first so the drive root can be resolved on a fresh install.
        Directory.CreateDirectory(_paths.VersionsDir);
        // Free space is read for the drive that holds the versions directory.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_paths.VersionsDir))!);
        available = drive.AvailableFreeSpace;
        return available >= required;
    }

    private static long GetDirectorySizeOrZero(string dir)
    {
        // Sums the length of every file in the tree.
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
            : 0L;
    }

    private void TryWriteStat(string slotDir, SlotManifest index)
    {
        try
        {
            // The stat file is named after the index's version, not the folder name.
            SlotStatRecord.Capture(slotDir, index).Write(_paths.SlotStatFile(index.Version));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing stat only costs a full hash on the next quick check, so write errors are
            // logged and ignored.
            Log($"slot-stat für {index.Version} konnte nicht geschrieben werden ({ex.Message}).");
        }
    }

    /// <summary>Inhalt aufräumen, der den Neubau durcheinanderbringen könnte: ein alter Arbeitsbereich <c>slot\</c> und
    /// verbliebene Temp-Dateien. Paket-Dateien und Sprung-Merker bleiben liegen.</summary>
    private void ClearWorkArea(string partialDir, string staging)
    {
        // An old staging tree would mix with the new unpack, so it is removed first.
        if (Directory.Exists(staging))
        {
            DeleteDirectory(staging);
        }
        // Only top-level files are examined; everything except package files and jump markers is
        // deleted.
        foreach (var file in Directory.EnumerateFiles(partialDir))
        {
            var name = Path.GetFileName(file);
            if (!IsPackageFile(name) && !IsJumpMarker(name))
            {
                // package.json, entry-N, von einem alten Lauf verbliebene Datei
                File.Delete(file);
            }
        }
    }

    private static bool IsJumpMarker(string name)
    {
        // Both failure markers and transport counters count as jump markers.
        return name.StartsWith(JumpFailedPrefix, StringComparison.Ordinal)
            || name.StartsWith(JumpTransportPrefix, StringComparison.Ordinal);
    }

    /// <summary>Zählt eine Server-Ablehnung des Sprungpakets. Ab <see cref="JumpTransportFailureLimit"/> Zyklen in Folge
    /// wird der Merker des §7.3-Jump-Fehlers angelegt, danach gilt das Vollpaket.</summary>
    private void CountJumpTransportFailure(string partialDir, string version, string sha256)
    {
        // The counter is kept per jump hash, so a new jump package starts at zero.
        var file = Path.Combine(partialDir, JumpTransportFileName(sha256));
        var count = 0;
        try
        {
            if (File.Exists(file))
            {
                // An unparsable counter leaves count at 0, as TryParse does on failure.
                int.TryParse(File.ReadAllText(file).Trim(), out count);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ein unlesbarer Zähler zählt als 0.
        }

        // Example with limit 2: the first rejection writes 1; the second reaches 2, writes the
        // failure marker and deletes the counter.
        count++;
        Directory.CreateDirectory(partialDir);
        // From then on the start of EnsureSlotCoreAsync finds the marker and goes straight to the
        // full package.
        if (count >= JumpTransportFailureLimit)
        {
            AtomicFile.WriteAllText(
                Path.Combine(partialDir, JumpFailedFileName(sha256)),
                DateTime.UtcNow.ToString("O"));
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            Log($"Sprungpaket für {version} wurde {count} Zyklen in Folge vom Server abgewiesen (nicht ladbar) — ab dem nächsten Zyklus Vollpaket.");
            return;
        }

        // Invariant culture keeps the number readable for the parse above on any system.
        AtomicFile.WriteAllText(file, count.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static void ResetJumpTransportFailures(string partialDir, string sha256)
    {
        // Called whenever the jump package made progress or fully arrived, so only consecutive
        // rejections are counted.
        var file = Path.Combine(partialDir, JumpTransportFileName(sha256));
        if (File.Exists(file))
        {
            File.Delete(file);
        }
    }

    private static bool IsPackageFile(string name)
    {
        // Both ends must match; other files with only one of them count as leftovers.
        return name.StartsWith(PackageFilePrefix, StringComparison.Ordinal)
            && name.EndsWith(PackageFileSuffix, StringComparison.Ordinal);
    }

    /// <summary>Entfernt Pakete und Sprung-Merker der Aufbauzone, die nicht zum aktuellen Angebot gehören.</summary>
    private void CleanStaleFiles(string partialDir, string fullSha, string? jumpSha)
    {
        // Nothing to prune before the first build of this version.
        if (!Directory.Exists(partialDir))
        {
            return;
        }
        foreach (var file in Directory.EnumerateFiles(partialDir))
        {
            var name = Path.GetFileName(file);
            // Packages are kept only for the offered full or jump hash, and markers only for the
            // offered jump hash; other files are left for ClearWorkArea.
            var keep = IsPackageFile(name)
                ? name == PackageFileName(fullSha) || (jumpSha is not null && name == PackageFileName(jumpSha))
                : !IsJumpMarker(name) || (jumpSha is not null
                    && (name == JumpFailedFileName(jumpSha) || name == JumpTransportFileName(jumpSha)));
            if (!keep)
            {
                Log($"Veraltete Datei {name} in {partialDir} wird verworfen (gehört nicht zum aktuellen Angebot).");
                File.Delete(file);
            }
        }
    }

    private void DiscardAfterContentFailure(PackageRef pkg, string partialDir, string packageFile)
    {
        // A broken full package takes the whole partial directory with it, so the next attempt
        // starts from nothing.
        if (pkg.Kind != PackageKind.Jump)
        {
            DeleteDirectory(partialDir);
            return;
        }
        // Sprungpaket: Paket und Arbeitsbereich verwerfen und den Merker setzen — der nächste Zyklus nimmt das Vollpaket.
        if (File.Exists(packageFile))
        {
            // For a jump only the package and staging go; the marker written below keeps later
            // calls off this jump hash.
            File.Delete(packageFile);
        }
        var staging = Path.Combine(partialDir, StagingDirName);
        if (Directory.Exists(staging))
        {
            DeleteDirectory(staging);
        }
        // Written after the cleanup; CleanStaleFiles keeps it as long as the offer names the same
        // jump hash.
        AtomicFile.WriteAllText(Path.Combine(partialDir, JumpFailedFileName(pkg.Sha256)), DateTime.UtcNow.ToString("O"));
    }

    private void DeleteDirectory(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }
        try
        {
            // Retries and then only logs, so a locked folder never aborts the slot decision.
            FileOps.WithRetries(() => Directory.Delete(dir, recursive: true), _log);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log($"Aufräumen von {dir} fehlgeschlagen: {ex.Message} (wird später erneut versucht).");
        }
    }

    /// <summary>Abweichungen an den Aufrufer melden — Fehler im Meldeweg dürfen die Slot-Entscheidung nicht stören.</summary>
    private void Report(string slot, IReadOnlyList<SlotDeviation> deviations)
    {
        // Nothing is reported for an empty list or when no receiver was given.
        if (deviations.Count == 0 || _onDeviations is null)
        {
            return;
        }
        try
        {
            // Any exception from the receiver is caught and logged only.
            _onDeviations(slot, deviations);
        }
        catch (Exception ex)
        {
            Log("Meldung der Slot-Abweichungen fehlgeschlagen: " + ex.Message + ".");
        }
    }

    /// <summary>
    /// Example: seven deviations give the first five messages followed by "; …".
    /// </summary>
    private static string Summary(IReadOnlyList<SlotDeviation> deviations) =>
        string.Join("; ", deviations.Take(5).Select(d => d.Message)) + (deviations.Count > 5 ? "; …" : "");

    /// <summary>Öffnet eine Datei lesend und lässt anderen Prozessen Lesen, Schreiben und Löschen.</summary>
    private static FileStream OpenShared(string path)
    {
        // Write and delete sharing let files still in use by other processes be read for hashing
        // and copying.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: CopyBufferSize);
    }

    /// <summary>
    /// Lowercase hex, the same form HashStream and CopyHashingAsync produce.
    /// </summary>
    private static string Sha256Hex(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static (long Size, string Sha256) HashFile(string path, Action<long>? onBytes = null)
    {
        // Hashes from the start of a freshly opened file.
        using var stream = OpenShared(path);
        return HashStream(stream, onBytes);
    }

    private static (long Size, string Sha256) HashStream(Stream stream, Action<long>? onBytes = null)
    {
        // Reads from the stream's current position to its end, so ApplyPatch has to rewind
        // afterwards.
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[CopyBufferSize];
        long total = 0;
        int n;
        while ((n = stream.Read(buffer)) > 0)
        {
            hasher.AppendData(buffer, 0, n);
            total += n;
            // Reports each chunk so the verify phase can move the progress display.
            onBytes?.Invoke(n);
        }
        return (total, Convert.ToHexStringLower(hasher.GetHashAndReset()));
    }

    private static async Task<string> CopyHashingAsync(Stream source, string targetPath, CancellationToken ct)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // FileMode.Create truncates an existing target, so a retried candidate starts from an
        // empty file.
        await using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: CopyBufferSize, useAsync: true);
        var buffer = new byte[CopyBufferSize];
        int n;
        while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            hasher.AppendData(buffer, 0, n);
            await target.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
        }
        // The hash covers exactly the bytes written to the target.
        return Convert.ToHexStringLower(hasher.GetHashAndReset());
    }

    /// <summary>
    /// Internal result of one package build; EnsureSlotCoreAsync turns it into a DownloadOutcome.
    /// </summary>
    private enum BuildResult
    {
        Ready,
        NoSpace,
        Transport,
        TransferStatusFailed,
        /// <summary>
        /// The only result that lets a jump build fall back to the full package.
        /// </summary>
        Content,
    }

    /// <summary>
    /// Result of comparing a slot directory with the active slot.
    /// </summary>
    private enum ActiveState
    {
        Active,
        NotActive,
        /// <summary>
        /// Set when neither the junction nor launcher.json names an active slot; such a slot is
        /// never replaced.
        /// </summary>
        Unknown,
    }

    /// <summary>
    /// The active slot used as the source of patches and fill-ins for a jump build.
    /// </summary>
    private sealed record JumpSource(string Version, string Dir, SlotManifest Index);

    /// <summary>
    /// Describes the package to load; FromVersion is null for a full package.
    /// </summary>
    private sealed record PackageRef(PackageKind Kind, string Url, string Sha256, long Size, string? FromVersion)
    {
        /// <summary>
        /// Example: a jump from 1.2.0 to 1.3.0 gives "Sprungpaket 1.2.0 → 1.3.0".
        /// </summary>
        public string Label(string version) =>
            Kind != PackageKind.Jump ? "Vollpaket " + version : "Sprungpaket " + FromVersion + " → " + version;
    }

    /// <summary>Inhaltsfehler des Pakets (Archiv, Index, Pfad, Patch).</summary>
    private sealed class PackageContentException(string message) : Exception(message);
}
