/*
 * Activates the license against the license server and stores the proof of activation. CheckAsync
 * counts the step as done only when the stored record matches the current key and MachineGuid and
 * its token still passes offline validation. In that case it reuses the token. ApplyAsync sends
 * the activation request and maps a rejection to exit code 3 and an unreachable server to exit
 * code 4. It validates the returned token offline before writing it to the license store and the
 * context.
 */
using ObbeNia.Core.License;
using ObbeNia.Core.Windows;

namespace ObbeNia.Core.Steps;

public sealed class LicenseActivationStep : ISetupStep
{
    public string Name => "Lizenz aktivieren (§13.3/2)";

    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct)
    {
        var stored = ctx.LicenseStore.Read();
        var machineGuid = ctx.Machine.GetMachineGuid();
        if (stored is not null
            && machineGuid is not null
            && stored.LicenseKey == ctx.Inputs.LicenseKey
            && string.Equals(stored.MachineGuid, machineGuid, StringComparison.OrdinalIgnoreCase)
            && LicenseTokenValidator.IsValid(stored.ActivationToken, machineGuid, ctx.Inputs.LicenseKey, ctx.LicenseKeys, ctx.Log))
        {
            // On this path only the token is put into the context. ctx.LicenseDocument is set only
            // after a real activation.
            ctx.ActivationToken = stored.ActivationToken;
            return Task.FromResult(StepStatus.Satisfied);
        }

        return Task.FromResult(StepStatus.Pending);
    }

    public async Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        var machineGuid = ctx.Machine.GetMachineGuid()
            ?? throw new SetupStepException(
                "Die Windows-Installations-ID (MachineGuid) ist nicht lesbar — ohne sie ist keine Aktivierung möglich (§13.2; es wird nie geraten).");

        using var client = new LicenseClient(ctx.Inputs.LicenseServerUrl, ctx.Options, ctx.Log);
        var result = await client.ActivateAsync(
            ctx.Inputs.LicenseKey, machineGuid, ctx.Machine.GetHostname(), ProductVersion(), ct);

        // Statuses other than Rejected and Unreachable fall through to offline validation.
        switch (result.Status)
        {
            case ActivationStatus.Rejected:
                throw new SetupStepException(
                    "Lizenz abgelehnt: " + result.Reason + ". Bitte den Schlüssel prüfen oder den Sytato-Support kontaktieren.", 3);
            case ActivationStatus.Unreachable:
                throw new SetupStepException(
                    "Aktivierung nicht möglich. " + result.Reason + " Nach der Korrektur das Setup erneut starten.", 4);
        }

        // Even a token just issued by the server must pass the same offline check as a stored one.
        // Failure uses the default exit code 1.
        if (!LicenseTokenValidator.IsValid(result.ActivationToken, machineGuid, ctx.Inputs.LicenseKey, ctx.LicenseKeys, ctx.Log))
        {
            throw new SetupStepException(
                "Der Aktivierungsnachweis des Lizenzservers besteht die Offline-Validierung nicht (Signatur/Maschine/Fingerprint) — Installation abgebrochen.");
        }

        ctx.LicenseStore.Write(new StoredLicense(
            ctx.Inputs.LicenseKey,
            result.ActivationToken,
            result.ActivatedAt ?? DateTimeOffset.UtcNow.ToString("O"),
            machineGuid));
        ctx.ActivationToken = result.ActivationToken;
        ctx.LicenseDocument = result.LicenseDocument;
        ctx.Log("Lizenz aktiviert und Nachweis abgelegt (Registry via ILicenseStore).");
    }

    private static string ProductVersion()
        => typeof(LicenseActivationStep).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
