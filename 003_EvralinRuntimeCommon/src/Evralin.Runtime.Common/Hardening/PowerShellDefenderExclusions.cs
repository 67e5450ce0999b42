/*
 * Reads and adds Defender exclusion paths by running powershell.exe with a script built by
 * DefenderScripts. Both calls go through Run, which returns the exit code and standard output. Run
 * reports any failure as -1 or a non-zero exit code, with a message in detail.
 */
using System.Diagnostics;

namespace Evralin.Runtime.Common.Hardening;

/// <summary>
/// Defender-Ausschlusspfade über PowerShell (<c>Get-MpPreference</c> / <c>Add-MpPreference</c>).
/// </summary>
public sealed class PowerShellDefenderExclusions : IDefenderExclusions
{
    /// <summary>
    /// This timeout applies to each PowerShell call separately.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    public IReadOnlyList<string>? TryGetExclusionPaths(out string? detail)
    {
        var (exit, output) = Run(DefenderScripts.ReadExclusionPaths, out detail);
        if (exit != 0)
        {
            return null;
        }
        // The output has one path per line. When there are no exclusions, the result is an empty
        // list rather than null, so null always means the read failed.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    public bool TryAddExclusionPath(string path, out string? detail) =>
        Run(DefenderScripts.AddExclusions([path]), out detail).Exit == 0;

    private static (int Exit, string Output) Run(string script, out string? detail)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("powershell",
                ["-NoProfile", "-NonInteractive", "-Command", script])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            // Standard error is drained asynchronously while standard output is read to its end.
            // Without this, a full stderr pipe could block PowerShell and this call would hang.
            var stderr = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            // On timeout, the whole process tree is killed and -1 is returned.
            if (!process.WaitForExit(Timeout))
            {
                process.Kill(entireProcessTree: true);
                detail = "powershell: Zeitüberschreitung";
                return (-1, "");
            }
            // The standard-error text is only collected into detail when the exit code is
            // non-zero.
            detail = process.ExitCode == 0 ? null : $"powershell Exitcode {process.ExitCode}: {stderr.Result.Trim()}";
            return (process.ExitCode, output);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            detail = $"powershell nicht startbar ({ex.Message})";
            return (-1, "");
        }
    }
}
