namespace Evralin.Runtime.Common.Hardening;

/// <summary>
/// Windows Defender exclusion-path reader/writer the host supplies.
/// </summary>
public interface IDefenderExclusions
{
    /// <summary>
    /// Reads the configured exclusion paths; <c>null</c> with the reason when
    /// the read fails.
    /// </summary>
    /// <param name="detail">The reason when the read failed.</param>
    IReadOnlyList<string>? TryGetExclusionPaths(out string? detail);

    /// <summary>
    /// Adds one exclusion path, best effort; <paramref name="detail"/> carries
    /// the reason when it did not land.
    /// </summary>
    /// <param name="path">The path to exclude.</param>
    /// <param name="detail">The reason when the path did not land.</param>
    bool TryAddExclusionPath(string path, out string? detail);
}

/// <summary>
/// Result of a prerequisite check/repair.
/// </summary>
public enum PrerequisiteStatus
{
    /// <summary>
    /// Already present.
    /// </summary>
    Present = 0,
    /// <summary>
    /// Added by the repair.
    /// </summary>
    Added = 1,
    /// <summary>
    /// Missing and the repair disabled or failed.
    /// </summary>
    Failed = 2,
}
