using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ObbeNia.Core.Windows;

namespace ObbeNia.Windows;

/// <summary>
/// Löschen beim nächsten Neustart (<c>MoveFileEx</c> mit <c>MOVEFILE_DELAY_UNTIL_REBOOT</c>); die Vormerkungen stehen in
/// <c>PendingFileRenameOperations</c> als Paare aus Quelle (<c>\??\&lt;Pfad&gt;</c>) und Ziel (leer = löschen).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RebootDelayedRemoval : IDelayedRemoval
{
    private const int MoveFileDelayUntilReboot = 0x4;
    private const string SessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
    private const string PendingValue = "PendingFileRenameOperations";

    public bool TryScheduleOnReboot(string path) => MoveFileEx(path, null, MoveFileDelayUntilReboot);

    public int CancelScheduledUnder(string root)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(SessionManagerKey, writable: true);
        if (key?.GetValue(PendingValue) is not string[] entries)
        {
            return 0;
        }

        var under = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var kept = new List<string>();
        var cancelled = 0;
        for (var i = 0; i + 1 < entries.Length; i += 2)
        {
            var source = entries[i].StartsWith(@"\??\", StringComparison.Ordinal) ? entries[i][4..] : entries[i];
            if ((source + Path.DirectorySeparatorChar).StartsWith(under, StringComparison.OrdinalIgnoreCase))
            {
                cancelled++;
                continue;
            }

            kept.Add(entries[i]);
            kept.Add(entries[i + 1]);
        }

        if (cancelled > 0)
        {
            if (kept.Count == 0)
            {
                key.DeleteValue(PendingValue);
            }
            else
            {
                key.SetValue(PendingValue, kept.ToArray(), RegistryValueKind.MultiString);
            }
        }

        return cancelled;
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);
}
