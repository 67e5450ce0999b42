/*
 * Runs the injected uninstall delegate with the purge-license choice and a progress callback,
 * lists its lines live, then shows the result. ExitCode only takes the delegate's result once the
 * run has finished; closing earlier leaves it at 2.
 */
using System.Windows;

namespace ObbeNia.Wizard;

/// <summary>
/// Abbau-Fenster: Goldener Weg ohne Rückfrage, Protokoll live, Zusammenfassung.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class UninstallWindow : Window
{
    private readonly Func<bool, Action<string>, Task<int>> _run;
    private readonly string? _logPath;
    private bool _fertig;

    public System.Collections.ObjectModel.ObservableCollection<string> ProgressItems { get; } = new();
    public int ExitCode { get; private set; } = 2;

    public UninstallWindow(string installRoot, string dataRoot, string? logPath, Func<bool, Action<string>, Task<int>> run)
    {
        _run = run;
        _logPath = logPath;
        InitializeComponent();
        ProgressList.ItemsSource = ProgressItems;
        ExplainText.Text = "Entfernt werden die Evralin-Dienste und das Installationsverzeichnis " + installRoot + ".";
        DataHint.Text = "Ihre Daten bleiben erhalten";
        DataPath.Text = dataRoot;
    }

    /// <summary>
    /// All controls are disabled before awaiting, so a second click cannot start the run twice.
    /// </summary>
    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        RemoveButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        PurgeLicenseBox.IsEnabled = false;
        ProgressList.Visibility = Visibility.Visible;
        HeaderSubtitle.Text = "Wird entfernt — der Launcher fährt die Kette geordnet herunter, das kann ein bis zwei Minuten dauern";

        // IsChecked is nullable, so an indeterminate checkbox counts as not purging.
        var code = await _run(PurgeLicenseBox.IsChecked == true, Melden);
        ExitCode = code;
        _fertig = true;
        TitleText.Text = code == 0 ? "Evralin Server entfernt" : "Mit Resten beendet";
        HeaderSubtitle.Text = code == 0 ? "Das Datenverzeichnis ist unverändert vorhanden" : "Einzelne Teile konnten nicht entfernt werden";
        ResultText.Text = code == 0
            ? "Dienste und Programmdateien sind entfernt. Ihre Daten sind unverändert vorhanden."
            : "Einzelne Teile ließen sich nicht entfernen — Details im Protokoll. Der Eintrag in „Apps & Features“ bleibt bestehen, damit Sie den Vorgang nach einem Neustart wiederholen können.";
        ResultBox.Background = code == 0
            ? (System.Windows.Media.Brush)FindResource("AccentTint")
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFB, 0xEC, 0xEB));
        ResultBox.Visibility = Visibility.Visible;
        // The log button only appears after a failed run and only when a log path exists.
        OpenLogButton.Visibility = code == 0 || _logPath == null ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Content = "Schließen";
        CancelButton.IsEnabled = true;
        RemoveButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The delegate may report from a background thread; Invoke moves the update onto the UI thread
    /// and blocks the caller until the line has been added.
    /// </summary>
    private void Melden(string zeile) => Dispatcher.Invoke(() =>
    {
        ProgressItems.Add(zeile);
        ProgressList.ScrollIntoView(zeile);
    });

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        if (_logPath == null)
        {
            return;
        }

        ShellOpen.Try(_logPath, meldung => ResultText.Text = meldung);
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // The close button is disabled during the run, so this branch only fires before removal
        // has started.
        if (!_fertig)
        {
            ExitCode = 2;
        }

        Close();
    }
}
