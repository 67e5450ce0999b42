namespace Evralin.Tests.Host;

[Collection("Host und Updater")]
public class HostRoleTests
{
    [Fact]
    public void RunningHost_StartsDbThenApp_RestartsWhatDies_AndStopsAppThenDb()
    {
        using var world = new HostWorld();
        var paths = world.Paths;
        var appPid = Path.Combine(paths.DataAppDir, "app.pid");
        var stranger = world.Start("sleep", ["300"]);
        File.WriteAllText(paths.MongodPidFile, stranger.Id.ToString());
        File.SetLastWriteTime(paths.MongodPidFile, DateTime.Now.AddMinutes(-1));
        var host = world.StartHost();

        UpdateWait(() => world.Healthy());
        var hostLog = Directory.GetFiles(paths.LogsDir, "agent-host-*.log").Single();
        UpdateWait(() => File.ReadAllText(hostLog).Contains("Updater endete mit 0"));
        var mongoLog = File.ReadAllText(Path.Combine(paths.MongoLogDir, "mongod.log"));
        // mongod.lock dated no later than app.pid shows the database came up before the app.
        Assert.True(File.GetLastWriteTimeUtc(Path.Combine(paths.DataMongoDir, "mongod.lock"))
                    <= File.GetLastWriteTimeUtc(appPid));
        Assert.Contains("waiting for connections", mongoLog);

        var firstApp = world.Pid(appPid);
        System.Diagnostics.Process.GetProcessById(int.Parse(firstApp)).Kill();
        // Only a non-empty pid that differs from the killed one counts as a restart.
        UpdateWait(() => world.Pid(appPid) is var p && p != "" && p != firstApp);

        var firstDb = world.Pid(paths.MongodPidFile);
        System.Diagnostics.Process.GetProcessById(int.Parse(firstDb)).Kill();
        UpdateWait(() => File.ReadAllText(hostLog).Contains("Kette nach mongod-Tod wieder aufgebaut"));
        Assert.NotEqual(firstDb, world.Pid(paths.MongodPidFile));

        HostWorld.Terminate(host);
        Assert.Equal(0, host.ExitCode);
        Assert.Contains("POST /api/shutdown", File.ReadAllText(world.AppLog));
        Assert.EndsWith("shutdown", File.ReadAllLines(Path.Combine(paths.MongoLogDir, "mongod.log"))[^1]);
        Assert.False(File.Exists(paths.MongodPidFile));
        Assert.False(stranger.HasExited);

        Assert.Equal(11, world.Run("dotnet", [Path.Combine(AppContext.BaseDirectory, "ZalneTro.dll"), "host", "--root", world.Data]));
    }

    [Fact]
    public void ReadyUpdate_GoesThroughTheStepsToTheFlip_AndTheNewSlotConfirmsIt()
    {
        using var world = new HostWorld();
        world.Slot("1.1.0");
        var paths = world.Paths;
        var launcher = world.StartLauncher();
        UpdateWait(() => world.Healthy());

        // With immediate: true the flip does not wait for an update window.
        global::Updater.SlotReadyWriter.Write(paths.SlotReadyFile, "1.1.0", "normal", DateTimeOffset.UtcNow, immediate: true);

        UpdateWait(() => world.Healthy("1.1.0") && File.ReadAllText(paths.LauncherStateFile).Contains("\"lastFlipConfirmed\": true"));
        Assert.Contains("\"activeSlot\": \"1.1.0\"", File.ReadAllText(paths.LauncherStateFile));
        // After a confirmed flip the pre-update copy stays. In the rollback test below it is gone,
        // because it has been moved back into the data folder.
        Assert.True(Directory.Exists(Path.Combine(paths.BackupDir(new(BackupRoot: null)), "pre-update-1.1.0")));
        Assert.Equal(Path.Combine(world.Install, "versions", "1.1.0"), Directory.ResolveLinkTarget(Path.Combine(world.Install, "current"), true)!.FullName);
        Assert.All(System.Text.Json.JsonDocument.Parse(File.ReadAllText(paths.SwitchProgressFile)).RootElement.GetProperty("steps").EnumerateArray(),
            step => Assert.Equal("done", step.GetProperty("state").GetString()));
        Assert.False(File.Exists(paths.SlotReadyFile));
        UpdateWait(() => File.ReadAllText(world.AppLog).Contains("POST /api/update/apply {\"updateInfoId\":\"update-1.0.0\",\"applied\":true}"));
        UpdateWait(() => world.Report("success") is not null);
        UpdateWait(() => !File.Exists(paths.UpdateInProgressFile));

        HostWorld.Terminate(launcher);
        Assert.Equal(0, launcher.ExitCode);
    }

    [Fact]
    public void UpdateToASlotThatNeverGetsHealthy_EndsBackOnTheOldSlot_WithThePreUpdateData()
    {
        using var world = new HostWorld();
        world.Slot("1.1.0", "8", "unhealthy");
        var paths = world.Paths;
        // A 10 s confirm timeout lets the rollback happen within the wait.
        var launcher = world.StartLauncher("--confirm-timeout", "10");
        UpdateWait(() => world.Healthy());

        global::Updater.SlotReadyWriter.Write(paths.SlotReadyFile, "1.1.0", "normal", DateTimeOffset.UtcNow, immediate: true);
        UpdateWait(() => File.ReadAllText(paths.LauncherStateFile).Contains("\"activeSlot\": \"1.1.0\""));
        // This file stands for data written by the new slot. After rollback it must be gone from
        // the data folder and kept in the .failed-1.1.0 copy.
        var writtenByNewSlot = Path.Combine(paths.DataMongoDir, "nach-update.json");
        File.WriteAllText(writtenByNewSlot, "{}");

        UpdateWait(() => world.Report("rolled-back") is not null && world.Healthy());
        Assert.Contains("\"restored\": \"true\"", world.Report("rolled-back"));
        Assert.False(File.Exists(writtenByNewSlot));
        Assert.True(File.Exists(Path.Combine(paths.DataMongoDir + ".failed-1.1.0", "nach-update.json")));
        Assert.False(Directory.Exists(Path.Combine(paths.BackupDir(new(BackupRoot: null)), "pre-update-1.1.0")));
        Assert.Equal(Path.Combine(world.Install, "versions", "1.0.0"), Directory.ResolveLinkTarget(Path.Combine(world.Install, "current"), true)!.FullName);

        HostWorld.Terminate(launcher);
    }

    private static void UpdateWait(Func<bool> condition) => Evralin.Tests.Updater.UpdateWorld.WaitFor(condition);
}
