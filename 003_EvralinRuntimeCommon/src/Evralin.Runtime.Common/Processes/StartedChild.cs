namespace Evralin.Runtime.Common.Processes;

using Microsoft.Win32.SafeHandles;
using System.Diagnostics;

/// <summary>
/// Ein gestarteter Kindprozess mit seinen (optional umgeleiteten) Ausgabekanälen und dem
/// besessenen Prozess-Handle.
/// </summary>
public sealed class StartedChild(Process process, StreamReader? stdout, StreamReader? stderr, SafeProcessHandle handle)
    : IDisposable
{
    public Process Process { get; } = process;

    public StreamReader? Stdout { get; } = stdout;

    public StreamReader? Stderr { get; } = stderr;

    /// <summary>
    /// Wartet auf das Ende des Kindes und liefert den Exitcode; <see cref="TimeoutException"/>,
    /// wenn es nach <paramref name="timeout"/> noch läuft.
    /// </summary>
    public int WaitForExitCode(TimeSpan timeout)
    {
        if (!Process.WaitForExit(timeout))
        {
            throw new TimeoutException($"Prozess {Process.Id} nach {timeout} nicht beendet");
        }
        Process.WaitForExit();
        return Process.ExitCode;
    }

    public void Dispose()
    {
        Stdout?.Dispose();
        Stderr?.Dispose();
        handle.Dispose();
        Process.Dispose();
    }
}
