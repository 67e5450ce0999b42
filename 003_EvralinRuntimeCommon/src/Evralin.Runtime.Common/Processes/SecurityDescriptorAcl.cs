namespace Evralin.Runtime.Common.Processes;

using global::Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Der Security Descriptor wird über advapi32 (<c>ConvertStringSecurityDescriptorToSecurityDescriptorW</c>)
/// aus einem SDDL-String gebaut; der zurückgegebene LocalAlloc-Speicher wird mit <c>LocalFree</c> freigegeben.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecurityDescriptorAcl
{
    /// <summary>
    /// Vollzugriff nur für LocalSystem + Administratoren (GA = GENERIC_ALL,
    /// SDDL-Präfix <c>D:</c> für die DACL).
    /// </summary>
    public const string SystemAdminOnlySddl = "D:(A;;GA;;;SY)(A;;GA;;;BA)";

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string? stringSecurityDescriptor, uint stringSDRevision,
        out IntPtr securityDescriptor, out uint securityDescriptorSize);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Baut aus <paramref name="sddl"/> die <see cref="SecurityAttributes"/> (nicht vererbbar) und
    /// übergibt sie <paramref name="createRaw"/>, das damit das eigentliche Handle erzeugt.
    /// Der Security Descriptor wird danach wieder freigegeben.
    /// </summary>
    public static SafeWaitHandle CreateHandle(string sddl, Func<SecurityAttributes, SafeWaitHandle> createRaw)
    {
        // Revision 1 is SDDL_REVISION_1, the only revision the call accepts. The descriptor size
        // is not needed.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out IntPtr sd, out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Security-Descriptor-Aufbau fehlgeschlagen");
        }

        try
        {
            // Length must equal the struct size so Win32 accepts the SECURITY_ATTRIBUTES.
            var security = new SecurityAttributes
            {
                Length = Marshal.SizeOf<SecurityAttributes>(),
                SecurityDescriptor = sd,
                InheritHandle = false,
            };
            // The descriptor is freed once createRaw returns, so createRaw must use it within the
            // call and must not keep the pointer.
            return createRaw(security);
        }
        finally
        {
            // LocalFree returns non-zero only on failure; the result is discarded because cleanup
            // cannot be retried here.
            _ = LocalFree(sd);
        }
    }

    /// <summary>
    /// Layout der Win32-Struktur <c>SECURITY_ATTRIBUTES</c>: Länge, Security Descriptor, Vererbbarkeit.
    /// </summary>
    public struct SecurityAttributes
    {
        public int Length;
        public IntPtr SecurityDescriptor;
        /// <summary>
        /// Win32 BOOL is four bytes. Marshaling as Bool keeps the struct layout correct.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool InheritHandle;
    }
}
