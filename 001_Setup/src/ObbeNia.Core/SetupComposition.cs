/*
 * Builds one installer run by filling a SetupContext with the given Windows seams, freshly created
 * HTTP clients, key sets and an initial-account client, and by fixing the step list in its run
 * order. It returns a SetupEngine with DockerMigrationRollback as its single failure handler,
 * together with that context. The caller hands the context to the engine's RunAsync, and every
 * step reads and writes the same instance. Both HTTP clients are built with redirects turned off.
 */
using Evralin.Runtime.Common.Slots;
using Evralin.Runtime.Crypto;
using ObbeNia.Core.Docker;
using ObbeNia.Core.InitialAccount;
using ObbeNia.Core.Steps;
using ObbeNia.Core.Windows;
using Updater;

namespace ObbeNia.Core;

/// <summary>
/// Setzt einen Lauf zusammen: Kontext, Schritte in der Reihenfolge von §13.3 und der Docker-Rückweg als Fehlerbehandler.
/// Billig und ohne Nebenwirkung — der Assistent setzt auch nur für einen Rückweg oder die Statusdatei zusammen.
/// </summary>
public static class SetupComposition
{
    /// <summary>Die gepinnten Lizenzschlüssel — das Setup kennt keine Testtür dafür.</summary>
    public static SignatureKeySet CreateLicenseKeys(Action<string> log) =>
        SignatureKeySet.CreatePinnedLicense(null, log);

    /// <summary>
    /// Any optional seam left out stays null in the context, so steps see null for it. Nothing here
    /// starts a step; the work begins only when the returned engine runs.
    /// </summary>
    public static (SetupEngine engine, SetupContext context) Compose(
        SetupInputs inputs,
        SetupOptions options,
        Action<string> log,
        ILicenseStore licenseStore,
        IMachineIdentity machine,
        IPreflightProbes probes,
        IHardeningApplier hardening,
        IServiceManager services,
        string? setupExeSourcePath,
        IDelayedRemoval? delayedRemoval = null,
        IShortcutManager? shortcuts = null,
        DockerMigrationEnvironment? docker = null,
        IVcRuntime? vcRuntime = null,
        VcRuntimeInstaller? vcRedist = null)
    {
        // The initial-account client targets localhost at inputs.AppPort. It tries for up to
        // InitialAccountReachTimeout and waits InitialAccountRetryInterval between attempts. With
        // the default options, that is two minutes, retrying every two seconds.
        var context = new SetupContext
        {
            Inputs = inputs,
            Options = options,
            Log = log,
            Paths = new UpdaterPaths(inputs.DataRoot, inputs.InstallRoot),
            LicenseStore = licenseStore,
            Machine = machine,
            Probes = probes,
            Hardening = hardening,
            Services = services,
            DelayedRemoval = delayedRemoval,
            Shortcuts = shortcuts,
            VcRuntime = vcRuntime,
            VcRuntimeInstaller = vcRedist,
            Docker = docker,
            InitialAccountApi = new HttpInitialAccountApi(HttpInitialAccountApi.CreateLocalhostClient(),
                HttpInitialAccountApi.BaseUriFor(inputs.AppPort), options.InitialAccountReachTimeout,
                options.InitialAccountRetryInterval, log),
            Http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }),
            LicenseKeys = CreateLicenseKeys(log),
            UpdateKeys = SignatureKeySet.CreatePinned(TestDoor("EVRALIN_TEST_UPDATE_KEYS"), log),
            SetupExeSourcePath = setupExeSourcePath,
        };

        // Downloads: die Schritt-Zeitschranken setzt der SlotBuilder, der HttpClient schneidet nichts ab.
        var downloadHttp = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            // HttpClient's default Timeout is 100 seconds. Without this line, a slow download of
            // the first slot would be cut off after 100 seconds.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // The engine runs these in array order and stops at the first failure. Moving a step
        // changes which later steps ever run when an earlier one fails.
        ISetupStep[] steps =
        [
            new DockerMigrationPreflightStep(),
            new PreflightStep(),
            new VcRuntimeStep(),
            new LicenseActivationStep(),
            new HardeningStep(),
            new DockerMigrationStep(),
            new FirstSlotStep(downloadHttp, JunctionManager.PointTo),
            new ConfigurationStep(),
            new ServicesStep(),
            new StatusShortcutStep(),
            new StartAndWaitHealthyStep(),
            new InitialAccountStep(),
        ];
        // After any step fails, its result goes through DockerMigrationRollback, which can rewrite
        // the exit code or message before the run returns.
        return (new SetupEngine(steps, [new DockerMigrationRollback()]), context);
    }

    /// <summary>
    /// This returns the named variable only when EVRALIN_TEST_MODE is exactly "1". Any other value,
    /// for example "true", gives null, and CreatePinned then gets null.
    /// </summary>
    private static string? TestDoor(string name) =>
        Environment.GetEnvironmentVariable("EVRALIN_TEST_MODE") == "1" ? Environment.GetEnvironmentVariable(name) : null;
}
