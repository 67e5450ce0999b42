namespace Evralin.Runtime.Common.Licensing;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Kanonischer Fingerabdruck eines Lizenzschlüssels (Setup und Lizenzserver): SHA-256 des
/// normalisierten Schlüssels, Hex klein.
/// </summary>
public static class LicenseFingerprint
{
    public static string Of(string licenseKey) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(LicenseKeyFormat.Normalize(licenseKey))));
}
