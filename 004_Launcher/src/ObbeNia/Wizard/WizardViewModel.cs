using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using ObbeNia.Core;
using ObbeNia.Core.Docker;
using ObbeNia.Core.InitialAccount;
using ObbeNia.Core.License;
using ObbeNia.Core.Steps;
using ObbeNia.Windows;

namespace ObbeNia.Wizard;

/// <summary>
/// Anzeigelogik des Assistenten (§3.3.7): Navigation entsteht aus <see cref="WizardFlow"/>
/// (testbar ohne UI), der Fortschritt kommt über die Schritt-Ereignisse der Engine.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WizardViewModel : INotifyPropertyChanged
{
    private readonly Action<string> _log;
    private readonly string _exeDirectory;
    private readonly string? _setupLogPath;
    private readonly DockerMigrationEnvironment _docker;
    private bool _running;
    /// <summary>
    /// These are int flags for Interlocked.Exchange. They are never reset, so decline and close
    /// cleanup each run at most once.
    /// </summary>
    private int _declineStarted;
    private int _cleanupStarted;
    /// <summary>
    /// The inputs of the last Docker probe whose preview has not been rolled back yet. It is null
    /// when there is nothing to undo.
    /// </summary>
    private SetupInputs? _probedInputs;
    private bool _engineStarted;

    public WizardFlow Flow { get; } = new();
    public ObservableCollection<string> ProgressItems { get; } = new();
    public string ResultText { get; private set; } = "";

    public WizardViewModel(Action<string> log, string exeDirectory, string? setupLogPath)
    {
        _log = log;
        _exeDirectory = exeDirectory;
        _setupLogPath = setupLogPath;
        _docker = DockerMigrationEnvironments.Create("wizard", log);
        // Der Produkt-Installer hat den Schlüssel kurz zuvor aktiviert —
        // der Assistent belegt das Feld damit vor.
        var vorgeschlagenerSchluessel = StoredLicenseKey.ForThisMachine(
            new RegistryLicenseStore(),
            new WindowsMachineIdentity(),
            SetupComposition.CreateLicenseKeys(log),
            log);

        // Erkennung der bestehenden Installation vor der ersten Validierung: ein Upgrade
        // soll die Willkommensseite gar nicht erst passieren.
        Flow.ExistingInstallation = ExistingInstallation.IsPresent(new WindowsPreflightProbes(), Flow.InstallRoot);
        if (Flow.ExistingInstallation)
        {
            log("Bestehende Evralin-Installation erkannt — Willkommensseite gesperrt.");
        }
        if (vorgeschlagenerSchluessel != null)
        {
            Flow.LicenseKey = vorgeschlagenerSchluessel;
            LicenseKeyFromActivation = true;
        }
    }

    /// <summary>Der Schlüssel wurde vom Installer aktiviert, das Feld ist vorbelegt.</summary>
    public bool LicenseKeyFromActivation { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    private void RaiseAll()
    {
        foreach (var n in new[] { nameof(CurrentPage), nameof(CanNext), nameof(CanBack),
            nameof(ValidationHint), nameof(NextLabel), nameof(ResultText), nameof(ResultIsError) })
        {
            Raise(n);
        }
    }

    public WizardPage CurrentPage => Flow.Current;
    /// <summary>
    /// _running blocks navigation both during the Docker probe and during the engine run.
    /// </summary>
    public bool CanNext => Flow.CanNext && !_running;
    public bool CanBack => Flow.CanBack && !_running;
    public string? ValidationHint => Flow.ValidationHint;
    public string NextLabel => Flow.Current == WizardPage.Summary ? "Installieren" : "Weiter";
    public bool ResultIsError { get; private set; }

    /// <summary>
    /// Der in dieser Sitzung angelegte Erstzugang; <c>null</c>, solange
    /// die Installation keinen gemeldet hat.
    /// </summary>
    public InitialAccountResult? InitialAccount { get; private set; }

    public string AppUrl => Flow.AppUrl;

    public string? SetupLogPath => _setupLogPath;

    /// <summary>Schreibt eine Zeile ins Setup-Protokoll.</summary>
    public void Log(string line) => _log(line);

    public void RevalidateLicense()
    {
        Flow.ClearLicenseRejection();
        RaiseAll();
    }

    public void Back()
    {
        Flow.Back();
        RaiseAll();
    }

    public async void Next()
    {
        if (!Flow.CanNext)
        {
            RaiseAll();
            return;
        }

        // Leaving Settings first rolls back the previous probe's preview. Only then does it probe
        // again with the current inputs.
        if (Flow.Current == WizardPage.Settings)
        {
            _running = true;
            RaiseAll();
            try
            {
                var rueckwegFehler = await RecoverProbedAsync();
                // Stale probe info is dropped, so a failure below cannot leave an older result in
                // place.
                Flow.Docker = null;
                if (rueckwegFehler != null)
                {
                    // Der Rückweg der vorigen Prüfung ist gescheitert: dessen Meldung
                    // anzeigen statt erneut zu prüfen.
                    Flow.Docker = new WizardDockerInfo(true, rueckwegFehler, "");
                }
                else
                {
                    var inputs = Flow.BuildInputs();
                    // Stored before probing, so a probe that throws partway is still rolled back
                    // later.
                    _probedInputs = inputs;
                    Flow.Docker = await WizardDockerProbe.ProbeAsync(
                        _docker, new WindowsPreflightProbes(), inputs,
                        Path.Combine(inputs.DataRoot, "state"), _log, CancellationToken.None);
                }
            }
            catch (Exception exception)
            {
                _log("Docker-Prüfung im Wizard fehlgeschlagen: " + exception.Message);
                Flow.Docker = new WizardDockerInfo(true,
                    "Die Docker-Prüfung ist fehlgeschlagen: " + exception.Message, "");
            }
            finally
            {
                // The flag is reset even on failure. Flow.Next below still runs, so the flow
                // decides where a failed probe leads.
                _running = false;
            }
        }

        Flow.Next();
        RaiseAll();
        if (Flow.Current == WizardPage.Progress)
        {
            await RunEngineAsync();
        }
    }

    /// <summary>
    /// Läuft die Installationsphase gerade? Für den Schließschutz im Fenster (§3.3.7).
    /// </summary>
    public bool EngineRunning => _engineStarted && _running;

    private SetupContext ComposeFor(SetupInputs inputs) => SetupComposition.Compose(inputs, new SetupOptions(), _log,
        new RegistryLicenseStore(), new WindowsMachineIdentity(), new WindowsPreflightProbes(),
        new AclApplier(), new WindowsServiceManager(), Environment.ProcessPath,
        docker: _docker).context;

    /// <summary>
    /// Nimmt die Vorschau der Docker-Prüfung zurück; liefert bei Scheitern die
    /// Meldung, sonst <c>null</c>.
    /// </summary>
    private async Task<string?> RecoverProbedAsync()
    {
        var inputs = _probedInputs;
        if (inputs == null)
        {
            return null;
        }

        // The context is built from the probed inputs, not the current fields, so the rollback
        // targets what the probe touched.
        var context = ComposeFor(inputs);
        try
        {
            await new DockerMigrationRollback().RecoverAsync(context, CancellationToken.None);
            // Cleared only on success. After a failure the inputs stay, so the next Settings→Next
            // or close retries the rollback. Only SetupStepException is caught here.
            _probedInputs = null;
            return null;
        }
        catch (SetupStepException exception)
        {
            _log("Rückweg der Docker-Prüfung gescheitert: " + exception.Message);
            return exception.Message;
        }
    }

    /// <summary>
    /// Lehnt die im Assistenten angebotene Docker-Übernahme ab und hält die
    /// Ablehnung in der Statusdatei fest.
    /// </summary>
    public async Task DeclineDockerMigrationAsync()
    {
        if (Interlocked.Exchange(ref _declineStarted, 1) == 1)
        {
            return;
        }

        // Captured before RecoverProbedAsync clears _probedInputs, so the status is written for
        // the probed inputs.
        var inputs = _probedInputs ?? Flow.BuildInputs();
        // Erst der Rückweg der gemerkten Vorschau: scheitert er, wird keine
        // Ablehnung geschrieben.
        if (await RecoverProbedAsync() != null)
        {
            return;
        }

        DockerMigrationStatusWriter.Write(ComposeFor(inputs), DockerMigrationResult.Declined, (int)SetupExitCode.Failed,
            "Docker-Übernahme", "Übernahme im Wizard abgelehnt.");
    }

    /// <summary>
    /// Räumt eine nie übernommene Vorschau des Assistenten beim Schließen weg;
    /// nach dem Start der Installationsphase geschieht hier nichts mehr.
    /// </summary>
    public async Task CleanupProbeOnCloseAsync()
    {
        // Once the engine has started, the preview belongs to the installation and is left alone,
        // even if the run failed.
        if (_engineStarted || _probedInputs == null)
        {
            return;
        }

        // Ein zweiter Schließversuch stößt den Rückweg nicht erneut an.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) == 1)
        {
            return;
        }

        await RecoverProbedAsync();
    }

    private async Task RunEngineAsync()
    {
        // Set first and never reset, so closing after the run skips probe cleanup.
        _engineStarted = true;
        _running = true;
        RaiseAll();
        var inputs = Flow.BuildInputs();
        (var engine, var context) = SetupComposition.Compose(inputs, new SetupOptions(), _log,
            new RegistryLicenseStore(), new WindowsMachineIdentity(), new WindowsPreflightProbes(),
            new AclApplier(), new WindowsServiceManager(), Environment.ProcessPath,
            delayedRemoval: new RebootDelayedRemoval(), shortcuts: new WindowsShortcutManager(_log), docker: _docker,
            vcRuntime: new WindowsVcRuntime(),
            vcRedist: VcRedistResource.Create([
                _exeDirectory,
                Path.Combine(inputs.InstallRoot, "setup"),
            ], _log));
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        engine.StepSatisfied += step => dispatcher.Invoke(() =>
            ProgressItems.Add("✓ (übernommen) " + step.Name));
        engine.StepStarted += step => dispatcher.Invoke(() => ProgressItems.Add("⏳ " + step.Name));
        engine.StepCompleted += step => dispatcher.Invoke(() =>
        {
            // Replaces the last entry, which is expected to be the "⏳" line added by StepStarted
            // for the same step.
            ProgressItems[ProgressItems.Count - 1] = "✓ " + step.Name;
        });

        // The engine runs on the thread pool. Its step events reach the list through
        // dispatcher.Invoke.
        var result = await Task.Run(() => engine.RunAsync(context));
        _running = false;
        if (result.Success)
        {
            ResultText = "Installation abgeschlossen.\nEvralin läuft unter " + Flow.AppUrl;
            ResultIsError = false;
            InitialAccount = context.InitialAccount;
            Flow.ShowResult();
        }
        else if (result.ExitCode == (int)SetupExitCode.LicenseRejected)
        {
            // Lizenz abgelehnt — der Ablauf kehrt zur Eingabe zurück,
            // die Fortschrittseinträge werden verworfen.
            Flow.OnLicenseRejected(result.Message ?? "kein Grund genannt");
            ProgressItems.Clear();
        }
        else
        {
            // The support bundle may fail to be created (null); the error text is then shown
            // without a bundle path.
            var support = SupportBundle.TryCreate(_exeDirectory, _setupLogPath, inputs.DataRoot,
                "Schritt: " + result.FailedStep + "\n" + result.Message, _log, inputs);
            ResultText = "FEHLER in „" + result.FailedStep + "“:\n" + result.Message
                + (support == null ? "" : "\n\nSupport-Bundle für den Sytato-Support:\n" + support);
            ResultIsError = true;
            Flow.ShowResult();
        }

        RaiseAll();
    }
}
