/*
 * Runs a repair pass over an installation in a fixed order: launcher bootstrap config, the current
 * junction, the launcher binaries from the active slot, the VC++ runtime, service registrations,
 * ACLs and a license check. Each area is wrapped so that an unexpected exception becomes an
 * unrepairable finding instead of aborting the run. Junction repair yields the slot directory that
 * the launcher-binary check needs, so that order matters. All areas append to one findings list
 * and share one unrepaired flag, which turns the exit code from 0 into 1. Constructor seams let
 * tests replace the junction switch and the product-version read.
 */
using System.Security.Cryptography;

using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Processes;
using Evralin.Runtime.Common.Slots;
using Evralin.Runtime.Common.Versions;

using ObbeNia.Core.License;
using ObbeNia.Core.Steps;

namespace ObbeNia.Core.Repair;

/// <summary>
/// Die Repair-Engine `EvralinServerSetup.exe repair` (§16). Stellt fehlende Artefakte aus
/// dem aktiven Slot wieder her, bekannte Defekte der Junction; berührt keine
/// Nutzdaten. Nichts landet stillschweigend überschrieben: jeder sonst nötige
/// Eingriff wird protokolliert (§16) und in der Exit-Code-Bilanz als „unrepariert"
/// (Exit 1) gewertet.
/// </summary>
public sealed class RepairEngine
{
    private readonly SetupContext _ctx;
    /// <summary>
    /// Maps an executable path to its product version string, or null; InstalledVersion catches
    /// anything it throws.
    /// </summary>
    private readonly Func<string, string?> _readProductVersion;
    /// <summary>
    /// Called with the junction path first and the target slot directory second.
    /// </summary>
    private readonly Action<string, string> _pointJunction;

    /// <param name="pointJunction">Nur Tests: ersetzt den atomaren Junction-Wechsel.</param>
    /// <param name="readProductVersion">Nur Tests: ersetzt die ProductVersion-Abfrage.</param>
    public RepairEngine(
        SetupContext ctx,
        Action<string, string>? pointJunction = null,
        Func<string, string?>? readProductVersion = null)
    {
        _ctx = ctx;
        _readProductVersion = readProductVersion
            ?? (path => System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion);
        _pointJunction = pointJunction
            ?? ((junction, target) =>
            {
                // RepairJunction only calls this when current is defective, so off Windows the
                // exception surfaces through Step as an unrepairable Junction finding.
                if (!OperatingSystem.IsWindows())
                {
                    throw new PlatformNotSupportedException("Junction nur unter Windows; Tests injizieren den Seam.");
                }

                JunctionManager.PointTo(junction, target);
            });
    }

