/*
 * Maps two root directories to every folder and file location the updater uses, so all path
 * building lives in one place. Changing data such as state, logs, config and database files hangs
 * off DataRoot, while version slots, the launcher and the current link hang off InstallRoot. Each
 * property builds its path with Path.Combine on every read and never touches the disk.
 */
namespace Updater;

public class UpdaterPaths
{
    /// <summary>
    /// Roots are stored as given and not checked; a null root only throws, from Path.Combine, once
    /// a path property is read.
    /// </summary>
    public UpdaterPaths(string dataRoot, string installRoot)
    {
        DataRoot = dataRoot;
        InstallRoot = installRoot;
    }

    public string DataRoot { get; }
    public string InstallRoot { get; }

    public string StateDir => Path.Combine(DataRoot, "state");
    public string LogsDir => Path.Combine(DataRoot, "logs");
    public string ConfigDir => Path.Combine(DataRoot, "config");
    public string InitialAccountFile => Path.Combine(ConfigDir, "skymedadmin.txt");
    public string DataMongoDir => Path.Combine(DataRoot, "data", "mongo");
    public string VersionsDir => Path.Combine(InstallRoot, "versions");
    public string LauncherDir => Path.Combine(InstallRoot, "launcher");
    public string CurrentJunction => Path.Combine(InstallRoot, "current");
    public string SiteConfigFile => Path.Combine(ConfigDir, "site.json");
    public string LicenseDocumentFile => Path.Combine(ConfigDir, "license.json");
    public string ServerEnvFile => Path.Combine(ConfigDir, "server.env");

    /// <summary>
    /// All state files sit flat in StateDir beneath DataRoot, so they survive replacing anything
    /// under InstallRoot.
    /// </summary>
    public string LastManifestFile => Path.Combine(StateDir, "last-manifest.json");
    public string SlotReadyFile => Path.Combine(StateDir, "slot-ready.json");
    public string PinStateFile => Path.Combine(StateDir, "pin.json");
    public string PinRequestFile => Path.Combine(StateDir, "pin-request.json");
    public string PollRequestFile => Path.Combine(StateDir, "poll-request.json");
    public string DownloadProgressFile => Path.Combine(StateDir, "download-progress.json");
    public string SwitchProgressFile => Path.Combine(StateDir, "switch-progress.json");
    public string VersionsAvailableFile => Path.Combine(StateDir, "versions-available.json");
    public string FailedSlotsFile => Path.Combine(StateDir, "failed-slots.json");
    public string LauncherStateFile => Path.Combine(StateDir, "launcher.json");
    public string FlipRequestFile => Path.Combine(StateDir, "flip-request.json");
    public string UpdateConfigCacheFile => Path.Combine(StateDir, "update-config-cache.json");
    public string UpdateScheduleCacheFile => Path.Combine(StateDir, "update-schedule-cache.json");
    public string LauncherBootstrapFile => Path.Combine(LauncherDir, "launcher-config.json");
    public string OutboxDir => Path.Combine(StateDir, "outbox");

    /// <summary>
    /// The version string is used verbatim: "2.1.0" gives InstallRoot\versions\2.1.0.partial, a
    /// sibling of SlotDir("2.1.0").
    /// </summary>
    public string PartialSlotDir(string version) => Path.Combine(VersionsDir, version + ".partial");
    /// <summary>
    /// For "2.1.0" this is StateDir\slot-stat-2.1.0.json, kept under DataRoot rather than beside
    /// the slot.
    /// </summary>
    public string SlotStatFile(string version) => Path.Combine(StateDir, "slot-stat-" + version + ".json");
    public string SlotDir(string version) => Path.Combine(VersionsDir, version);
}
