/*
 * Starts a child process. On Windows, NativeProcess.Start does the work, optionally inside a job
 * object and with a primary token copied from a running service process. The token is disposed
 * when Start returns. On other systems, Process.Start is used, and the job and identity are
 * ignored. ServicePid finds the service's PID with "sc queryex", and ServiceToken starts the
 * service first when needed.
 */
namespace Evralin.Runtime.Common.Processes;

using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Startet Kindprozesse: unter Windows über <see cref="NativeProcess"/> im Job-Objekt, mit
/// <see cref="RunAsIdentity.ServiceToken"/> unter der Identität des Dienstes <c>AppServiceName</c> (Token des
/// laufenden Seed-Dienstes, <c>NT SERVICE\&lt;name&gt;</c>); sonst über <see cref="Process.Start(ProcessStartInfo)"/>.
/// </summary>
public static class ChildProcessFactory
{
    public static StartedChild Start(ChildSpec spec, JobObject? job = null)
    {
        if (OperatingSystem.IsWindows())
        {
            // For a ServiceToken identity, AppServiceName must be set. In every other case the
            // token is null.
            using var token = spec.Identity == RunAsIdentity.ServiceToken ? ServiceToken(spec.AppServiceName!) : null;
            return NativeProcess.Start(spec, token, job);
        }
        var info = new ProcessStartInfo(spec.ExePath, spec.Args)
        {
            UseShellExecute = false,
            WorkingDirectory = spec.WorkingDirectory ?? "",
            RedirectStandardOutput = spec.RedirectOutput,
            RedirectStandardError = spec.RedirectOutput,
        };
        // These entries are set on top of the inherited environment and override variables with
        // the same name.
        foreach (var (name, value) in spec.Environment ?? new Dictionary<string, string>())
        {
            info.Environment[name] = value;
        }
        var process = Process.Start(info) ?? throw new InvalidOperationException($"{spec.ExePath} nicht gestartet");
        return new StartedChild(process, spec.RedirectOutput ? process.StandardOutput : null,
            spec.RedirectOutput ? process.StandardError : null, process.SafeHandle);
    }

    /// <summary>
    /// These are the Windows values PROCESS_QUERY_LIMITED_INFORMATION, MAXIMUM_ALLOWED,
    /// SecurityImpersonation and TokenPrimary, used by OpenProcess and DuplicateTokenEx below.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenAccess = 0x0001 | 0x0002 | 0x0008; // ASSIGN_PRIMARY | DUPLICATE | QUERY
    private const uint MaximumAllowed = 0x0200_0000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle existing, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out SafeAccessTokenHandle token);

    /// <summary>Primäres Token des laufenden Seed-Dienstes <paramref name="serviceName"/> (wird bei Bedarf gestartet).</summary>
    [SupportedOSPlatform("windows")]
    private static SafeAccessTokenHandle ServiceToken(string serviceName)
    {
        // A stopped service reports PID 0. In that case the service is started with "sc start",
        // and the PID is then polled up to 50 times at 200 ms, about ten seconds in all.
        int pid = ServicePid(serviceName);
        if (pid == 0)
        {
            // The "sc start" process is not waited for, and its exit code is not checked. Only the
            // polling below decides whether the service came up.
            using (Process.Start(new ProcessStartInfo("sc.exe", ["start", serviceName]) { UseShellExecute = false, CreateNoWindow = true })!)
            {
            }
            for (int i = 0; i < 50 && pid == 0; i++)
            {
                Thread.Sleep(200);
                pid = ServicePid(serviceName);
            }
        }
        if (pid == 0)
        {
            throw new InvalidOperationException($"Dienst {serviceName} läuft nicht — keine Identität für den Kindprozess.");
        }
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        // An invalid process handle and a failed OpenProcessToken both throw, with the last Win32
        // error.
        if (process.IsInvalid || !OpenProcessToken(process, TokenAccess, out var token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Token des Dienstes {serviceName} nicht lesbar");
        }
        using (token)
        {
            // The service's token is duplicated as a primary token, because creating a process
            // under another identity needs a primary token, not an impersonation token.
            if (!DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Token des Dienstes {serviceName} nicht kopierbar");
            }
            // Ownership of the duplicated token passes to the caller, and Start disposes it
            // through its using. The original token is closed when this block ends.
            return primary;
        }
    }

    /// <summary>PID aus <c>sc queryex</c>; 0, wenn der Dienst nicht läuft.</summary>
    private static int ServicePid(string serviceName)
    {
        // This runs "sc queryex" and parses its output. For example, "        PID                :
        // 4321" yields 4321. A missing line or text that is not a number yields 0.
        using var sc = Process.Start(new ProcessStartInfo("sc.exe", ["queryex", serviceName])
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
        })!;
        var output = sc.StandardOutput.ReadToEnd();
        sc.WaitForExit();
        var line = output.Split('\n').FirstOrDefault(l => l.TrimStart().StartsWith("PID", StringComparison.Ordinal));
        return line is not null && int.TryParse(line[(line.IndexOf(':') + 1)..].Trim(), out var pid) ? pid : 0;
    }
}