    /// <summary>
    /// Returns every finding and exit code 0 when each area was intact or repaired, or 1 when
    /// anything stayed unrepaired; OperationCanceledException is never caught here and ends the
    /// whole run.
    /// </summary>
    public async Task<(IReadOnlyList<RepairFinding> Findings, int ExitCode)> RunAsync(CancellationToken ct)
    {
        var findings = new List<RepairFinding>();
        bool unrepaired = false;

        // Step is the local function below; it closes over findings and unrepaired, so every area
        // reports into the same list and flag.
        Step("Bootstrap", () => RepairBootstrap(findings));

        // Stays null if the junction step throws or finds no usable slot; the launcher binaries
        // are then skipped with no finding of their own beyond the Junction one.
        string? slotDir = null;
        Step("Junction", () =>
        {
            var (dir, finding, offen) = RepairJunction();
            slotDir = dir;
            findings.Add(finding);
            // Uses |= so a later success can never clear an earlier failure.
            unrepaired |= offen;
        });

        // Launcher-Binaries aus dem aktiven Slot wiederherstellen (§8.6).
        if (slotDir is not null && AtomicFile.TryReadJson<SlotManifest>(Path.Combine(slotDir, "slot.json"), out var slot))
        {
            // Each executable gets its own Step, so an exception on the first one still lets the
            // second be checked.
            foreach (string exe in new[] { "EvralinLauncher.exe", "EvralinSeed.exe" })
            {
                Step("Launcher-Binary", () => findings.Add(RepairLauncherBinary(slotDir, slot, exe, ref unrepaired)));
            }
        }
        else if (slotDir is not null)
        {
            // A slot directory is known but its manifest cannot be read, so neither binary can be
            // compared.
            unrepaired = true;
            findings.Add(new RepairFinding("Launcher-Binary", $"slot.json in \"{slotDir}\" fehlt oder ist unlesbar — Launcher-Binaries ungeprüft, unreparierbar."));
        }

        // VC++-Runtime (§7.5): fehlt oder ist zu alt, aus dem Setup installieren;
        // keine Abhängigkeit gehört in den Slot (§3).
        if (_ctx.VcRuntime is not null)
        {
            // Not run through Step because the repair is async; this catch mirrors Step so
            // failures are recorded the same way.
            try
            {
                (var finding, bool offen) = await RepairVcRuntime(ct);
                findings.Add(finding);
                unrepaired |= offen;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                unrepaired = true;
                findings.Add(new RepairFinding("VC++-Runtime", $"UNREPARIERBAR: unerwarteter Fehler ({ex.GetType().Name}): {ex.Message}"));
                _ctx.Log($"Reparatur, Bereich VC++-Runtime: {ex}");
            }
        }

        // Dienste nachregistrieren (§16), sofern sie fehlen.
        foreach (var def in new[] { ServiceDefinitions.DbSeed(_ctx.Inputs.InstallRoot), ServiceDefinitions.AppSeed(_ctx.Inputs.InstallRoot), ServiceDefinitions.Launcher(_ctx.Inputs.InstallRoot) })
        {
            // Install is only called for names that do not exist yet; existing registrations are
            // left as they are.
            Step("Dienste", () =>
            {
                if (_ctx.Services.Exists(def.Name))
                {
                    findings.Add(new RepairFinding("Dienste", $"\"{def.Name}\" ist registriert."));
                }
                else
                {
                    _ctx.Services.Install(def);
                    findings.Add(new RepairFinding("Dienste", $"\"{def.Name}\" fehlte — nachregistriert.", Repariert: true));
                }
            });
        }

        // ACLs streng neu anwenden (§16) — §10.2 ist idempotent.
        Step("ACLs", () =>
        {
            // Applied on every run and always reported as repaired, so a normal run counts at
            // least this area as repaired.
            _ctx.Hardening.ApplyAcls(_ctx);
            findings.Add(new RepairFinding("ACLs", "§10.2-Matrix erneut angewandt.", Repariert: true));
        });

        // Lizenz: keine Löser-Ausführung; nur validieren und
        // den Aktivierungsnachweis melden — Neuaktivierung erfordert Neuinstallation.
        Step("Lizenz", () => findings.Add(CheckLicense()));

        // Counts findings, not areas: with a readable slot and a VC++ runtime configured, a run
        // yields 10 entries (1 bootstrap, 1 junction, 2 binaries, 1 runtime, 3 services, 1 ACLs, 1
        // license).
        _ctx.Log($"Reparatur abgeschlossen: {findings.Count} Bereiche geprüft, {findings.Count(f => f.Repariert)} repariert{(unrepaired ? ", UNREPARIERBARE Reste!" : "")}.");
        return (findings, unrepaired ? 1 : 0);

        // Catches everything except cancellation, marks the run unrepaired and logs the full
        // exception while the finding carries only the type and message.
        void Step(string name, Action schritt)
        {
            try
            {
                schritt();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                unrepaired = true;
                findings.Add(new RepairFinding(name, $"UNREPARIERBAR: unerwarteter Fehler ({ex.GetType().Name}): {ex.Message}"));
                _ctx.Log($"Reparatur, Bereich {name}: {ex}");
            }
        }
    }

    /// <summary>Prüft die VC++-Runtime (§7.5) und installiert sie aus dem Setup nach, falls sie fehlt oder zu alt ist. </summary>
    private async Task<(RepairFinding Finding, bool Offen)> RepairVcRuntime(CancellationToken ct)
    {
        // Checks first and reports the installed version if it is already satisfied; otherwise it
        // applies the step. Only SetupStepException becomes an unrepairable finding, and other
        // exceptions reach the catch in RunAsync. The caller has already checked that VcRuntime is
        // not null.
        var step = new VcRuntimeStep();
        if (await step.CheckAsync(_ctx, ct) == StepStatus.Satisfied)
        {
            return (new RepairFinding("VC++-Runtime", $"Microsoft Visual C++ Runtime (x64) {_ctx.VcRuntime!.InstalledVersion()} ist installiert."), false);
        }

        try
        {
            await step.ApplyAsync(_ctx, ct);
            return (new RepairFinding(
                "VC++-Runtime",
                $"Microsoft Visual C++ Runtime (x64) fehlte oder war zu alt — {_ctx.VcRuntime!.InstalledVersion()} "
                + "aus dem Setup installiert.", Repariert: true), false);
        }
        catch (SetupStepException ex)
        {
            return (new RepairFinding("VC++-Runtime", "UNREPARIERBAR: " + ex.Message), true);
        }
    }

