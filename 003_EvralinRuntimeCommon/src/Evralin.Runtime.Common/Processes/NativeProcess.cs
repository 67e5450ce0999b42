namespace Evralin.Runtime.Common.Processes;

using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// Starten eines Kindprozesses per P/Invoke statt <see cref="ProcessStartInfo"/>.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="CreateProcessW"/> / <see cref="CreateProcessAsUserW"/> werden direkt aufgerufen: Die Kommandozeile kommt
/// unverändert von <see cref="Win32CommandLine.Build"/>, die Umgebung als vollständiger Block von
/// <see cref="EnvironmentBlocks"/>, und stdout/stderr laufen auf Wunsch über vererbbare Pipes
/// (<c>CreatePipe</c> + <c>SetHandleInformation(HANDLE_FLAG_INHERIT)</c> +
/// <c>STARTUPINFOW.dwFlags=STARTF_USESTDHANDLES</c> + <c>bInheritHandles=TRUE</c>).
/// </para>
/// <para>
/// Das Kind startet angehalten und ohne Konsole (Flags
/// <c>CREATE_UNICODE_ENVIRONMENT | CREATE_SUSPENDED | DETACHED_PROCESS</c>), wird seinem Job-Objekt
/// zugewiesen und erst danach fortgesetzt, siehe dazu <see cref="JobObject"/>.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public static class NativeProcess
{
    // Win32-Konstanten für CreateProcess, STARTUPINFO und SetHandleInformation.
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x0000_0400;
    private const uint CREATE_SUSPENDED = 0x0000_0004;
    private const uint DETACHED_PROCESS = 0x0000_0008;
    private const int STARTF_USESTDHANDLES = 0x0000_0100;
    private const uint HANDLE_FLAG_INHERIT = 0x0000_0001;

    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern bool CreateProcessW(
        string? appName, StringBuilder cmdLine, IntPtr procAttrs, IntPtr threadAttrs,
        [MarshalAs(UnmanagedType.Bool)] bool inherit, uint flags, IntPtr env, string? cwd,
        ref STARTUPINFOW si, out PROCESS_INFORMATION pi);

    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    private static extern bool CreateProcessAsUserW(
        SafeAccessTokenHandle token, string? appName, StringBuilder cmdLine, IntPtr procAttrs,
        IntPtr threadAttrs, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint flags, IntPtr env,
        string? cwd, ref STARTUPINFOW si, out PROCESS_INFORMATION pi);

    // Die beiden Pipe-Enden kommen als SafeFileHandle zurück und werden damit sicher freigegeben.
    [DllImport("kernel32.dll", EntryPoint = "CreatePipe", SetLastError = true)]
    private static extern bool CreatePipe(
        out SafeFileHandle readHandle, out SafeFileHandle writeHandle,
        IntPtr securityAttrs, uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetHandleInformation", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle h, uint mask, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(IntPtr thread);

    /// <remarks>Schließt die rohen Prozess- und Thread-Handles aus <see cref="PROCESS_INFORMATION"/>.</remarks>
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    /// <remarks>Beendet ein angehaltenes Kind, wenn Job-Zuweisung oder Fortsetzen fehlschlägt.</remarks>
    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr hProcess, uint exitCode);

    /// <remarks>Startet das Kind (mit <paramref name="token"/> als dieser Benutzer) und weist es
    /// <paramref name="job"/> zu, bevor es läuft.</remarks>
    public static StartedChild Start(ChildSpec spec, SafeAccessTokenHandle? token, JobObject? job)
    {
        // CreateProcessW may write into the command-line buffer, so it has to be a mutable
        // StringBuilder and not a string.
        var commandLine = new StringBuilder(Win32CommandLine.Build(spec.ExePath, spec.Args));
        // Vollständiger Umgebungsblock als HGLOBAL für CreateProcess
        var block = Marshal.StringToHGlobalUni(token is null
            ? EnvironmentBlocks.MergedFromCurrent(spec.Environment)
            : EnvironmentBlocks.MergedFromToken(token, spec.Environment));
        // All four pipe ends start as null so the outer catch can dispose exactly those created
        // before a failure.
        SafeFileHandle? stdoutRead = null, stdoutWrite = null, stderrRead = null, stderrWrite = null;
        try
        {
            // cb must hold the struct size, because Win32 uses it to tell which STARTUPINFO layout
            // it was given.
            var si = new STARTUPINFOW { cb = Marshal.SizeOf<STARTUPINFOW>() };
            if (spec.RedirectOutput)
            {
                (stdoutRead, stdoutWrite) = CreateInheritablePipe();
                (stderrRead, stderrWrite) = CreateInheritablePipe();
                // Without STARTF_USESTDHANDLES the hStd fields are ignored. hStdInput stays zero,
                // so the child gets no stdin handle.
                si.dwFlags = STARTF_USESTDHANDLES;
                si.hStdOutput = stdoutWrite.DangerousGetHandle();
                si.hStdError = stderrWrite.DangerousGetHandle();
            }
            // CREATE_UNICODE_ENVIRONMENT is required because StringToHGlobalUni produced a UTF-16
            // block. Without it the block would be read as ANSI.
            var flags = CREATE_SUSPENDED | CREATE_UNICODE_ENVIRONMENT | DETACHED_PROCESS;

            // Handles are inherited only when redirecting, so without redirection the child
            // receives none of this process's inheritable handles.
            bool created = token is null
                ? CreateProcessW(null, commandLine, IntPtr.Zero, IntPtr.Zero,
                    spec.RedirectOutput, flags, block, spec.WorkingDirectory, ref si, out var pi)
                : CreateProcessAsUserW(token, null, commandLine, IntPtr.Zero, IntPtr.Zero,
                    spec.RedirectOutput, flags, block, spec.WorkingDirectory, ref si, out pi);
            if (!created)
            {
                // The error code is read first, before anything else can overwrite the last-error
                // value.
                int code = Marshal.GetLastWin32Error();
                throw new Win32Exception(code,
                    $"CreateProcess für {spec.ExePath} fehlgeschlagen (Fehlercode {code}: {new Win32Exception(code).Message})");
            }

            // Das Kind hat die Write-Enden geerbt; ohne Schließen der eigenen Kopien
            // sähe das Lesen nie das Ende. Übrig bleibt nur das Read-Ende.
            stdoutWrite?.Dispose();
            stderrWrite?.Dispose();
            // Setting these to null makes the outer catch skip the ends that are already closed.
            stderrWrite = null;
            stdoutWrite = null;

            try
            {
                // Reihenfolge: erst dem Job zuweisen, dann (nicht vorher!) fortsetzen.
                Process process;
                try
                {
                    // A suspended child already exists, so looking it up by PID works before it
                    // runs.
                    process = Process.GetProcessById((int)pi.dwProcessId);
                    // Assigning before resuming means the child cannot execute code or start
                    // children outside the job.
                    job?.Assign(process);
                    // ResumeThread returns 0xFFFFFFFF on failure and otherwise the previous
                    // suspend count.
                    if (ResumeThread(pi.hThread) == uint.MaxValue)
                    {
                        int code = Marshal.GetLastWin32Error();
                        throw new Win32Exception(code,
                            $"ResumeThread fehlgeschlagen (Fehlercode {code}: {new Win32Exception(code).Message})");
                    }
                }
                catch
                {
                    // If the child is still suspended or outside the job, it is killed so it is
                    // not left behind. The thread handle is closed by the finally below. hProcess
                    // is closed here because it never reaches the result.
                    TerminateProcess(pi.hProcess, uint.MaxValue);
                    CloseHandle(pi.hProcess);
                    throw;
                }

                // Das Prozess-Handle geht in den Besitz des Ergebnisses über.
                var processHandle = new SafeProcessHandle(pi.hProcess, ownsHandle: true);
                // ToReader sets each read end to null, so the outer catch does not dispose handles
                // now owned by the readers.
                return new StartedChild(process, ToReader(ref stdoutRead), ToReader(ref stderrRead), processHandle);
            }
            finally
            {
                // The thread handle is not needed after resuming and is closed on success and on
                // failure.
                CloseHandle(pi.hThread);
            }
        }
        catch
        {
            stdoutRead?.Dispose();
            stdoutWrite?.Dispose();
            stderrRead?.Dispose();
            stderrWrite?.Dispose();
            throw;
        }
        finally
        {
            // The block is freed on every path. CreateProcess has already copied the environment
            // into the child.
            Marshal.FreeHGlobal(block);
        }
    }

    /// <remarks>
    /// <see cref="StreamReader"/> über das bislang besessene Read-Ende
    /// (<c>new FileStream(SafeFileHandle, FileAccess.Read)</c>). Danach steht
    /// <paramref name="readEnd"/> auf <c>null</c>, damit die Fehlerbehandlung es nicht erneut freigibt.
    /// </remarks>
    private static StreamReader? ToReader(ref SafeFileHandle? readEnd)
    {
        if (readEnd is null)
        {
            return null;
        }
        // The FileStream takes over the handle, so disposing the reader closes the read end. 4096
        // is the buffer size.
        var reader = new StreamReader(new FileStream(readEnd, FileAccess.Read, 4096));
        readEnd = null;
        return reader;
    }

    /// <remarks>
    /// Nur das Write-Ende wird vererbbar; das Read-Ende bleibt allein beim eigenen Prozess.
    /// </remarks>
    private static (SafeFileHandle Read, SafeFileHandle Write) CreateInheritablePipe()
    {
        // A size of 0 requests the system default buffer. With no security attributes, both ends
        // start non-inheritable.
        if (!CreatePipe(out var read, out var write, IntPtr.Zero, 0))
        {
            int code = Marshal.GetLastWin32Error();
            throw new Win32Exception(code,
                $"CreatePipe fehlgeschlagen (Fehlercode {code}: {new Win32Exception(code).Message})");
        }

        // Mask and flags both carry HANDLE_FLAG_INHERIT, which sets exactly that one bit on the
        // write end.
        if (!SetHandleInformation(write, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT))
        {
            int code = Marshal.GetLastWin32Error();
            throw new Win32Exception(code,
                $"SetHandleInformation fehlgeschlagen (Fehlercode {code}: {new Win32Exception(code).Message})");
        }

        return (read, write);
    }

    /// <summary>
    /// Layouts exakt nach den Win32-Strukturen — weichen Feldreihenfolge oder Marshaling ab, schlägt
    /// CreateProcessW fehl oder das Kind bekommt falsche Kanäle.
    /// </summary>
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFOW
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        /// <summary>
        /// cbReserved2 must be 0 and lpReserved2 zero; the struct defaults leave them that way.
        /// </summary>
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }
}
