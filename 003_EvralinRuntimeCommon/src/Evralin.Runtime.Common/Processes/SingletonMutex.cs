/*
 * Enforces a single running instance through a named mutex. On Windows the mutex is created
 * natively with the restricted security descriptor; elsewhere the managed Mutex is used. The mutex
 * is then tried without waiting. The caller gets an IDisposable that releases it, or null after a
 * log or critical message.
 */
namespace Evralin.Runtime.Common.Processes;

using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>
/// Einzelinstanz über eine benannte Mutex (unter Windows mit der DACL
/// <see cref="SecurityDescriptorAcl.SystemAdminOnlySddl"/>). <c>null</c>, wenn eine andere Instanz sie
/// hält oder sie nicht zugreifbar ist — mit Erklärung im Log.
/// </summary>
public static class SingletonMutex
{
    [DllImport("kernel32.dll", EntryPoint = "CreateMutexW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeWaitHandle CreateMutexW(ref SecurityDescriptorAcl.SecurityAttributes attributes,
        [MarshalAs(UnmanagedType.Bool)] bool initialOwner, string name);

    public static IDisposable? AcquireOrExplain(string name, Action<string> log, Action<string> critical)
    {
        Mutex mutex;
        try
        {
            // Only access failures land in the critical path. Contention with another instance is
            // handled below as a plain log message.
            mutex = OperatingSystem.IsWindows() ? CreateRestricted(name) : new Mutex(false, name);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            critical($"Einzelinstanz-Mutex {name} nicht zugreifbar ({ex.Message}) — Start abgebrochen.");
            return null;
        }

        try
        {
            // A zero timeout returns at once. False means another process owns the mutex, so this
            // handle is disposed and nothing is returned.
            if (!mutex.WaitOne(TimeSpan.Zero))
            {
                log($"Eine andere Instanz hält die Mutex {name} — diese Instanz beendet sich.");
                mutex.Dispose();
                return null;
            }
        }
        catch (AbandonedMutexException)
        {
            log($"Mutex {name} war verwaist (vorige Instanz abgebrochen) — übernommen.");
        }
        return new Held(mutex);
    }

    [SupportedOSPlatform("windows")]
    private static Mutex CreateRestricted(string name)
    {
        var handle = SecurityDescriptorAcl.CreateHandle(SecurityDescriptorAcl.SystemAdminOnlySddl,
            attributes => CreateMutexW(ref attributes, false, name));
        if (handle.IsInvalid)
        {
            // This is converted to UnauthorizedAccessException so that the caller's exception
            // filter reports it as inaccessible.
            throw new UnauthorizedAccessException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
        // The native handle is attached to a Mutex object so callers can use the managed WaitOne,
        // ReleaseMutex and Dispose.
        return new Mutex(false) { SafeWaitHandle = handle };
    }

    private sealed class Held(Mutex mutex) : IDisposable
    {
        /// <summary>
        /// ReleaseMutex throws unless it runs on the thread that acquired the mutex, so dispose
        /// from that thread.
        /// </summary>
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