    /// <summary>
    /// Accepts the junction only if its final target contains slot.json. Otherwise it falls back to
    /// launcher.json's activeSlot, which needs a non-empty name and an existing directory but is
    /// not checked for slot.json here. A missing manifest then shows up in RunAsync's
    /// launcher-binary branch.
    /// </summary>
    private (string? slotDir, RepairFinding finding, bool unrepariert) RepairJunction()
    {
        string? resolve = TryResolve(_ctx.Paths.CurrentJunction);
        if (resolve is not null && File.Exists(Path.Combine(resolve, "slot.json")))
        {
            return (resolve, new RepairFinding("Junction", $"current zeigt auf \"{resolve}\"."), false);
        }

        // §16: "current defekt" → auf den in launcher.json#activeSlot bekannten
        // Slot zurücksetzen.
        var state = AtomicFile.TryReadJson<LauncherState>(_ctx.Paths.LauncherStateFile, out var st)
            ? st
            : null;
        // An unreadable state file, a null activeSlot and an empty string all fall through to the
        // unrepairable result.
        string? slot = state?.ActiveSlot;
        if (slot is not null && slot.Length > 0 && Directory.Exists(_ctx.Paths.SlotDir(slot)))
        {
            // If re-pointing throws, nothing is returned and Step records the Junction area as
            // unrepairable.
            _pointJunction(_ctx.Paths.CurrentJunction, _ctx.Paths.SlotDir(slot));
            return (_ctx.Paths.SlotDir(slot), new RepairFinding("Junction", $"current war defekt — auf activeSlot {slot} zurückgesetzt.", Repariert: true), false);
        }

        return (null, new RepairFinding("Junction", "current ist defekt und launcher.json/Slot fehlen — UNREPARIERBAR: bitte neu installieren (ein Reparaturlauf stellt keine fehlenden Slots wieder her).", false), true);
    }

