/*
 * Opens a path with its associated program; if that fails, it selects an existing file in Explorer
 * or reports through the callback, so the click handler never sees an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace ObbeNia.Wizard;

/// <summary>
/// Öffnet Log-/Support-Pfad mit der Standardzuordnung — ohne Zuordnung
/// (Win32Exception) auf Ersichtlich-Machen im Explorer ausweichen, statt
/// eine unbehandelte Ausnahme im Fenster-Klickhandler auszulösen.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ShellOpen
{
    public static void Try(string target, Action<string> onFailure)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            try
            {
                // File.Exists is false for directories and missing paths, so these go straight to
                // onFailure with the original error.
                if (File.Exists(target))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\""));
                }
                else
                {
                    onFailure("Konnte \"" + target + "\" nicht öffnen: " + exception.Message);
                }
            }
            catch (Exception explorerException)
            {
                // Here the callback receives Explorer's error, not the first one.
                onFailure("Konnte \"" + target + "\" nicht öffnen: " + explorerException.Message);
            }
        }
    }
}
