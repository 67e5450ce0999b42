using System.Text.Json.Nodes;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using ObbeNia.Core;
using ObbeNia.Core.Docker;
using ObbeNia.Core.Steps;
using Stubs.SetupHost;

namespace Evralin.Tests.Setup;

public class SetupRulesTests
{
    /// <summary>
    /// The key's space and lower case are normalised to 25 upper-case letters. With Docker unset,
    /// Settings leads straight to Summary; once Docker is found, Next from Settings enters the
    /// migration page, leaving it forwards accepts the migration, and coming back to it clears the
    /// acceptance. Progress allows neither direction.
    /// </summary>
    [Fact]
    public void WizardFlow_ShowsTheDockerPageOnlyWhenFoundAndAcceptsItOnNext()
    {
        var flow = new WizardFlow { LicenseKey = "abcde fghij-klmno-pqrst-uvwxy", InstallRoot = "/opt/evralin", DataRoot = "/srv/evralin" };
        flow.Next();
        flow.Next();
        Assert.Equal(WizardPage.Settings, flow.Current);
        flow.Next();
        Assert.Equal(WizardPage.Summary, flow.Current);
        flow.Back();
        flow.Docker = new WizardDockerInfo(true, null, "");
        flow.Next();
        Assert.Equal(WizardPage.DockerMigration, flow.Current);
        flow.Next();
        Assert.True(flow.DockerMigrationAccepted);
        // BackupRoot stays null because the flow never set one.
        var inputs = flow.BuildInputs();
        Assert.Equal(("ABCDEFGHIJKLMNOPQRSTUVWXY", null, DockerMigrationMode.Migrate), (inputs.LicenseKey, inputs.BackupRoot, inputs.DockerMigration));
        flow.Back();
        Assert.Equal((WizardPage.DockerMigration, false), (flow.Current, flow.DockerMigrationAccepted));
        flow.Next();
        flow.Next();
        Assert.Equal(WizardPage.Progress, flow.Current);
        Assert.False(flow.CanNext || flow.CanBack);
    }

    /// <summary>
    /// Each fix uncovers the next hint: "ABCDE-FGHIJ" counts 10 letters, dashes excluded; a
    /// rejection hint stays until cleared; 70000 is above the 65535 port limit; plain http is
    /// refused for a remote licence server but accepted on loopback.
    /// </summary>
    [Fact]
    public void WizardFlow_HintsBlockNextUntilTheFieldsAreRight()
    {
        var flow = new WizardFlow { ExistingInstallation = true };
        Assert.Contains("bereits installiert", flow.ValidationHint);
        flow.ExistingInstallation = false;
        flow.Next();
        Assert.StartsWith("Bitte den Lizenzschlüssel", flow.ValidationHint);
        flow.LicenseKey = "ABCDE-FGHIJ";
        Assert.Contains("zu kurz: 10 statt 25", flow.ValidationHint);
        flow.LicenseKey = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";
        flow.OnLicenseRejected("gesperrt");
        Assert.Equal("Lizenz abgelehnt: gesperrt", flow.ValidationHint);
        flow.ClearLicenseRejection();
        flow.Next();
        flow.InstallRoot = flow.DataRoot = "/srv/evralin";
        Assert.Contains("verschieden", flow.ValidationHint);
        flow.InstallRoot = "evralin";
        Assert.Contains("absoluter Pfad", flow.ValidationHint);
        flow.InstallRoot = "/opt/evralin";
        flow.MongoPort = 70000;
        Assert.Contains("Ports", flow.ValidationHint);
        flow.MongoPort = 27017;
        flow.LicenseServerUrl = "http://lizenzen.example";
        Assert.Contains("Lizenzserver-URL erfordert HTTPS", flow.ValidationHint);
        flow.LicenseServerUrl = "http://127.0.0.1:8080";
        Assert.Null(flow.ValidationHint);
    }

