/*
 * Holds all state one run shares. The init-only part is set once when the context is built. The
 * settable part at the end is written by steps and read by later steps and failure handlers.
 */
using Evralin.Runtime.Crypto;
using ObbeNia.Core.Docker;
using ObbeNia.Core.InitialAccount;
using ObbeNia.Core.Steps;
using ObbeNia.Core.Windows;
using Updater;

namespace ObbeNia.Core;

/// <summary>Alles, was die Schritte eines Laufs teilen: Eingaben, Umgebung (Windows-Nahtstellen) und Zwischenergebnisse.</summary>
public sealed class SetupContext
{
    /// <summary>
    /// The required members must be set in the object initializer, or the code does not compile.
    /// Only the optional seams and the results below can be left out.
    /// </summary>
    public required SetupInputs Inputs { get; init; }
    public required SetupOptions Options { get; init; }
    public required Action<string> Log { get; init; }
    public required UpdaterPaths Paths { get; init; }
    public required ILicenseStore LicenseStore { get; init; }
    public required IMachineIdentity Machine { get; init; }
    public required IPreflightProbes Probes { get; init; }
    public required IHardeningApplier Hardening { get; init; }
    public required IServiceManager Services { get; init; }
    /// <summary>
    /// These seams may be null when the composition received none. Code that uses them has to check
    /// for null first, as UninstallEngine does with Shortcuts and DelayedRemoval.
    /// </summary>
    public IDelayedRemoval? DelayedRemoval { get; init; }
    public IShortcutManager? Shortcuts { get; init; }
    public IVcRuntime? VcRuntime { get; init; }
    public VcRuntimeInstaller? VcRuntimeInstaller { get; init; }
    public DockerMigrationEnvironment? Docker { get; init; }
    public IInitialAccountApi? InitialAccountApi { get; init; }
    public required HttpClient Http { get; init; }
    public required SignatureKeySet LicenseKeys { get; init; }
    public required SignatureKeySet UpdateKeys { get; init; }
    public string? SetupExeSourcePath { get; init; }

    /// <summary>
    /// These start as null or false and change during the run. Their value therefore depends on
    /// which steps have already run or were skipped as satisfied.
    /// </summary>
    public DockerMigrationPlan? DockerPlan { get; set; }
    public bool DockerStatusWritten { get; set; }
    public string? ActivationToken { get; set; }
    public string? LicenseDocument { get; set; }
    public bool LauncherRestartRequired { get; set; }
    public InitialAccountResult? InitialAccount { get; set; }
}
