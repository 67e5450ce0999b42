using System.IO;
using ObbeNia.Core.Windows;

namespace ObbeNia.Windows;

/// <summary>Verknüpfungen (<c>.lnk</c>) im Startmenü aller Benutzer; angelegt über WScript.Shell in PowerShell.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsShortcutManager(Action<string> log) : IShortcutManager
{
    public bool Exists(string name) => File.Exists(LinkPath(name));

    public void Create(string name, string targetPath, string description)
    {
        var script = $"$s = (New-Object -ComObject WScript.Shell).CreateShortcut({WindowsTool.Quote(LinkPath(name))}); "
            + $"$s.TargetPath = {WindowsTool.Quote(targetPath)}; $s.Description = {WindowsTool.Quote(description)}; $s.Save()";
        if (WindowsTool.PowerShell(script, out var output) != 0)
        {
            throw new InvalidOperationException($"Verknüpfung „{name}“ nicht angelegt: {output}");
        }
    }

    public void Remove(string name)
    {
        File.Delete(LinkPath(name));
        log($"Startmenü-Verknüpfung „{name}“ entfernt.");
    }

    private static string LinkPath(string name)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), name + ".lnk");
}
