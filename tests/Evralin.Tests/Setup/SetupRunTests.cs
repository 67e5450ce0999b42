using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Slots;
using ObbeNia.Core;
using ObbeNia.Core.Docker;
using ObbeNia.Core.Steps;

namespace Evralin.Tests.Setup;

/// <summary>The setup's command-line jobs on the Windows machine stand-in, against the licence and update server stand-in.</summary>
[Collection("Host und Updater")]
public sealed class SetupRunTests
{
    [Fact]
    public void SilentInstall_EndsAtTheLicenceServersRefusal_WithASupportBundle()
    {
        using var world = new SetupWorld();
        // The licence server refuses the key, so a full silent run stops at LicenseRejected, yet
        // still writes its log and one support bundle and never stores license.json.
        var (exit, output) = world.SetupHost("/SILENT", world.Config);

        Assert.Equal((int)SetupExitCode.LicenseRejected, exit);
        // The note about "updateServerUrl" is expected in the output even though the run fails.
        Assert.Contains("HINWEIS: \"updateServerUrl\"", output);
        Assert.Contains("Lizenz abgelehnt: Stand-in", output);
        // The setup log path is taken from the "Setup-Log:" output line.
        var setupLog = Regex.Match(output, "Setup-Log: (.+)").Groups[1].Value.Trim();
        Assert.Contains("Lizenz abgelehnt: Stand-in", File.ReadAllText(setupLog));
        Assert.Single(Directory.GetFiles(world.Root, "support-bundle-*.zip"));
        Assert.False(File.Exists(Path.Combine(world.State, "license.json")));
    }

    [Fact]
    public void SilentAnswerFile_WithoutTheLicenceKey_IsRefusedWithExit1_BeforeAnythingIsInstalledOrBundled()
    {
        using var world = new SetupWorld();
        // Without licenseKey the config load fails with exit 1, before install or data roots or a
        // support bundle exist.
        File.WriteAllText(world.Config, File.ReadAllText(world.Config).Replace("\"licenseKey\":\"abcde-fghij-klmno-pqrst-uvwxy\",", ""));
        var (exit, output) = world.SetupHost("/SILENT", world.Config);

        Assert.Equal(1, exit);
        Assert.Contains($"Pflichtfelder fehlen in \"{world.Config}\": licenseKey", output);
        Assert.Empty(Directory.GetFiles(world.Root, "support-bundle-*.zip"));
        Assert.False(Directory.Exists(world.Install) || Directory.Exists(world.Data));
    }

    [Fact]
    public void SilentDockerMigration_WhoseCheckOnlyStartedTheDatabase_EndsAtTheLicenceRefusal_WithDockerAndTheInstallRootAsBefore()
    {
        using var world = new SetupWorld();
        // The database starts stopped, so the migration check itself starts it; after the licence
        // refusal docker.json, the scheduled tasks and a file already in the install root must be
        // as before, and the status reads Aborted.
        SetupWorld.MakeDocker(world.State, dbRunning: false);
        string Machine(string file) => File.ReadAllText(Path.Combine(world.State, file));
        var (docker, tasks) = (JsonNode.Parse(Machine("docker.json")), Machine("scheduled-tasks.json"));
        File.WriteAllText(world.Config, File.ReadAllText(world.Config).Replace("{\"licenseKey\"", "{\"dockerMigration\":\"migrate\",\"licenseKey\""));
        var kept = Path.Combine(world.Install, "bleibt.txt");
        Directory.CreateDirectory(world.Install);
        File.WriteAllText(kept, "");

        var (exit, output) = world.SetupHost("/SILENT", world.Config);

        Assert.Equal((int)SetupExitCode.LicenseRejected, exit);
        Assert.Contains("start hevos-db", Machine("docker.log"));
        Assert.True(JsonNode.DeepEquals(docker, JsonNode.Parse(Machine("docker.json"))), output);
        Assert.Equal(tasks, Machine("scheduled-tasks.json"));
        Assert.True(File.Exists(kept));
        Assert.Equal(DockerMigrationResult.Aborted, DockerMigrationStatusFile.Read(Path.Combine(world.State, "docker-migration.json"))!.Result);
    }

