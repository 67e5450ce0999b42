namespace Evralin.Runtime.Common.Processes;

/// <summary>
/// Start type for a newly created Windows service.
/// </summary>
public enum ServiceStart
{
    /// <summary>
    /// Manual start.
    /// </summary>
    Manual = 0,
    /// <summary>
    /// Automatic (Delayed Start) - the product services' standard.
    /// </summary>
    Automatic = 1,
}
