namespace Evralin.Runtime.Common.Files;

/// <summary>
/// Dateioperationen mit Wiederholung: Sperren durch Virenscanner oder Indexer sind meist kurz.
/// Nach dem letzten Versuch geht die Ausnahme an den Aufrufer.
/// </summary>
public static class FileOps
{
    private const int Attempts = 5;

    public static void WithRetries(Action action, Action<string>? log = null, IRetryDelays? delays = null)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < Attempts)
            {
                log?.Invoke($"Dateioperation fehlgeschlagen ({ex.Message}) — Versuch {attempt + 1} von {Attempts}.");
                if (delays is null)
                {
                    Thread.Sleep(200 * attempt);
                }
                else
                {
                    delays.Wait(attempt);
                }
            }
        }
    }
}
