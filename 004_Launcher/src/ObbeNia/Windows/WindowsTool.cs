using System.Diagnostics;

namespace ObbeNia.Windows;

/// <summary>
/// Startet ein Windows-Werkzeug (sc, powershell) unsichtbar mit Zeitschranke und liefert Exitcode und Ausgabe —
/// so, wie <see cref="AclApplier"/> netsh und PowerShell aufruft.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsTool
{
    // Zeitschranke (§3.3.6): kein Werkzeugaufruf blockiert unbegrenzt.
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Exitcode, oder -1, wenn das Werkzeug nicht startete oder die Zeitschranke überschritt.</summary>
    public static int Run(string exe, IEnumerable<string> args, out string output)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                CreateNoWindow = true,
            })!;
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(ToolTimeout))
            {
                process.Kill(entireProcessTree: true);
                output = $"{exe}: Zeitüberschreitung ({ToolTimeout.TotalSeconds:0} s), beendet";
                return -1;
            }

            output = (stdout.Result + stderr.Result).Trim();
            return process.ExitCode;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            output = $"{exe} nicht startbar ({exception.Message})";
            return -1;
        }
    }

    public static int PowerShell(string script, out string output)
        => Run("powershell", ["-NoProfile", "-NonInteractive", "-Command", script], out output);

    /// <summary>
    /// Ein Wert als PowerShell-Zeichenkette in einfachen Anführungszeichen; PowerShell nimmt auch die typografischen
    /// (‘ ’ ‚ ‛) als solche, also werden alle verdoppelt.
    /// </summary>
    public static string Quote(string value) =>
        "'" + System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
}
