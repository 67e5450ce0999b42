/*
 * Removes an installation by working through the three services, the Start-menu shortcut, the
 * install directory and, optionally, the license proof. Each part runs inside Try, so a failure is
 * recorded as a remnant and the next part still runs. Only when no remnant is left is the "Apps &
 * Features" entry removed and 0 returned.
 */
using ObbeNia.Core.Steps;

namespace ObbeNia.Core.Uninstall;

/// <summary>
/// Deinstallation: die drei Dienste stoppen und löschen, das Installationsverzeichnis und die Startmenü-Verknüpfung entfernen
/// (gesperrte Dateien werden zum Löschen beim Neustart vorgemerkt), den Eintrag in „Apps &amp; Features“ nur, wenn nichts
/// übrig blieb, den Aktivierungsnachweis nur auf Wunsch. Das Datenverzeichnis bleibt. 0 = sauber, 1 = Reste.
/// </summary>
public sealed class UninstallEngine(SetupContext ctx)
{
    /// <summary>
    /// The work runs synchronously, and the task is already complete when it is returned.
    /// Cancellation is only checked before each service. An OperationCanceledException from any
    /// part passes through Try to the caller.
    /// </summary>
    public Task<int> RunAsync(bool purgeLicense, CancellationToken ct)
    {
        var remnants = new List<string>();
        // The services are handled in this order: launcher, app seed, DB seed.
        foreach (var name in new[] { ServiceDefinitions.LauncherName, ServiceDefinitions.AppSeedName, ServiceDefinitions.DbSeedName })
        {
            ct.ThrowIfCancellationRequested();
            Try($"Dienst {name}", () =>
            {
                // A service that does not exist counts as removed and adds no remnant.
                if (!ctx.Services.Exists(name)) return;
                ctx.Services.Stop(name, ctx.Options.LauncherStopTimeout);
                ctx.Services.Delete(name);
                ctx.Log($"Dienst {name} entfernt.");
            });
        }

        Try("Startmenü-Verknüpfung", () =>
        {
            // If no shortcut manager was given, this part does nothing.
            if (ctx.Shortcuts?.Exists(StatusShortcutStep.ShortcutName) == true) ctx.Shortcuts.Remove(StatusShortcutStep.ShortcutName);
        });
        Try("Installationsverzeichnis", () => RemoveTree(ctx.Inputs.InstallRoot, remnants));
        if (purgeLicense)
        {
            Try("Aktivierungsnachweis", () => { ctx.LicenseStore.Purge(); ctx.Log("Aktivierungsnachweis gelöscht."); });
        }

        // A path scheduled for deletion on reboot is not a remnant. So a run can return 0 even
        // though files stay until the next restart.
        if (remnants.Count > 0)
        {
            ctx.Log("Deinstallation mit Resten beendet — der Eintrag in „Apps & Features“ bleibt:\n - " + string.Join("\n - ", remnants));
            return Task.FromResult(1);
        }
        ctx.Services.RemoveUninstallEntry();
        ctx.Log($"Evralin Server entfernt; das Datenverzeichnis {ctx.Inputs.DataRoot} bleibt erhalten.");
        return Task.FromResult(0);

        // Try catches every exception except cancellation and adds it to the remnants as "what:
        // message".
        void Try(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { remnants.Add($"{what}: {ex.Message}"); }
        }
    }

    /// <summary>Löscht den Baum; was gesperrt ist, wird zum Löschen beim Neustart vorgemerkt, sonst ist es ein Rest.</summary>
    private void RemoveTree(string root, List<string> remnants)
    {
        // A missing root needs no work and leaves no remnant.
        if (!Directory.Exists(root)) return;
        try
        {
            // The whole tree is tried in one call first. The entry-by-entry pass below runs only
            // if this throws.
            Directory.Delete(root, recursive: true);
            ctx.Log($"Installationsverzeichnis {root} entfernt.");
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ctx.Log($"Installationsverzeichnis nicht auf einmal entfernbar ({ex.Message}) — einzeln.");
        }

        // Enumeration lists a directory before its contents. Reversing the list and appending the
        // root therefore deletes children before their parents. This order matters because a
        // non-recursive Directory.Delete fails on a directory that still has entries. If a locked
        // file remains, its parent fails too, and both are scheduled for reboot or reported as
        // remnants.
        foreach (var path in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Reverse().Append(root))
        {
            try
            {
                if (File.Exists(path)) File.Delete(path); else Directory.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A path counts as a remnant only when it cannot be deleted now and also cannot be
                // scheduled for deletion on reboot.
                if (ctx.DelayedRemoval?.TryScheduleOnReboot(path) == true) ctx.Log($"\"{path}\" wird beim Neustart gelöscht.");
                else remnants.Add($"\"{path}\": {ex.Message}");
            }
        }
    }
}
