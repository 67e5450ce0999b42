namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// The host's health in <c>state\health.json</c>: <see cref="Healthy"/>, <see cref="Unhealthy"/>, or <see cref="Starting"/>
/// (running, no healthy verdict yet).
/// </summary>
public enum HealthState
{
    /// <summary>
    /// Running, no healthy verdict yet.
    /// </summary>
    Starting,
    /// <summary>
    /// Healthy.
    /// </summary>
    Healthy,
    /// <summary>
    /// Unhealthy.
    /// </summary>
    Unhealthy,
}

/// <summary>
/// The state of the Docker database restore in <c>state\docker-restore.json</c>.
/// </summary>
public enum DockerRestoreState
{
    /// <summary>
    /// Restore not done yet.
    /// </summary>
    Pending,
    /// <summary>
    /// Restored.
    /// </summary>
    Done,
    /// <summary>
    /// Restore failed.
    /// </summary>
    Failed,
}