    [Fact]
    public async Task FirstSlot_WithoutAReleasedVersion_EndsWithExit5()
    {
        using var world = new SetupWorld();
        // Without a released 1.0.0 only FirstSlotStep runs; it ends with 5 and creates no current
        // junction.
        Directory.Delete(Path.Combine(world.Releases, "1.0.0"), recursive: true);
        var (engine, ctx) = SetupCommandLine.Compose(world.Platform(), SilentConfig.Load(world.Config).Config!.ToInputs(), world.Exe,
            "silent", world.Write);

        var result = await new SetupEngine([engine.Steps.OfType<FirstSlotStep>().Single()], []).RunAsync(ctx);

        Assert.Equal(5, result.ExitCode);
        Assert.False(Directory.Exists(ctx.Paths.CurrentJunction));
    }

    [Fact]
    public async Task BehindTheLicenceCheck_SetupInstalls_RepairMends_AndUninstallRemoves()
    {
        using var world = new SetupWorld();
        var (engine, ctx) = world.Compose();
        var inputs = ctx.Inputs;

        // Only the steps behind the licence check run, with the engine's own failure handlers.
        var result = await new SetupEngine([.. SetupWorld.BehindLicence(engine)], engine.FailureHandlers).RunAsync(ctx);

        var paths = ctx.Paths;
        Assert.True(result.Success, result.Message + string.Join("\n", world.Log));
        Assert.Equal(paths.SlotDir("1.0.0"), Directory.ResolveLinkTarget(paths.CurrentJunction, true)!.FullName);
        Assert.True(AtomicFile.TryReadJson<LauncherState>(paths.LauncherStateFile, out var launcher) && launcher.ActiveSlot == "1.0.0");
        Assert.True(AtomicFile.TryReadJson<SiteConfig>(paths.SiteConfigFile, out var site) && site.App.Port == inputs.AppPort);
        Assert.True(File.Exists(Path.Combine(paths.ConfigDir, "mongo.json")) && File.Exists(paths.LauncherBootstrapFile));
        var services = File.ReadAllText(Path.Combine(world.State, "services.json"));
        Assert.All(new[] { "EvralinLauncher", "evralin-db", "evralin-app" }, name => Assert.Contains(name, services));
        Assert.Contains("1.0.0", File.ReadAllText(Path.Combine(world.State, "arp.json")));
        Assert.True(AtomicFile.TryReadJson<HealthStatus>(Path.Combine(paths.StateDir, "health.json"), out var health)
                    && health.Status == HealthState.Healthy);
        Assert.Contains("skymedadmin", File.ReadAllText(paths.InitialAccountFile));

        // Repair must recreate the deleted bootstrap file and repoint a junction aimed at a
        // missing directory.
        File.Delete(paths.LauncherBootstrapFile);
        JunctionManager.PointTo(paths.CurrentJunction, Path.Combine(world.Root, "nirgends"));
        Assert.Equal(0, await SetupCommandLine.RepairAsync(world.Platform(), world.Exe, world.Install, world.Data, world.Write, default));
        Assert.True(File.Exists(paths.LauncherBootstrapFile));
        Assert.Equal(paths.SlotDir("1.0.0"), Directory.ResolveLinkTarget(paths.CurrentJunction, true)!.FullName);

        // With the slot itself gone repair cannot mend the junction and returns 1; the slot is
        // moved back so uninstall starts from a whole install.
        Directory.Move(paths.SlotDir("1.0.0"), paths.SlotDir("1.0.0") + ".weg");
        Assert.Equal(1, await SetupCommandLine.RepairAsync(world.Platform(), world.Exe, world.Install, world.Data, world.Write, default));
        Assert.Contains(world.Log, line => line.StartsWith("Junction: current ist defekt"));
        Directory.Move(paths.SlotDir("1.0.0") + ".weg", paths.SlotDir("1.0.0"));

        // Uninstall removes the install root, the services and the arp entry but keeps the data
        // root's site config.
        Assert.Equal(0, await SetupCommandLine.UninstallAsync(world.Platform(), world.Exe, world.Install, world.Data, false,
            world.Write, default));
        Assert.False(Directory.Exists(world.Install));
        Assert.True(File.Exists(paths.SiteConfigFile));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(world.State, "services.json")).Trim());
        Assert.False(File.Exists(Path.Combine(world.State, "arp.json")));
    }

    [Fact]
    public async Task BehindTheLicenceCheck_DockerMigrationHandsTheDumpToTheHost_AndEndsMigrated()
    {
        using var world = new SetupWorld();
        SetupWorld.MakeDocker(world.State);
        var (engine, ctx) = world.Compose(DockerMigrationMode.Migrate);

        // engine.Steps[0] runs ahead of the steps behind the licence check.
        var result = await new SetupEngine([engine.Steps[0], .. SetupWorld.BehindLicence(engine)], engine.FailureHandlers).RunAsync(ctx);

        Assert.True(result.Success, result.Message + string.Join("\n", world.Log));
        var journal = new DockerMigrationJournal(ctx.Paths.StateDir).Load();
        Assert.True(journal.Completed);
        // The journal's hash must match the dump file as written.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(journal.DumpPath!))), journal.DumpSha256);
        var docker = File.ReadAllText(Path.Combine(world.State, "docker.json"));
        // The pattern relies on indented docker.json: both containers end stopped with restart
        // "no", and only the protected task stays enabled.
        Assert.Equal(2, Regex.Count(docker, "\"running\": false,\\s+\"restart\": \"no\""));
        var tasks = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(Path.Combine(world.State, "scheduled-tasks.json")))!;
        Assert.Equal([DockerNames.ProtectedTask], tasks.Where(task => task.Value).Select(task => task.Key));
        var status = DockerMigrationStatusFile.Read(Path.Combine(world.State, "docker-migration.json"))!;
        // Row counts must be equal before and after the restore.
        var counts = new Dictionary<string, long> { ["patients"] = 3, ["visits"] = 1 };
        Assert.Equal(DockerMigrationResult.Migrated, status.Result);
        Assert.Equal(counts, status.CountsBefore);
        Assert.Equal(counts, status.CountsAfter);
    }

    [Fact]
    public async Task FailedRestore_RollsDockerBackInReverseOrder_AndAnUnreadableJournalEndsIn9()
    {
        using var world = new SetupWorld();
        SetupWorld.MakeDocker(world.State);
        string Machine(string file) => File.ReadAllText(Path.Combine(world.State, file));
        var (docker, tasks) = (JsonNode.Parse(Machine("docker.json")), Machine("scheduled-tasks.json"));
        var (engine, ctx) = world.Compose(DockerMigrationMode.Migrate);
        var steps = new[] { engine.Steps[0] }.Concat(SetupWorld.BehindLicence(engine)).ToList();
        // Everything up to FirstSlotStep runs first and must succeed, leaving a dump that is then
        // corrupted.
        Assert.True((await new SetupEngine([.. steps.TakeWhile(step => step is not FirstSlotStep)], []).RunAsync(ctx)).Success);
        File.AppendAllText(new DockerMigrationJournal(ctx.Paths.StateDir).Load().DumpPath!, "beschädigt");
        // Lines logged so far are skipped below, so only calls made by the rollback are compared.
        var calls = File.ReadAllLines(Path.Combine(world.State, "docker.log")).Length;

        var result = await new SetupEngine([.. steps.SkipWhile(step => step is not FirstSlotStep)], engine.FailureHandlers).RunAsync(ctx);

        // The corrupted dump surfaces at the service start step with exit 8.
        Assert.Equal((8, "Dienst starten und auf healthy warten (§13.3/7)"), (result.ExitCode, result.FailedStep));
        var status = Path.Combine(world.State, "docker-migration.json");
        Assert.Equal(DockerMigrationResult.RolledBack, DockerMigrationStatusFile.Read(status)!.Result);
        // One discarded mongo directory remains, the install root is gone and docker.json is
        // identical.
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(ctx.Paths.DataMongoDir)!, "mongo.discarded-*"));
        Assert.False(Directory.Exists(world.Install));
        Assert.True(JsonNode.DeepEquals(docker, JsonNode.Parse(Machine("docker.json"))));
        // Whitespace is stripped from the rewritten tasks file, so only its formatting may differ
        // from the original.
        Assert.Equal(tasks, Machine("scheduled-tasks.json").Replace(" ", "").Replace("\n", ""));
        // Restart policies come back before any container starts, and the database starts before
        // the server; inspect calls are reads and are ignored.
        Assert.Equal(["update --restart=always hevos-db", "update --restart=unless-stopped hevos-server", "start hevos-db", "start hevos-server"],
            File.ReadLines(Path.Combine(world.State, "docker.log")).Skip(calls).Where(call => !call.StartsWith("inspect")));

        // A journal that no longer parses makes the rollback handler end with 9 and
        // RollbackFailed, whatever exit code it was handed.
        File.WriteAllText(new DockerMigrationJournal(ctx.Paths.StateDir).Path, "{ kaputt");
        Assert.Equal(9, (await new DockerMigrationRollback().HandleAsync(ctx, result with { ExitCode = 1 }, default)).ExitCode);
        Assert.Equal(DockerMigrationResult.RollbackFailed, DockerMigrationStatusFile.Read(status)!.Result);
    }
}
