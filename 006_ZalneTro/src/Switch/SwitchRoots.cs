using System;
using System.IO;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Switch
{
    /// <summary>
    /// Ermittlung der INSTALL- und DATA-Roots im /switch-Betrieb — als statische, reine
    /// Logik statt im Programm verdrahtet:
    /// 1. InstallRoot: <c>--install-root</c>, sonst aus der Lage der eigenen Exe abgeleitet
    ///    (<c>…\current\agent\</c> bzw. in einem Slot <c>…\versions\&lt;v&gt;\agent\</c>);
    /// 2. DataRoot: <c>--root</c>, sonst aus <c>&lt;install&gt;\launcher\launcher-config.json</c>
    ///    (schemaVersion 1, DataRoot gesetzt).
    /// Beide Ordner müssen vorhanden sein.
    /// </summary>
    public static class SwitchRoots
    {
        /// <summary>
        /// Löst INSTALL- UND DATA-Root zusammen auf; schlägt fehl, wenn einer der beiden nicht
        /// ermittelbar ist oder nicht existiert.
        /// </summary>
        public static bool TryResolve(string exePath, string? installArg, string? dataArg,
            out string installRoot, out string dataRoot, out string error)
        {
            // Out parameters must be set on every path. On failure, callers get empty strings,
            // never null.
            installRoot = dataRoot = "";

            // An explicit --install-root wins over the exe location. Only its existence is
            // checked, not its layout.
            var install = installArg ?? InstallFromExe(exePath);
            if (install is null || !Directory.Exists(install))
            {
                error = @"InstallRoot nicht ermittelbar (Exe liegt nicht unter <install>\current\agent oder " +
                        @"<install>\versions\<v>\agent) — bitte --install-root <Pfad> angeben.";
                return false;
            }

            var resolvedData = dataArg;
            // The launcher config is read only when --root is absent. An unreadable file, a
            // schemaVersion other than 1 or an empty DataRoot all fall through to the error below.
            if (resolvedData is null &&
                AtomicFile.TryReadJson<LauncherBootstrap>(Path.Combine(install, "launcher", "launcher-config.json"), out var boot) &&
                boot is not null && boot.SchemaVersion == 1 && !string.IsNullOrEmpty(boot.DataRoot))
            {
                resolvedData = boot.DataRoot;
            }
            // An explicit --root that does not exist also ends here, although the message names
            // the config file.
            if (resolvedData is null || !Directory.Exists(resolvedData))
            {
                error = "DataRoot nicht ermittelbar (keine lesbare " +
                        Path.Combine(install, "launcher", "launcher-config.json") +
                        ") — bitte --root <DataRoot> angeben (oder --install-root, falls die Exe woanders liegt).";
                return false;
            }

            installRoot = install;
            dataRoot = resolvedData;
            error = "";
            return true;
        }

        /// <summary>
        /// InstallRoot aus der Lage der Exe: <c>&lt;install&gt;\current\agent</c> oder
        /// <c>&lt;install&gt;\versions\&lt;v&gt;\agent</c>; sonst <c>null</c>.
        /// </summary>
        private static string? InstallFromExe(string exePath)
        {
            var dir = Path.GetDirectoryName(exePath);
            var parent = dir is null ? null : Path.GetDirectoryName(dir);
            // The exe must sit directly in a folder named "agent" (any case). For
            // C:\X\current\agent\a.exe, dir is ...\agent, parent is ...\current and grand is C:\X.
            if (dir is null || parent is null || !Path.GetFileName(dir).Equals("agent", StringComparison.OrdinalIgnoreCase))
                return null;                    // nicht im agent-Ordner
            var grand = Path.GetDirectoryName(parent);
            if (grand is null) return null;
            // In the current layout, the install root is the grandparent of "agent".
            if (Path.GetFileName(parent).Equals("current", StringComparison.OrdinalIgnoreCase)) return grand;
            // In the versions layout, grand is the versions folder and its parent is the install
            // root. C:\X\versions\1.2.3\agent\a.exe gives C:\X.
            if (Path.GetFileName(grand).Equals("versions", StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(grand);
            return null;
        }
    }
}