    /// <summary>
    /// All four faults are reported together, not only the first: 26 letters, a relative
    /// backupRoot, appPort 0 and an unknown migration mode.
    /// </summary>
    [Fact]
    public void SilentConfig_RefusesBadValuesAndTurnsABlankBackupRootIntoNone()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, """
            {"licenseKey":"ABCDE-FGHIJ-KLMNO-PQRST-UVWXYZ","installRoot":"/opt/e","dataRoot":"/srv/e","backupRoot":"backup",
             "licenseServerUrl":"https://l.example","reportingUrl":"https://l.example/r","appPort":0,"dockerMigration":"bitte"}
            """);
        var (config, error) = SilentConfig.Load(file);
        Assert.Null(config);
        foreach (var reason in new[] { "zu lang: 26", "backupRoot muss", "appPort muss", "dockerMigration muss" }) Assert.Contains(reason, error);

        // Here a blank backupRoot becomes null, the missing appPort defaults to 443 and the mode
        // is read without regard to case.
        File.WriteAllText(file, """
            {"licenseKey":"ABCDE-FGHIJ-KLMNO-PQRST-UVWXY","installRoot":"/opt/e","dataRoot":"/srv/e","backupRoot":"",
             "licenseServerUrl":"https://l.example","reportingUrl":"https://l.example/r","dockerMigration":"MIGRATEIFPRESENT"}
            """);
        var inputs = SilentConfig.Load(file).Config!.ToInputs();
        File.Delete(file);
        Assert.Equal((null, 443, DockerMigrationMode.MigrateIfPresent), (inputs.BackupRoot, inputs.AppPort, inputs.DockerMigration));
    }

    /// <summary>
    /// Task.FromResult(Applied = true) records the call and completes; a failure is thrown from
    /// ApplyAsync itself, not returned as a faulted task.
    /// </summary>
    private sealed class Step(string name, StepStatus status, Exception? failure = null) : ISetupStep
    {
        public string Name => name;
        public bool Applied { get; private set; }
        public Task<StepStatus> CheckAsync(SetupContext ctx, CancellationToken ct) => Task.FromResult(status);
        public Task ApplyAsync(SetupContext ctx, CancellationToken ct) => failure is null ? Task.FromResult(Applied = true) : throw failure;
    }

    /// <summary>
    /// Keeps step and message, replaces only the exit code.
    /// </summary>
    private sealed class Rewrite : ISetupFailureHandler
    {
        public Task<SetupResult> HandleAsync(SetupContext ctx, SetupResult failed, CancellationToken ct) =>
            Task.FromResult(failed with { ExitCode = 8 });
    }

    [Fact]
    public async Task Engine_SkipsSatisfiedSteps_StopsAtTheFirstFailure_AndLetsTheHandlersRewriteIt()
    {
        var root = Directory.CreateTempSubdirectory("evralin-rules-").FullName;
        var ctx = Context(root);
        // "done" is satisfied and must never be applied; "later" sits behind the failure and must
        // never start.
        Step done = new("erfüllt", StepStatus.Satisfied), applied = new("angewandt", StepStatus.Pending),
             failing = new("scheitert", StepStatus.Pending, new SetupStepException("kaputt", 7)), later = new("danach", StepStatus.Pending);
        var engine = new SetupEngine([done, applied, failing, later], []);
        var events = new List<string>();
        engine.StepSatisfied += step => events.Add("✓" + step.Name);
        engine.StepStarted += step => events.Add("▶" + step.Name);
        engine.StepCompleted += step => events.Add("■" + step.Name);

        // The SetupStepException supplies exit code 7 and the message; with no handlers the result
        // passes through unchanged.
        Assert.Equal(new SetupResult(false, 7, "scheitert", "kaputt"), await engine.RunAsync(ctx));
        // A satisfied step raises only ✓, and the failing step raises ▶ without ■.
        Assert.Equal(["✓erfüllt", "▶angewandt", "■angewandt", "▶scheitert"], events);
        Assert.True(applied.Applied && !done.Applied && !later.Applied);
        // A plain IOException still yields a failed result naming the step, and the handler turns
        // its exit code into 8.
        var other = new SetupEngine([new Step("wirft", StepStatus.Pending, new IOException("Platte voll"))], [new Rewrite()]);
        Assert.Equal(new SetupResult(false, 8, "wirft", "Platte voll"), await other.RunAsync(ctx));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task ConfigurationStep_RestartsTheLauncherOnlyWhenMongoJsonIsNewOrChanged_AndKeepsWhatTheInputsDoNotKnow()
    {
        var root = Directory.CreateTempSubdirectory("evralin-rules-").FullName;
        var ctx = Context(root);
        // With no mongo.json yet, the first apply must ask for a launcher restart.
        await new ConfigurationStep().ApplyAsync(ctx, default);
        Assert.True(ctx.LauncherRestartRequired);
        Assert.True(AtomicFile.TryReadJson<SiteConfig>(ctx.Paths.SiteConfigFile, out var site));
        AtomicFile.WriteJson(ctx.Paths.SiteConfigFile, site with { App = site.App with { AdminToken = "geheim" } });

        // Same inputs again: mongo.json is unchanged, so no restart, and the hand-set admin token
        // survives while port 18001 and backup root /srv/b come from the inputs.
        var again = Context(root);
        await new ConfigurationStep().ApplyAsync(again, default);
        Assert.False(again.LauncherRestartRequired);
        Assert.True(AtomicFile.TryReadJson<SiteConfig>(ctx.Paths.SiteConfigFile, out site));
        Assert.Equal(("geheim", 18001, "/srv/b"), (site.App.AdminToken, site.App.Port, site.Backup.BackupRoot));

        // A new mongo port rewrites the URI in mongo.json and so requires a restart again.
        var moved = Context(root, mongoPort: 28017);
        await new ConfigurationStep().ApplyAsync(moved, default);
        Assert.True(moved.LauncherRestartRequired);
        Assert.True(AtomicFile.TryReadJson<MongoAccess>(Path.Combine(ctx.Paths.ConfigDir, "mongo.json"), out var mongo));
        Assert.Equal("mongodb://127.0.0.1:28017/evralin", mongo.Uri);
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task DockerCheck_RefusesAMissingMigrationAnswer_MigrateWithoutDocker_AndAnIncompleteDocker()
    {
        var root = Directory.CreateTempSubdirectory("evralin-rules-").FullName;
        SetupWorld.MakeDocker(Path.Combine(root, "machine"));
        async Task<int> Check(DockerMigrationMode? mode) =>
            (await new SetupEngine([new DockerMigrationPreflightStep()], []).RunAsync(Context(root, docker: mode))).ExitCode;

        // Exit 6 with Docker present and no answer (status DockerMigrationRequired), 7 for Migrate
        // with the server container missing, 10 for Migrate once the docker binary is gone, 0 for
        // MigrateIfPresent without Docker.
        Assert.Equal(6, await Check(null));
        Assert.Equal(DockerMigrationResult.DockerMigrationRequired, Status(root).Result);
        EditDocker(root, docker => docker["containers"]!.AsObject().Remove(DockerNames.ServerContainer));
        Assert.Equal(7, await Check(DockerMigrationMode.Migrate));
        File.Delete(Path.Combine(root, "machine", "docker"));
        Assert.Equal(10, await Check(DockerMigrationMode.Migrate));
        Assert.Equal(0, await Check(DockerMigrationMode.MigrateIfPresent));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task DockerPreconditions_RefuseAStoppedDaemon_MissingCredentials_AndFailingDockerCommands()
    {
        var root = Directory.CreateTempSubdirectory("evralin-rules-").FullName;
        SetupWorld.MakeDocker(Path.Combine(root, "machine"));
        var ctx = Context(root);
        async Task<DockerMigrationResult?> Refusal() =>
            (await new DockerPreconditions(ctx.Docker!, ctx.Probes, _ => { }).CheckAsync(ctx.Inputs, ctx.Paths.StateDir, default)).Failure;

        Assert.Null(await Refusal());
        // Edits accumulate, so each refusal also shows precedence: missing credentials outrank the
        // missing server container, and a stopped daemon outranks both.
        EditDocker(root, docker => docker["containers"]!.AsObject().Remove(DockerNames.ServerContainer));
        Assert.Equal(DockerMigrationResult.DockerDbNotReady, await Refusal());
        EditDocker(root, docker => docker["containers"]![DockerNames.DbContainer]!.AsObject().Remove("env"));
        Assert.Equal(DockerMigrationResult.DockerCredentialsMissing, await Refusal());
        EditDocker(root, docker => docker["daemon"] = "stopped");
        Assert.Equal(DockerMigrationResult.DockerUnreachable, await Refusal());
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task WizardDockerProbe_StartsAStoppedDatabaseToDescribeIt_AndRecoverAsyncStopsItAgain()
    {
        var root = Directory.CreateTempSubdirectory("evralin-rules-").FullName;
        SetupWorld.MakeDocker(Path.Combine(root, "machine"), dbRunning: false);
        var before = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "machine", "docker.json")));
        var ctx = Context(root);

        // The database starts stopped; the probe must start it to describe it.
        var info = await WizardDockerProbe.ProbeAsync(ctx.Docker!, ctx.Probes, ctx.Inputs, ctx.Paths.StateDir, _ => { }, default);
        Assert.True(info.Found && info.BlockingReason is null);
        Assert.Contains($"{DockerNames.ServerContainer}: läuft", info.Description);
        Assert.Contains($"{DockerNames.DbContainer}: gestoppt (für die Prüfung gestartet)", info.Description);
        Assert.Contains("Datenbankgröße: 0 MB", info.Description);

        // Recovery must return docker.json to its exact earlier content and remove the journal.
        await new DockerMigrationRollback().RecoverAsync(ctx, default);
        Assert.True(JsonNode.DeepEquals(before, JsonNode.Parse(File.ReadAllText(Path.Combine(root, "machine", "docker.json")))));
        Assert.False(new DockerMigrationJournal(ctx.Paths.StateDir).Exists);
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task RecoverAsync_RollsForwardAnOpenJournalWhoseRestoreIsDone()
    {
        var root = Directory.CreateTempSubdirectory("evralin-rules-").FullName;
        var ctx = Context(root);
        var journal = new DockerMigrationJournal(ctx.Paths.StateDir);
        // The journal is left open with the database container stopped, but the restore marker
        // says Done, so recovery completes the journal and reports Migrated with the marker's dump
        // path and counts.
        journal.Record(new JournalEntry(JournalEntryKind.ContainerStopped, DockerNames.DbContainer, "running"));
        var counts = new Dictionary<string, long> { ["patients"] = 3 };
        AtomicFile.WriteJson(Path.Combine(ctx.Paths.StateDir, "docker-restore.json"), new DockerRestoreMarker(DockerRestoreState.Done,
            "/srv/b/dump.archive.gz", "00", DockerNames.SourceDb, DockerNames.TargetDb, counts, "2026-01-01T00:00:00Z", CountsAfter: counts));

        await new DockerMigrationRollback().RecoverAsync(ctx, default);

        Assert.True(journal.Load().Completed);
        var status = Status(root);
        Assert.Equal((DockerMigrationResult.Migrated, 0, "/srv/b/dump.archive.gz"), (status.Result, status.ExitCode, status.DumpPath));
        Assert.Equal(counts, status.CountsAfter);
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task DockerDump_OntoAFullDisk_FailsInsteadOfReportingADump()
    {
        var root = Directory.CreateTempSubdirectory("evralin-rules-").FullName;
        SetupWorld.MakeDocker(Path.Combine(root, "machine"));
        // /dev/full fails every write for lack of space; bufferSize 0 sends each write straight to
        // the device, so the failure surfaces inside DumpAsync. Linux only.
        await using var full = new FileStream("/dev/full", FileMode.Open, FileAccess.Write, FileShare.Write, bufferSize: 0);

        await Assert.ThrowsAsync<IOException>(() =>
            new DockerOps(Context(root).Docker!.Cli).DumpAsync(new DockerSecrets("root", "geheim"), full, default));
        Directory.Delete(root, true);
    }

    private static DockerMigrationStatus Status(string root) =>
        DockerMigrationStatusFile.Read(Path.Combine(root, "machine", "docker-migration.json"))!;

    private static void EditDocker(string root, Action<JsonNode> edit)
    {
        var file = Path.Combine(root, "machine", "docker.json");
        var docker = JsonNode.Parse(File.ReadAllText(file))!;
        edit(docker);
        File.WriteAllText(file, docker.ToJsonString());
    }

    /// <summary>
    /// Every context shares app port 18001, backup root /srv/b and a machine tree under
    /// root/machine; only the mongo port and migration mode vary.
    /// </summary>
    private static SetupContext Context(string root, int mongoPort = 27017, DockerMigrationMode? docker = null) => SetupCommandLine.Compose(
        LinuxMachine.Platform(Path.Combine(root, "machine"), _ => { }),
        new SetupInputs("ABCDEFGHIJKLMNOPQRSTUVWXY", Path.Combine(root, "I"), Path.Combine(root, "D"), "/srv/b", "https://l.example",
            "https://l.example/r", 18001, mongoPort, "Praxis", docker),
        Path.Combine(root, "setup.exe"), "silent", _ => { }).Context;
}
