using System.Diagnostics;
using System.IO;
using ObbeNia.Core.Steps;

namespace ObbeNia.Windows;

/// <summary>Der mitgebrachte Installer der VC-Runtime: <c>VC_redist.x64.exe</c> neben der Setup-Exe (oder in <c>&lt;I&gt;\setup</c>).</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class VcRedistResource
{
    public const string FileName = "VC_redist.x64.exe";

    /// <summary>Der erste gefundene Installer mit seiner Dateiversion; <c>null</c>, wenn keiner mitkam.</summary>
    public static VcRuntimeInstaller? Create(IEnumerable<string> directories, Action<string> log)
    {
        foreach (var directory in directories)
        {
            var path = Path.Combine(directory, FileName);
            if (!File.Exists(path))
            {
                continue;
            }

            var info = FileVersionInfo.GetVersionInfo(path);
            var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            log($"VC-Runtime-Installer {path}, Version {version}.");
            return new VcRuntimeInstaller(version,
                () => File.Exists(path) ? path : throw new FileNotFoundException($"{FileName} ist nicht mehr da.", path));
        }

        return null;
    }
}
