using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Evralin.Runtime.Common.Slots;

/// <summary>
/// Setzt <c>current</c> auf einen Slot: der neue Verweis entsteht neben dem alten und tritt dann an seine Stelle.
/// Unter Windows eine Junction (<c>mklink /J</c>), sonst ein symbolischer Link, den <c>rename(2)</c> atomar ersetzt.
/// </summary>
public static class JunctionManager
{
    public static void PointTo(string junction, string target)
    {
        var fresh = junction + ".new";
        RemoveLink(fresh);
        if (OperatingSystem.IsWindows())
        {
            using var mklink = Process.Start(new ProcessStartInfo("cmd", ["/c", "mklink", "/J", fresh, target])
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            })!;
            mklink.StandardOutput.ReadToEnd();
            mklink.WaitForExit();
            if (mklink.ExitCode != 0) throw new IOException($"mklink /J \"{fresh}\" scheiterte (Exit {mklink.ExitCode}).");
            RemoveLink(junction);
            Directory.Move(fresh, junction);
        }
        else
        {
            Directory.CreateSymbolicLink(fresh, target);
            if (rename(fresh, junction) != 0)
            {
                throw new IOException($"\"{fresh}\" nicht nach \"{junction}\" umbenannt (errno {Marshal.GetLastPInvokeError()}).");
            }
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int rename(string oldPath, string newPath);

    /// <summary>Entfernt nur den Verweis, nie das Ziel; ein echtes, nicht leeres Verzeichnis bleibt (Ausnahme).</summary>
    private static void RemoveLink(string path)
    {
        var info = new DirectoryInfo(path);
        if (info.LinkTarget is not null && !OperatingSystem.IsWindows()) File.Delete(path);
        else if (info.Exists) info.Delete();
    }
}
