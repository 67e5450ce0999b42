namespace Evralin.Runtime.Common.Processes;

/// <summary>
/// Which account a child process runs under: the host's own identity or an explicit
/// service identity.
/// </summary>
public enum RunAsIdentity
{
    /// <summary>
    /// The host's own token identity.
    /// </summary>
    Inherit = 0,
    /// <summary>
    /// An explicit service identity.
    /// </summary>
    ServiceToken = 1,
}
