using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Evralin.Runtime.Common.Files;

/// <summary>
/// Windows file replace with POSIX <c>rename(2)</c> semantics, done through
/// <c>SetFileInformationByHandle</c> with <c>FileRenameInfoEx</c>: the destination
/// name points at the new file at once, while handles still open on the replaced
/// file keep working until they are closed.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PosixRename
{
    /// <summary>
    /// DELETE access is what lets a rename go through this handle. Full sharing keeps other open
    /// handles on the source from blocking the open.
    /// </summary>
    private const uint Delete = 0x0001_0000;
    private const uint Synchronize = 0x0010_0000;
    private const uint ShareReadWriteDelete = 0x0000_0007;
    private const uint OpenExisting = 3;
    private const int FileRenameInfoEx = 22;
    private const uint FlagReplaceIfExists = 0x0000_0001;
    private const uint FlagPosixSemantics = 0x0000_0002;
    private const int ErrorAccessDenied = 5;
    private const int ErrorNotSupported = 50;
    private const int ErrorInvalidParameter = 87;

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        nint securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        nint templateFile);

    [DllImport("kernel32", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
    private static extern bool SetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle file,
        int informationClass,
        nint information,
        uint bufferSize);

    /// <summary>
    /// Replaces <paramref name="destination"/> with <paramref name="source"/> over POSIX
    /// semantics. Returns false when the call fails with <c>ERROR_NOT_SUPPORTED</c> or
    /// <c>ERROR_INVALID_PARAMETER</c>, so the caller can fall back to another replace.
    /// Any other Win32 error throws the mapped exception.
    /// </summary>
    public static bool TryReplaceExisting(string source, string destination)
    {
        using Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFileW(
            source,
            Delete | Synchronize,
            ShareReadWriteDelete,
            nint.Zero,
            OpenExisting,
            0,
            nint.Zero);
        if (handle.IsInvalid)
        {
            // Open failures report the source path, while rename failures report the destination.
            throw ToFileException(Marshal.GetLastWin32Error(), source);
        }

        // RootDirectory stays zero, so the name is passed as a full path rather than a relative
        // one.
        byte[] name = Encoding.Unicode.GetBytes(Path.GetFullPath(destination));
        // Worked example on 64-bit: 2*8+4 = 20 bytes before the name. For a 4-character path (8
        // bytes) the buffer is 20+8+2 = 30 bytes; the extra 2 bytes hold the null terminator.
        int dataOffset = (2 * nint.Size) + 4;
        byte[] buffer = new byte[dataOffset + name.Length + 2];

        // FILE_RENAME_INFO_EX: Flags at offset 0, RootDirectory (left zero) at one
        // pointer size, FileNameLength at two pointer sizes, then the file name,
        // followed by a terminating null character.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, FlagReplaceIfExists | FlagPosixSemantics);
        // FileNameLength counts bytes, not characters, and does not include the terminator.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(2 * nint.Size), (uint)name.Length);
        name.CopyTo(buffer, dataOffset);

        // The structure is copied to unmanaged memory so the pointer stays fixed for the whole
        // call.
        nint native = Marshal.AllocHGlobal(buffer.Length);
        try
        {
            Marshal.Copy(buffer, 0, native, buffer.Length);
            if (!SetFileInformationByHandle(handle, FileRenameInfoEx, native, (uint)buffer.Length))
            {
                int error = Marshal.GetLastWin32Error();
                return error != ErrorNotSupported && error != ErrorInvalidParameter
                    ? throw ToFileException(error, destination)
                    : false;
            }

            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(native);
        }
    }

    private static Exception ToFileException(int error, string path)
    {
        string message = new Win32Exception(error).Message + " (" + path + ")";
        return error == ErrorAccessDenied
            ? new UnauthorizedAccessException(message)
            : new IOException(message, unchecked((int)0x80070000 | error));
    }
}
