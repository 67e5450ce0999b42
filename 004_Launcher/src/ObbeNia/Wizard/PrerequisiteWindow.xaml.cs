/*
 * Shows the result of the runtime check. Only when the decision offers an install does the user
 * get to run the given install action, which runs on a worker thread. On success RestartRequested
 * becomes true and the window closes; on failure the window switches to a close-only state. While
 * `_laeuft` is set, every close attempt is cancelled.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using ObbeNia.Core.Steps;

namespace ObbeNia.Wizard;

/// <summary>
/// VC-Runtime-Vorabprüfung vor irgendeiner Änderung am System: fehlt die Laufzeit, wird
/// sie auf Wunsch still nachinstalliert und danach ein Neustart des Assistenten angefordert.
/// Legt <see cref="RestartRequested"/> fest.
/// </summary>
[SupportedOSPlatform("windows")]
public partial class PrerequisiteWindow : Window
{
    private readonly Action? _install;
    private bool _laeuft;

    public bool RestartRequested { get; private set; }

    public PrerequisiteWindow(VcRuntimeGateDecision decision, Action install)
    {
        // Any other decision drops the action, which leaves the window close-only.
        _install = decision.Action == VcRuntimeGateAction.OfferInstall ? install : null;
        InitializeComponent();
        MessageText.Text = decision.Message;
        if (_install == null)
        {
            // Es gibt nichts zu beheben — nur „Schließen“.
            InstallButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Schließen";
            HeaderSubtitle.Text = "Das Setup kann nicht fortgesetzt werden";
        }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        if (_install == null) { return; }
        _laeuft = true;
        InstallButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        StatusText.Text = "Die Runtime wird installiert (Microsoft-Installer, still) — das dauert gewöhnlich unter einer Minute …";
        Progress.Visibility = Visibility.Visible;
        StatusBox.Visibility = Visibility.Visible;
        HeaderSubtitle.Text = "Bitte warten";
        try
        {
            // Task.Run keeps the UI thread free for the progress display. An exception from the
            // action resurfaces at the await and lands in the catch.
            await Task.Run(_install);
            RestartRequested = true;
            // Cleared before Close; otherwise OnClosing would cancel this close.
            _laeuft = false;
            Close();
        }
        catch (Exception ex)
        {
            _laeuft = false;
            Progress.Visibility = Visibility.Collapsed;
            // Setup step errors show only their message, while other exceptions add their type
            // name, for example "(IOException)".
            StatusText.Text = ex is SetupStepException
                ? "Installation fehlgeschlagen: " + ex.Message
                : $"Installation fehlgeschlagen ({ex.GetType().Name}): " + ex.Message;
            HeaderSubtitle.Text = "Das Setup kann nicht fortgesetzt werden";
            InstallButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Schließen";
            CancelButton.IsEnabled = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Blocks closing only while the install action is running.
        if (_laeuft)
        {
            e.Cancel = true;
        }
    }
}
