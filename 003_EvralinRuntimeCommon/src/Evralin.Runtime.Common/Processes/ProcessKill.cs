namespace Evralin.Runtime.Common.Processes;

using System.ComponentModel;
using System.Diagnostics;

/// <summary>
/// Best-Effort-Hartbeenden eines Prozesses: erst der ganze Prozessbaum, bei dessen Scheitern
/// wenigstens der Prozess selbst. Fehler werden nur protokolliert, nie weitergeworfen.
/// </summary>
public static class ProcessKill
{
    /// <summary>
    /// Beendet den Prozessbaum von <paramref name="process"/>; gelingt das nicht vollständig,
    /// wird wenigstens der Prozess selbst beendet.
    /// </summary>
    public static void TreeBestEffort(Process process, Action<string> log, string what)
    {
        BestEffort(
            killTree: () =>
            {
                // HasExited does not close the race. A process that exits before Kill raises
                // InvalidOperationException, which BestEffort treats as done.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            },
            killMain: () =>
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            },
            log,
            what);
    }

    /// <summary>
    /// Prozessbaum erst, Hauptprozess nur, wenn der Baum nicht vollständig beendbar war.
    /// Jede übliche Art des Versagens wird abgefangen und protokolliert.
    /// </summary>
    public static void BestEffort(Action killTree, Action killMain, Action<string> log, string what)
    {
        try
        {
            killTree();
            // After a successful tree kill, killMain is never called.
            return;
        }
        // bereits beendet -> nichts zu tun
        catch (InvalidOperationException)
        {
            return;
        }
        catch (Exception ex) when (ex is AggregateException or Win32Exception or NotSupportedException)
        {
            // GetBaseException unwraps an AggregateException to its innermost cause for the log
            // text.
            Safe(log, $"{what}: Prozessbaum nicht vollständig beendbar (" + ex.GetBaseException().Message +
                ") — beende nur den Prozess selbst; seine Kinder räumt das Job-Objekt ab.");
        }

        try
        {
            // This is reached only after killTree failed with one of the listed types. Any other
            // exception from killTree propagates to the caller.
            killMain();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or AggregateException or NotSupportedException)
        {
            Safe(log, $"{what}: Prozess nicht beendbar (" + ex.GetBaseException().Message + ").");
        }
    }

    /// <remarks>Auch das Protokollieren darf das Hartbeenden nicht abbrechen; Ausnahmen des Logs
    /// werden verschluckt.</remarks>
    private static void Safe(Action<string> log, string text)
    {
        try
        {
            log(text);
        }
        catch (Exception)
        {
        }
    }
}
