namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// Container health: <see cref="Healthy"/>, <see cref="Unhealthy"/>, or <see cref="Starting"/>
/// (container present, no healthy verdict yet).
/// </summary>
public enum HealthState
{
    /// <summary>
    /// The container is present, no healthy verdict yet.
    /// </summary>
    Starting,
    /// <summary>
    /// The container reports healthy.
    /// </summary>
    Healthy,
    /// <summary>
    /// The container reports unhealthy.
    /// </summary>
    Unhealthy,
}

/// <summary>
/// The declared containers' Docker restore state, as one value.
/// </summary>
public enum DockerRestoreState
{
    /// <summary>
    /// Restore still running.
    /// </summary>
    Pending,
    /// <summary>
    /// Restored and running.
    /// </summary>
    Done,
    /// <summary>
    /// Restore failed.
    /// </summary>
    Failed,
}
