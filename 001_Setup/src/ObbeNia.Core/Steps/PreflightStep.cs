/*
 * Checks the system requirements before installing. ApplyAsync gathers every failed check into one
 * list rather than stopping at the first: admin rights, Windows version, app port, free space on
 * the install and data drives, an existing installation, and license-server reachability. If
 * anything failed, it throws once with all findings. The exit code is 4 when the license server
 * was unreachable and 1 otherwise.
 */
using Evralin.Runtime.Common.Net;

namespace ObbeNia.Core.Steps;

public sealed class PreflightStep : ISetupStep
{
    public string Name => "Systemvoraussetzungen prüfen (§13.3/1)";

    /// <summary>
    /// Always Pending, so the checks run on every pass.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct)
        => Task.FromResult(StepStatus.Pending);

    public async Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        var findings = new List<string>();

        if (!ctx.Probes.IsAdministrator())
        {
            findings.Add("Das Setup benötigt Administrator-Rechte (Rechtsklick → „Als Administrator ausführen“).");
        }

        if (!ctx.Probes.IsWindowsVersionSupported(out var windowsReason))
        {
            findings.Add("Windows-Version nicht unterstützt: " + windowsReason + ".");
        }

        var existingInstallation = ExistingInstallation.IsPresent(ctx.Probes, ctx.Inputs.InstallRoot);
        var dockerOwnsPort = ctx.DockerPlan?.DockerOwnedPorts.Contains(ctx.Inputs.AppPort) ?? false;
        // The port check is skipped when an installation already exists or the Docker plan lists
        // the port as Docker-owned. In both cases the port is expected to be in use.
        if (!existingInstallation && !dockerOwnsPort && !ctx.Probes.IsPortFree(ctx.Inputs.AppPort, out var portOwner))
        {
            findings.Add($"Port {ctx.Inputs.AppPort} ist belegt ({portOwner}).");
        }

        foreach (var (label, root) in new[] { ("Installations", ctx.Inputs.InstallRoot), ("Daten", ctx.Inputs.DataRoot) })
        {
            var free = ctx.Probes.GetFreeBytes(root);
            if (free < ctx.Options.PreflightMinFreeBytes)
            {
                // Integer division to whole MiB: 1,572,864,000 free bytes show as 1500 MB.
                findings.Add($"Zu wenig freier Speicherplatz auf dem {label}-Laufwerk: {free / (1024L * 1024L)} MB frei, mindestens {ctx.Options.PreflightMinFreeBytes / (1024L * 1024L)} MB nötig.");
            }
        }

        // An existing installation is always a finding, so a fresh install aborts here and points
        // to repair or uninstall.
        if (existingInstallation)
        {
            findings.Add("Es existiert bereits eine Evralin-Installation (Dienst + Bootstrap-Datei). Für Reparatur „EvralinServerSetup.exe repair“, für Entfernung „EvralinServerSetup.exe uninstall“ verwenden.");
        }

        var licenseServerProblem = await ProbeAsync(ctx, ctx.Inputs.LicenseServerUrl, ct);
        var licenseServerUnreachable = licenseServerProblem is not null;
        if (licenseServerUnreachable)
        {
            findings.Add("Lizenzserver nicht erreichbar: " + licenseServerProblem);
        }

        if (findings.Count > 0)
        {
            throw new SetupStepException(
                "Die Systemvoraussetzungen sind nicht erfüllt:\n - " + string.Join("\n - ", findings),
                licenseServerUnreachable ? 4 : 1);
        }

        ctx.Log("Preflight bestanden: Rechte, System, Platz und Lizenzserver erreichbar.");
    }

    /// <summary>
    /// Returns null on success, otherwise a readable problem text. Any HTTP response counts as
    /// reachable; the status code is not checked. Only the headers are awaited before the response
    /// is disposed.
    /// </summary>
    private static async Task<string?> ProbeAsync(SetupContext ctx, string url, CancellationToken ct)
    {
        // A URL that is neither HTTPS nor loopback is reported without sending any request.
        if (!HttpsPolicy.IsHttpsOrLoopback(url))
        {
            return "URL \"" + url + "\" erfordert HTTPS (http nur für Loopback-Testserver).";
        }

        try
        {
            // The linked source combines the caller's token with the probe timeout. Reaching the
            // timeout shows up as a cancellation exception, which the catch below turns into a
            // finding.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ctx.Options.PreflightProbeTimeout);
            using var response = await ctx.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }
}
