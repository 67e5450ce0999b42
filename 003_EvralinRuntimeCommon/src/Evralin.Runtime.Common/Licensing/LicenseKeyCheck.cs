namespace Evralin.Runtime.Common.Licensing;

/// <summary>
/// The outcomes of a license-key check.
/// </summary>
public enum LicenseKeyCheck
{
    /// <summary>
    /// Passes.
    /// </summary>
    Ok = 0,
    /// <summary>
    /// Too short.
    /// </summary>
    TooShort = 1,
    /// <summary>
    /// Too long.
    /// </summary>
    TooLong = 2,
    /// <summary>
    /// Checksum does not match.
    /// </summary>
    ChecksumMismatch = 3,
}