    /// <summary>
    /// Checks in order: is the manifest entry present, does the installed hash match, is the
    /// launcher version tolerable, is there a source in the slot, and does the copy succeed. The
    /// ref flag is only ever set to true, never reset.
    /// </summary>
    private RepairFinding RepairLauncherBinary(string slotDir, SlotManifest slot, string exeName, ref bool unrepaired)
    {
        string logical = $"launcher/{exeName}";
        // A missing Files map, a missing entry and an empty hash are all treated as a packaging
        // error; the logical key uses forward slashes.
        if (slot.Files?.TryGetValue(logical, out var sf) != true || sf?.Sha256 is not { Length: > 0 } sourceHash)
        {
            unrepaired = true;
            return new RepairFinding("Launcher-Binary", $"slot.json kennt \"{logical}\" nicht — Paketierungsfehler, unreparierbar.");
        }

        string installed = Path.Combine(_ctx.Inputs.InstallRoot, "launcher", exeName);
        // Compared case-insensitively because HashOf yields lowercase hex while the manifest's
        // case is not enforced.
        if (File.Exists(installed) && HashOf(installed).Equals(sf.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new RepairFinding("Launcher-Binary", $"\"{exeName}\" stimmt mit dem aktiven Slot überein.");
        }

        // §8.6-Toleranz: Der Updater tauscht launcher/EvralinLauncher.exe
        // erst bei launcherVersion-Anhebung mit. Ist die installierte Version
        // mindestens die launcherVersion des aktiven Slots, liegt kein Defekt vor.
        if (exeName == "EvralinLauncher.exe" && File.Exists(installed)
            && InstalledVersion(installed) is { } version
            && EvralinVersion.TryParse(slot.LauncherVersion, out var expected)
            && version.CompareTo(expected) >= 0)
        {
            return new RepairFinding(
                "Launcher-Binary",
                $"\"{exeName}\" hat Version {version} wie der aktive Slot ({expected}), stammt aber aus einem anderen Build — "
                + "in Ordnung: der Updater tauscht den Launcher erst bei einer höheren launcherVersion (§8.6).");
        }

        string source = Path.Combine(slotDir, "launcher", exeName);
        if (!File.Exists(source))
        {
            unrepaired = true;
            return new RepairFinding("Launcher-Binary", $"\"{exeName}\" fehlt auch im Slot — unreparierbar.");
        }

        // Eine laufende Datei lässt sich nicht ersetzen; das wird als unrepariert
        // gemeldet, statt den ganzen Lauf abzubrechen.
        try
        {
            // Only IOException and UnauthorizedAccessException that survive the retries are
            // handled here; any other exception goes to Step.
            FileOps.WithRetries(() => File.Copy(source, installed, overwrite: true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            unrepaired = true;
            // Names the services that keep this particular executable running, so the message
            // tells the user which one to stop.
            string dienste = exeName == "EvralinLauncher.exe" ? "„Evralin Server“ (EvralinLauncher)" : "„evralin-db“ und „evralin-app“";
            return new RepairFinding(
                "Launcher-Binary",
                $"\"{exeName}\" weicht vom aktiven Slot ab, lässt sich aber nicht ersetzen ({ex.Message}) — meist läuft "
                + $"der Dienst {dienste}. Dienst stoppen, „EvralinServerSetup.exe repair“ erneut ausführen, Dienst wieder starten.");
        }

        return new RepairFinding("Launcher-Binary", $"\"{exeName}\" fehlte oder wich ab — aus dem aktiven Slot wiederhergestellt (§8.6).", Repariert: true);
    }

    /// <summary>
    /// Any failure while reading or parsing yields null, which simply disables the version
    /// tolerance.
    /// </summary>
    private EvralinVersion? InstalledVersion(string exe)
    {
        try
        {
            return EvralinVersion.TryParse(_readProductVersion(exe), out var v) ? v : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Never sets unrepaired, so a missing or invalid activation only produces a message and leaves
    /// the exit code unchanged. LicenseStore is assumed to be set.
    /// </summary>
    private RepairFinding CheckLicense()
    {
        var stored = _ctx.LicenseStore!.Read();
        if (stored is null)
        {
            return new RepairFinding("Lizenz", "Kein Aktivierungsnachweis in der Registry — bei Bedarf neu installieren.");
        }

        string? hardware = _ctx.Machine.GetMachineGuid();
        // A null machine GUID makes the token invalid without calling the validator.
        bool valid = hardware is not null
            && LicenseTokenValidator.IsValid(stored.ActivationToken, hardware, stored.LicenseKey, _ctx.LicenseKeys, _ctx.Log);
        return new RepairFinding("Lizenz", valid ? "Aktivierungsnachweis ist gültig (offline geprüft)." : "WARNUNG: Aktivierungsnachweis ungültig — Neuaktivierung nur über eine Neuinstallation.");
    }

    private static string? TryResolve(string junction)
    {
        try
        {
            // Follows the whole link chain; a path that is not a link or cannot be resolved gives
            // null, which RepairJunction treats as defective.
            return Directory.ResolveLinkTarget(junction, returnFinalTarget: true)?.FullName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex of the SHA-256 of the whole file, matching the comparison in
        // RepairLauncherBinary.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private void RepairBootstrap(List<RepairFinding> findings)
    {
        string bootstrapFile = Path.Combine(_ctx.Inputs.InstallRoot, "launcher", "launcher-config.json");
        // Valid only if the file parses, has schema 1 and has rooted install and data roots; the
        // roots are not compared with the current inputs, so a valid file pointing elsewhere is
        // kept.
        if (AtomicFile.TryReadJson<LauncherBootstrap>(bootstrapFile, out var bootstrap)
            && bootstrap.SchemaVersion == 1 && Path.IsPathRooted(bootstrap.InstallRoot) && Path.IsPathRooted(bootstrap.DataRoot))
        {
            findings.Add(new RepairFinding("Bootstrap", "launcher-config.json ist intakt."));
            return;
        }

        // Creates the launcher directory so the write also works when the whole folder is gone.
        Directory.CreateDirectory(Path.GetDirectoryName(bootstrapFile)!);
        AtomicFile.WriteJson(bootstrapFile, new LauncherBootstrap(1, _ctx.Inputs.InstallRoot, _ctx.Inputs.DataRoot));
        findings.Add(new RepairFinding("Bootstrap", "launcher-config.json fehlte/war defekt — neu geschrieben.", Repariert: true));
    }
}
