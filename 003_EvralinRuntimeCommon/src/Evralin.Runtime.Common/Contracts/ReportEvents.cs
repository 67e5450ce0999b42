namespace Evralin.Runtime.Common.Contracts;

/// <summary>
/// The report event string taxonomy — the nouns written into reports that operators and the
/// monitoring plane read. The German strings are part of the contract.
/// </summary>
public static class ReportEvents
{
    /// <summary>
    /// An update was started.
    /// </summary>
    public const string UpdateStarted = "update-started";

    /// <summary>
    /// The update completed successfully.
    /// </summary>
    public const string Success = "success";

    /// <summary>
    /// The update was rolled back to an earlier version.
    /// </summary>
    public const string RolledBack = "rolled-back";

    /// <summary>
    /// A service was detected as down or degraded.
    /// </summary>
    public const string Degraded = "degraded";

    /// <summary>
    /// The all-clear report written while everything is healthy.
    /// </summary>
    public const string Heartbeat = "heartbeat";

    /// <summary>
    /// A supply problem that persists.
    /// </summary>
    public const string SupplyStalled = "supply-stalled";

    /// <summary>
    /// Free disk space critical.
    /// </summary>
    public const string DiskLow = "disk-low";

    /// <summary>
    /// A license within its expiry-warning window.
    /// </summary>
    public const string LicenseExpiring = "license-expiring";

    /// <summary>
    /// A slot's files differ from its index.
    /// </summary>
    public const string SlotDeviation = "slot-abweichung";

    /// <summary>
    /// A pin was declared but not applicable.
    /// </summary>
    public const string PinNotApplicable = "festlegung-nicht-umsetzbar";
}
