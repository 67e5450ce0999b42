/*
 * Runs the setup wizard window. The constructor seeds a few controls from the view model and
 * subscribes to its PropertyChanged, and each change rebuilds the whole dialog in Refresh: it
 * shows one page panel, sets button states and fills the page-specific texts. Input flows back
 * through PullInputs before Next, Back and after a folder pick, and through live license-key
 * updates. Closing takes two passes: the first close request is cancelled while an async cleanup
 * runs, then `_closeDone` lets the repeated Close reach the base handler. While the engine is
 * running, closing is refused.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using ObbeNia.Core;

namespace ObbeNia.Wizard;

/// <summary>
/// Der modale Setup-Assistent. Schrittanzeige oben, ein Inhaltsbereich je Wizard-Schritt,
/// Weiter/Zurück/Schließen gemeinsam unten. Zustand in <see cref="WizardViewModel"/>,
/// die Schrittregeln inkl. Docker-Übernahme-Abzweig in <c>WizardFlow</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    private readonly WizardViewModel _viewModel;
    /// <summary>
    /// Set once cleanup has finished, so the next OnClosing lets the window close instead of
    /// starting cleanup again.
    /// </summary>
    private bool _closeDone;
    /// <summary>
    /// Keeps CleanUpAndCloseAsync from running twice when a Docker cancel and a window close
    /// overlap.
    /// </summary>
    private bool _closing;

    public MainWindow(WizardViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        LicenseKeyBox.Text = _viewModel.Flow.LicenseKey;
        ExistingInstallationBox.Visibility = _viewModel.Flow.ExistingInstallation
            ? Visibility.Visible : Visibility.Collapsed;
        ExistingInstallationText.Text =
            "Evralin ist auf diesem Rechner bereits installiert. Eine zweite Installation darüber ist nicht möglich.\n" +
            "• Reparieren: „MelvaTro.exe repair“ als Administrator ausführen.\n" +
            "• Neu installieren: Evralin zuerst unter „Apps & Features“ deinstallieren (oder „MelvaTro.exe uninstall“), dann diesen Assistenten erneut starten.";
        LicenseKeyPrefilledText.Visibility = _viewModel.LicenseKeyFromActivation
            ? Visibility.Visible : Visibility.Collapsed;
        ProgressList.ItemsSource = _viewModel.ProgressItems;
        // Dispatcher.Invoke runs Refresh on the UI thread, so changes raised from another thread
        // still update the controls. Every property change redraws the whole dialog.
        _viewModel.PropertyChanged += (_, _) => Dispatcher.Invoke(Refresh);
        Refresh();
    }

    /// <summary>Den ganzen Dialog je nach Wizard-Schritt neu aufbauen (schmale WPF-Bindung).</summary>
    private void Refresh()
    {
        var flow = _viewModel.Flow;
        SwitchPage(flow.Current);
        HintText.Text = _viewModel.ValidationHint ?? "";
        NextButton.Content = _viewModel.NextLabel;
        NextButton.IsEnabled = _viewModel.CanNext;
        BackButton.IsEnabled = _viewModel.CanBack;
        var onResult = flow.Current == WizardPage.Result;
        NextButton.Visibility = onResult ? Visibility.Collapsed : Visibility.Visible;
        BackButton.Visibility = onResult ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Visibility = onResult ? Visibility.Visible : Visibility.Collapsed;
        if (flow.Current == WizardPage.DockerMigration)
        {
            // A blocking reason takes precedence over the description. With no Docker state at all
            // the text is empty.
            DockerMigrationText.Text = flow.Docker?.BlockingReason ?? flow.Docker?.Description ?? "";
        }
        if (flow.Current == WizardPage.Summary)
        {
            SummaryText.Text = Summary(flow);
        }
        if (flow.Current == WizardPage.Result)
        {
            ResultTitle.Text = _viewModel.ResultIsError ? "Installation fehlgeschlagen" : "Fertig";
            ResultText.Text = _viewModel.ResultText;
            // Errors get a fixed light background colour, and success uses the shared AccentTint
            // resource.
            ResultBox.Background = _viewModel.ResultIsError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFB, 0xEC, 0xEB))
                : (System.Windows.Media.Brush)FindResource("AccentTint");
            OpenAppButton.Visibility = _viewModel.ResultIsError ? Visibility.Collapsed : Visibility.Visible;
            // The log button appears only for a failed run that has a log path.
            OpenLogButton.Visibility = _viewModel.ResultIsError && _viewModel.SetupLogPath != null
                ? Visibility.Visible : Visibility.Collapsed;
            // The initial-account box is shown only on success with an account. The copy and
            // open-file buttons each also need their own value to be set.
            var account = _viewModel.ResultIsError ? null : _viewModel.InitialAccount;
            InitialAccountBox.Visibility = account == null ? Visibility.Collapsed : Visibility.Visible;
            InitialAccountText.Text = account == null
                ? "" : ObbeNia.Core.InitialAccount.InitialAccountText.Wizard(account);
            CopyPasswordButton.Visibility = account?.Password == null ? Visibility.Collapsed : Visibility.Visible;
            OpenAccountFileButton.Visibility = account?.FilePath == null ? Visibility.Collapsed : Visibility.Visible;
        }
        UpdateHeaderAndSteps(flow.Current);
    }

    /// <summary>Kopfzeile und die Schrittleiste oben. Die Zahlen bleiben den fünf sichtbaren
    /// Stationen vorbehalten; die Docker-Übernahme steht daher bei „Einstellungen“.</summary>
    private void UpdateHeaderAndSteps(WizardPage page)
    {
        // Docker migration shares index 2 with Settings, and Progress shares 4 with Result, so the
        // bar keeps five stations. Example: Settings gives step 2, so the header reads "Schritt 3
        // von 5 · Einstellungen", stations 0 and 1 get a check mark, and station 2 is bold in the
        // accent colour.
        var (step, title) = page switch
        {
            WizardPage.Welcome => (0, "Willkommen"),
            WizardPage.License => (1, "Lizenzschlüssel"),
            WizardPage.Settings => (2, "Einstellungen"),
            WizardPage.DockerMigration => (2, "Docker-Übernahme"),
            WizardPage.Summary => (3, "Zusammenfassung"),
            WizardPage.Progress => (4, "Installation läuft"),
            _ => (4, _viewModel.ResultIsError ? "Installation fehlgeschlagen" : "Fertig"),
        };
        var onResult = page == WizardPage.Result;
        // On the result page the header shows only the title, without a step count.
        HeaderSubtitle.Text = onResult ? title : $"Schritt {step + 1} von 5 · {title}";
        var steps = new[] { Step0, Step1, Step2, Step3, Step4 };
        var labels = new[] { "Willkommen", "Lizenzschlüssel", "Einstellungen", "Zusammenfassung", "Installation" };
        for (var i = 0; i < steps.Length; i++)
        {
            var done = i < step;
            steps[i].Text = (done ? "✓  " : "•  ") + labels[i];
            steps[i].Foreground = i == step
                ? (System.Windows.Media.Brush)FindResource("Accent")
                : (System.Windows.Media.Brush)FindResource("InkSoft");
            steps[i].FontWeight = i == step ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    private void OnPickFolder(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the name of the target TextBox. Without a string Tag or a
        // matching TextBox, the click does nothing.
        if (sender is not Button { Tag: string tag } || FindName(tag) is not TextBox target) { return; }
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Verzeichnis auswählen",
            Multiselect = false,
        };
        var current = target.Text.Trim();
        // The dialog starts in the field's folder only if it names an existing directory;
        // otherwise the dialog's own default applies.
        if (current.Length > 0 && System.IO.Directory.Exists(current))
        {
            dialog.InitialDirectory = current;
        }
        if (dialog.ShowDialog(this) == true)
        {
            target.Text = dialog.FolderName;
            // The dialog bypasses Next/Back, so the picked path is copied into the flow here
            // before the dialog is redrawn.
            PullInputs();
            Refresh();
        }
    }

    private void OnOpenApp(object sender, RoutedEventArgs e)
        => ShellOpen.Try(_viewModel.AppUrl, meldung => HintText.Text = meldung);

    private void OnCopyPassword(object sender, RoutedEventArgs e)
    {
        var password = _viewModel.InitialAccount?.Password;
        if (password is null) { return; }
        try
        {
            // SetText can throw ExternalException when another process holds the clipboard. That
            // case is reported in the hint line, so the user can retry.
            Clipboard.SetText(password);
            HintText.Text = "Passwort in die Zwischenablage kopiert.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            HintText.Text = "Zwischenablage gerade belegt — bitte erneut versuchen.";
        }
    }

    private void OnOpenAccountFile(object sender, RoutedEventArgs e)
    {
        if (_viewModel.InitialAccount?.FilePath is { } path)
        {
            ShellOpen.Try(path, meldung => HintText.Text = meldung);
        }
    }

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SetupLogPath is { } path)
        {
            ShellOpen.Try(path, meldung => HintText.Text = meldung);
        }
    }

    private void SwitchPage(WizardPage page)
    {
        (UIElement element, WizardPage target)[] pages =
        {
            (WelcomePage, WizardPage.Welcome),
            (LicensePage, WizardPage.License),
            (SettingsPage, WizardPage.Settings),
            (DockerMigrationPage, WizardPage.DockerMigration),
            (SummaryPage, WizardPage.Summary),
            (ProgressPage, WizardPage.Progress),
            (ResultPage, WizardPage.Result),
        };
        foreach (var (element, target) in pages)
        {
            element.Visibility = page == target ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A blank backup root shows the default derived from the data root: DataRoot "D:\Daten"
    /// displays "D:\Daten\backup". The migration line appears only when the migration was accepted.
    /// </summary>
    private static string Summary(WizardFlow flow) =>
        $"Lizenzschlüssel:      {flow.LicenseKey.Trim()}\n" +
        $"Installation nach:    {flow.InstallRoot}\n" +
        $"Daten nach:           {flow.DataRoot}\n" +
        $"Backups nach:         {(string.IsNullOrWhiteSpace(flow.BackupRoot) ? flow.DataRoot + "\\backup" : flow.BackupRoot)}\n" +
        $"Praxisname:           {(string.IsNullOrWhiteSpace(flow.SiteName) ? "(keiner)" : flow.SiteName)}\n" +
        $"Lizenzserver:         {flow.LicenseServerUrl}\n" +
        $"Reporting-Server:     {flow.ReportingUrl}\n" +
        $"Ports:                Anwendung {flow.AppPort}, Datenbank {flow.MongoPort}" +
        (flow.DockerMigrationAccepted ? "\nDatenbank aus Docker übernehmen: ja" : "");

    private void OnNext(object sender, RoutedEventArgs e)
    {
        // Field values go into the flow first, so Next works on what is currently typed.
        PullInputs();
        _viewModel.Next();
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        PullInputs();
        _viewModel.Back();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>Abbrechen auf der Docker-Seite: Übernahme ablehnen und das Setup beenden.</summary>
    private async void OnDockerCancel(object sender, RoutedEventArgs e)
    {
        await CleanUpAndCloseAsync();
    }

    private async Task CleanUpAndCloseAsync()
    {
        if (_closing) { return; }
        _closing = true;
        // Captured before awaiting, so the final action matches the page on which the cancel
        // started.
        var onDockerPage = _viewModel.Flow.Current == WizardPage.DockerMigration;
        DockerCancelButton.IsEnabled = false;
        try
        {
            // On the Docker page the migration is declined; on any other page only the probe
            // cleanup runs.
            if (onDockerPage)
            {
                await _viewModel.DeclineDockerMigrationAsync();
            }
            else
            {
                await _viewModel.CleanupProbeOnCloseAsync();
            }
        }
        catch (Exception ex)
        {
            // A cleanup failure is shown and logged, but closing still continues afterwards.
            HintText.Text = "Abbruch nicht sauber beendet: " + ex.Message;
            _viewModel.Log("Abbruch nicht sauber beendet: " + ex);
        }
        // Set before the final Close so that OnClosing passes it through to the base handler.
        _closeDone = true;
        await Dispatcher.InvokeAsync(() =>
        {
            if (onDockerPage)
            {
                // Declining the migration ends the whole application with the failed exit code,
                // not just this window.
                Application.Current.Shutdown((int)SetupExitCode.Failed);
            }
            else
            {
                Close();
            }
        });
    }

    // Schließen während der Ausführung wird verhindert.
    protected override async void OnClosing(CancelEventArgs e)
    {
        // While the engine runs, the close is cancelled with a warning and no cleanup is
        // attempted.
        if (_viewModel.EngineRunning)
        {
            e.Cancel = true;
            MessageBox.Show(this,
                "Die Installation läuft — bitte warten. Ein Abbruch jetzt würde die Praxis ohne Datenbank lassen.",
                "ObbeNia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (!_closeDone)
        {
            // First close request: cancel it and run cleanup, which then calls Close again with
            // `_closeDone` set.
            e.Cancel = true;
            await CleanUpAndCloseAsync();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    // Der Lizenzschlüssel wird bei jeder Änderung nachgeprüft,
    // damit der Hinweis ohne Weiter-Klicken erscheint.
    private void OnLicenseKeyChanged(object sender, TextChangedEventArgs e)
    {
        _viewModel.Flow.LicenseKey = LicenseKeyBox.Text;
        _viewModel.RevalidateLicense();
    }

    /// <summary>Werte von der Oberfläche in den Zustand (vor jedem Weiter/Zurück).</summary>
    private void PullInputs()
    {
        var flow = _viewModel.Flow;
        flow.LicenseKey = LicenseKeyBox.Text;
        // Blank install and data roots keep their previous value, and typed paths are stored
        // untrimmed. Backup root and site name are taken as typed, blank included; the summary
        // fills in a blank backup root.
        flow.InstallRoot = string.IsNullOrWhiteSpace(InstallRootBox.Text) ? flow.InstallRoot : InstallRootBox.Text;
        flow.DataRoot = string.IsNullOrWhiteSpace(DataRootBox.Text) ? flow.DataRoot : DataRootBox.Text;
        flow.BackupRoot = BackupRootBox.Text;
        flow.SiteName = SiteNameBox.Text;
        flow.LicenseServerUrl = Or(LicenseServerBox.Text, flow.LicenseServerUrl);
        flow.ReportingUrl = Or(ReportingBox.Text, flow.ReportingUrl);
        flow.AppPort = Port(AppPortBox.Text);
        flow.MongoPort = Port(MongoPortBox.Text);
    }

    /// <summary>
    /// Blank or whitespace input falls back to the previous value; other input is trimmed.
    /// </summary>
    private static string Or(string entered, string fallback)
        => string.IsNullOrWhiteSpace(entered) ? fallback : entered.Trim();

    /// <summary>
    /// Text that is not an integer becomes port 0, so "abc" and "" both give 0. No port range is
    /// checked here.
    /// </summary>
    private static int Port(string text) => int.TryParse(text.Trim(), out var value) ? value : 0;

    // Vorbelegung nach dem Rendern — so erscheinen die aufgelösten Defaults in den Feldern.
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        var flow = _viewModel.Flow;
        // Each field is filled only while it is empty, so text that is already present is kept.
        if (string.IsNullOrEmpty(InstallRootBox.Text)) { InstallRootBox.Text = flow.InstallRoot; }
        if (string.IsNullOrEmpty(DataRootBox.Text)) { DataRootBox.Text = flow.DataRoot; }
        if (string.IsNullOrEmpty(LicenseServerBox.Text)) { LicenseServerBox.Text = flow.LicenseServerUrl; }
        if (string.IsNullOrEmpty(ReportingBox.Text)) { ReportingBox.Text = flow.ReportingUrl; }
        if (string.IsNullOrEmpty(AppPortBox.Text)) { AppPortBox.Text = flow.AppPort.ToString(); }
        if (string.IsNullOrEmpty(MongoPortBox.Text)) { MongoPortBox.Text = flow.MongoPort.ToString(); }
    }
}
