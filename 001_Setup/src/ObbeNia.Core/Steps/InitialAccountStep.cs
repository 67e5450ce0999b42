/*
 * Sets up the first application account and records its credentials in the initial-account file.
 * ApplyAsync picks the credentials in a fixed order: Docker environment values first, then an
 * existing file, then a freshly generated password. If the application API reports itself
 * available, the credentials are secured on disk first and then registered. Otherwise the account
 * is treated as already present, and only the credentials that are known get stored. Every outcome
 * is written to ctx.InitialAccount for later steps.
 */
using ObbeNia.Core.Docker;
using ObbeNia.Core.InitialAccount;

namespace ObbeNia.Core.Steps;

public sealed class InitialAccountStep : ISetupStep
{
    public const string DockerUserKey = "HEVOS_PVS_USER";
    public const string DockerPasswordKey = "HEVOS_PVS_PASS";

    public string Name => "Erstkonto skymedadmin einrichten";

    /// <summary>
    /// Always Pending, so the step runs on every setup pass and decides inside ApplyAsync what is
    /// actually needed.
    /// </summary>
    public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct)
        => Task.FromResult(StepStatus.Pending);

    public async Task ApplyAsync(SetupContext ctx, CancellationToken ct)
    {
        var api = ctx.InitialAccountApi;
        if (api is null)
        {
            ctx.Log("Erstkonto: keine Verbindung zur Anwendung vorgesehen — übersprungen.");
            return;
        }

        var file = ctx.Paths.InitialAccountFile;
        var docker = ReadDocker(ctx);
        // The existing file is read only when Docker supplied nothing, so Docker credentials win
        // and overwrite the file through Save.
        var existing = docker is null ? InitialAccountFile.TryRead(file) : null;

        if (await api.IsAvailableAsync(ct))
        {
            var creds = docker ?? existing ?? new InitialAccountCredentials(
                InitialAccountFile.DefaultUser, SecretGenerator.InitialAccountPassword(), InitialAccountOrigin.Generated);

            // Credentials that came from the file are only re-restricted, not rewritten, so the
            // file keeps its content. Docker and generated credentials are written out.
            if (creds.Origin == InitialAccountOrigin.ExistingFile)
            {
                Protect(ctx, file, creds);
            }
            else
            {
                Save(ctx, file, creds);
            }

            // Saving comes before registration on purpose: if the file cannot be secured, Guarded
            // throws before the application ever holds an account whose password is recorded
            // nowhere.
            var registration = await api.RegisterAsync(creds.User, creds.Password, ct);
            if (!registration.Success)
            {
                throw new SetupStepException(
                    "Die Anwendung hat das Erstkonto abgelehnt: " + Mask(registration.AppMessage, creds.Password));
            }

            ctx.Log($"Erstkonto {creds.User} angelegt ({Describe(creds.Origin)}); Zugangsdaten in {file}.");
            ctx.InitialAccount = new InitialAccountResult(
                InitialAccountOutcome.Created, creds.User, creds.Password, file);
            return;
        }

        // API not available: the account is assumed to exist already, and the result reports
        // AlreadyPresent with whatever credentials can be found.
        if (docker is not null)
        {
            Save(ctx, file, docker);
            ctx.Log($"Erstkonto {docker.User} kam mit der Docker-Datenbank; Zugangsdaten aus Docker in {file} abgelegt.");
            ctx.InitialAccount = new InitialAccountResult(
                InitialAccountOutcome.AlreadyPresent, docker.User, docker.Password, file);
        }
        else if (existing is not null)
        {
            Protect(ctx, file, existing);
            ctx.Log($"Erstkonto {existing.User} ist bereits eingerichtet; Zugangsdaten liegen in {file}.");
            ctx.InitialAccount = new InitialAccountResult(
                InitialAccountOutcome.AlreadyPresent, existing.User, existing.Password, file);
        }
        else
        {
            // Neither Docker nor a file supplied credentials, so the result has a null password
            // and a null file path.
            ctx.Log("Erstkonto skymedadmin bereits eingerichtet — Passwort nicht hinterlegt.");
            ctx.InitialAccount = new InitialAccountResult(
                InitialAccountOutcome.AlreadyPresent, InitialAccountFile.DefaultUser, null, null);
        }
    }

    private static InitialAccountCredentials? ReadDocker(SetupContext ctx)
    {
        // Docker credentials are only considered when both a Docker plan and Docker settings
        // exist. A missing env file, a missing key or an empty value also yields null.
        if (ctx.DockerPlan is null || ctx.Docker is null)
        {
            return null;
        }

        var envPath = DockerNames.EnvPath(ctx.Docker.ConfigRoot);
        try
        {
            if (!File.Exists(envPath))
            {
                return null;
            }

            var env = DockerEnvFile.Parse(File.ReadAllText(envPath));
            return env.TryGetValue(DockerUserKey, out var user)
                && env.TryGetValue(DockerPasswordKey, out var password)
                && user.Length > 0
                && password.Length > 0
                ? new InitialAccountCredentials(user, password, InitialAccountOrigin.Docker)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ctx.Log($"WARNUNG: {envPath} nicht lesbar ({ex.Message}) — Erstkonto-Zugangsdaten nicht aus Docker übernommen.");
            return null;
        }
    }

    private static void Save(SetupContext ctx, string file, InitialAccountCredentials creds)
        => Guarded(ctx, file, creds, () =>
        {
            InitialAccountFile.Write(file, creds, DateTimeOffset.Now,
                HttpInitialAccountApi.BaseUriFor(ctx.Inputs.AppPort).ToString());
            ctx.Hardening.RestrictSecretFile(file, null, ctx.Log);
        });

    private static void Protect(SetupContext ctx, string file, InitialAccountCredentials creds)
        => Guarded(ctx, file, creds, () => ctx.Hardening.RestrictSecretFile(file, null, ctx.Log));

    /// <summary>
    /// Wraps every failure except cancellation in a SetupStepException with exit code 1. The
    /// password is masked in the message, and the original exception is kept as inner.
    /// </summary>
    private static void Guarded(SetupContext ctx, string file, InitialAccountCredentials creds, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new SetupStepException(
                $"Zugangsdaten konnten nicht gesichert werden ({file}: {Mask(ex.Message, creds.Password)}) — Erstkonto NICHT angelegt.",
                1, ex);
        }
    }

    /// <summary>
    /// Example: the text "rejected abc" with password "abc" becomes "rejected ***". A null or empty
    /// text is replaced by a fixed placeholder.
    /// </summary>
    private static string Mask(string? text, string password)
        => string.IsNullOrEmpty(text)
            ? "(keine Begründung)"
            : text.Replace(password, "***", StringComparison.Ordinal);

    /// <summary>
    /// The default arm covers Generated and any other origin value.
    /// </summary>
    private static string Describe(InitialAccountOrigin origin) => origin switch
    {
        InitialAccountOrigin.Docker => "Zugangsdaten aus Docker übernommen",
        InitialAccountOrigin.ExistingFile => "Zugangsdaten aus vorhandener Datei",
        _ => "Passwort neu erzeugt",
    };
}
