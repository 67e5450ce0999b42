/*
 * Decides whether the launcher shipped in a new update slot should be staged next to the installed
 * launcher. If so, it copies that launcher beside the installed executable under a ".new" suffix,
 * together with a ".sha256" file holding the hash listed in the slot manifest. StageIfNewer reads
 * the installed product version through an injectable reader and parses both that version and the
 * manifest's launcher version. It proceeds only when the slot version is strictly greater, the
 * manifest carries a hash and the slot file exists. Each rejected or failed step logs and returns
 * false, so the caller can try again on its next cycle. The installed executable itself is never
 * written.
 */
using System;
using System.IO;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Versions;

namespace Updater;

/// <summary>
/// Hält den installierten Launcher (<c>InstallRoot/launcher/EvralinLauncher.exe</c>)
/// mit der im Slot vormontierten, aktuelleren Fassung synchron: ist die Slot-Fassung
/// strikt neuer, wird sie als <c>.new</c> samt <c>.sha256</c>-Sidecar bereitgestellt.
/// </summary>
public sealed class LauncherStager
{
    private const string ExeName = "EvralinLauncher.exe";
    /// <summary>
    /// Key looked up in the manifest's Files dictionary, always with a forward slash; the on-disk
    /// source path is built separately with Path.Combine.
    /// </summary>
    private const string SlotExeRelPath = "launcher/EvralinLauncher.exe";
    private readonly UpdaterPaths _paths;
    private readonly Action<string> _log;

    /// <summary>
    /// Stellt <c>InstallRoot/launcher/EvralinLauncher.exe.new</c> (+ Sidecar) bereit und
    /// liefert <c>true</c>, wenn der Slot-Launcher strikt neuer als der installierte
    /// ist und seinen Hash in der slot.json trägt.
    /// </summary>
    public bool StageIfNewer(string newSlotDir, SlotManifest newSlot)
    {
        var target = Path.Combine(_paths.LauncherDir, ExeName);
        string? productVersion;
        try
        {
            // The reader can either throw or return null; the two outcomes are handled separately
            // below, and both end without staging.
            productVersion = _readProductVersion(target);
        }
        catch (Exception ex)
        {
            // Ein Lesefehler (z. B. Race mit dem Launcher-Swap) kippt den Zyklus nicht;
            // der Launcher bleibt unangetastet, der nächste Zyklus liest erneut.
            _log($"LauncherStager: Lesen der installierten Produktversion von {target} "
                + $"fehlgeschlagen ({ex.GetType().Name}: {ex.Message}) — evtl. §8.6-Race mit dem "
                + "Launcher-Swap oder ein kaputtes PE — kein Staging, nächster Zyklus liest erneut.");
            return false;
        }

        if (productVersion is null)
        {
            _log($"LauncherStager: installierte Produktversion von {target} nicht lesbar "
                + "— kein Staging (§13.6 heilt das, nicht der Updater).");
            return false;
        }

        if (!EvralinVersion.TryParse(productVersion, out var installed))
        {
            _log($"LauncherStager: installierte Produktversion '{productVersion}' von {target} "
                + "nicht parsebar — kein Staging.");
            return false;
        }

        if (!EvralinVersion.TryParse(newSlot.LauncherVersion, out var slot))
        {
            _log($"LauncherStager: slot.json-launcherVersion '{newSlot.LauncherVersion}' "
                + "nicht parsebar — kein Staging.");
            return false;
        }

        // Only a strictly positive comparison continues: equal versions give 0 and a downgrade
        // gives a negative value, and both return false.
        if (slot.CompareTo(installed) <= 0)
        {
            _log($"LauncherStager: Slot-Launcherversion {slot} ist nicht neuer als "
                 + $"installierte {installed} — kein Staging.");
            return false;
        }

        // A null Files map, a missing entry, a null entry and a null or empty hash all count alike
        // as "no hash".
        if (newSlot.Files is null
            || !newSlot.Files.TryGetValue(SlotExeRelPath, out var entry)
            || string.IsNullOrEmpty(entry?.Sha256))
        {
            _log($"LauncherStager: slot.json enthält keinen Hash für {SlotExeRelPath} — kein Staging.");
            return false;
        }

        var expectedHash = entry.Sha256;
        var sourceExe = Path.Combine(newSlotDir, "launcher", ExeName);
        if (!File.Exists(sourceExe))
        {
            _log($"LauncherStager: {sourceExe} fehlt im Slot — kein Staging.");
            return false;
        }

        // For the default target this yields "EvralinLauncher.exe.new" and
        // "EvralinLauncher.exe.new.sha256" in LauncherDir.
        var newExe = target + ".new";
        var newSidecar = newExe + ".sha256";
        try
        {
            // The whole sequence runs inside the retry, so every attempt starts by removing
            // leftovers from an earlier one. A stale sidecar therefore never sits beside a fresh
            // copy, and the sidecar is written only after the copy succeeded. The hash written is
            // the manifest's value, not one computed from the copied bytes.
            FileOps.WithRetries(() =>
            {
                if (File.Exists(newExe)) File.Delete(newExe);
                if (File.Exists(newSidecar)) File.Delete(newSidecar);
                Directory.CreateDirectory(_paths.LauncherDir);
                File.Copy(sourceExe, newExe, overwrite: true);
                File.WriteAllText(newSidecar, expectedHash);
            }, log: _log);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here; other exception types leave this method.
            _log($"LauncherStager: Staging von {sourceExe} nach {newExe} fehlgeschlagen: "
                + $"{ex.Message} — nächster Zyklus versucht erneut.");
            return false;
        }

        _log($"LauncherStager: {ExeName} (Slot-Version {slot}) als {newExe} gestaged "
             + $"(installiert: {installed}).");
        return true;
    }

    /// <summary>
    /// Liest die Produktversion einer Datei; ohne eigene Funktion im Konstruktor
    /// über <c>FileVersionInfo</c>.
    /// </summary>
    private readonly Func<string, string?> _readProductVersion;

    public LauncherStager(UpdaterPaths paths, Action<string> log,
                          Func<string, string?>? readProductVersion = null)
    {
        _paths = paths;
        _log = log;
        // The default reader returns FileVersionInfo.ProductVersion, which is null when the file
        // has no version resource.
        _readProductVersion =
            readProductVersion ?? (p => System.Diagnostics.FileVersionInfo.GetVersionInfo(p).ProductVersion);
    }
}
