namespace Evralin.Runtime.Common.Files;

/// <summary>
/// Seam for retry pauses: hosts register an implementation that sleeps, while test doubles
/// make the backoff synchronous and controllable.
/// </summary>
public interface IRetryDelays
{
    /// <summary>
    /// Pauses before the next attempt, <paramref name="attempt"/> being the number of
    /// the failed attempt.
    /// </summary>
    void Wait(int attempt);
}
