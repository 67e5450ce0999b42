using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evralin.Runtime.Common.Security;

/// <summary>
/// Geschützte DACLs für die Ordner des Produkts: SYSTEM und Administratoren Vollzugriff, dazu die genannten
/// Dienst-SIDs; nichts geerbt. Fehler kommen als <see cref="InvalidOperationException"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DirectoryAcl
{
    public static SecurityIdentifier LocalSystem { get; } = new(WellKnownSidType.LocalSystemSid, null);

    public static SecurityIdentifier Administrators { get; } = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// SID von <c>NT SERVICE\&lt;name&gt;</c>, wie Windows sie bildet: S-1-5-80- und der SHA-1 des Namens in Großbuchstaben
    /// (UTF-16), als fünf Little-Endian-Zahlen — auch bevor der Dienst installiert ist.
    /// </summary>
    public static SecurityIdentifier ServiceSid(string name)
    {
        var hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.Unicode.GetBytes(name.ToUpperInvariant()));
        var parts = Enumerable.Range(0, 5).Select(i => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(hash.AsSpan(i * 4)));
        return new SecurityIdentifier("S-1-5-80-" + string.Join("-", parts));
    }

    /// <summary><c>data\mongo</c>: SYSTEM F, Administratoren F, <c>NT SERVICE\evralin-db</c> M — (OI)(CI).</summary>
    public static void ApplyMongoDataDir(string dir) =>
        ApplyProtected(dir, (ServiceSid("evralin-db"), FileSystemRights.Modify, true));

    public static void ApplyProtected(string dir, params (SecurityIdentifier Sid, FileSystemRights Rights, bool Inherit)[] extra)
    {
        try
        {
            var info = new DirectoryInfo(dir);
            var security = new DirectorySecurity();
            foreach (var (sid, rights, inherit) in extra.Prepend((Administrators, FileSystemRights.FullControl, true))
                         .Prepend((LocalSystem, FileSystemRights.FullControl, true)))
            {
                security.AddAccessRule(new FileSystemAccessRule(sid, rights,
                    inherit ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            // Erst gewähren, dann die Vererbung kappen.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            info.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or IdentityNotMappedException
                                       or PrivilegeNotHeldException)
        {
            throw new InvalidOperationException($"ACL für {dir} nicht gesetzt: {ex.Message}", ex);
        }
    }
}
