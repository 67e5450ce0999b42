using Evralin.Runtime.Common.Slots;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;

namespace Evralin.Tests.Updater;

/// <summary>
/// Tests in one xUnit collection run one after another. This keeps them from sharing ports and
/// processes.
/// </summary>
[Collection("Host und Updater")]
public class UpdaterRoleTests
{
    [Fact]
    public void RunningUpdater_BuildsTheOfferedSlot_ReportsTheLicenceRefusal_AndSendsAPinRequest()
    {
        using var world = new UpdateWorld();
        world.Publish("1.0.0");
        // 1.0.0 is the active slot, so the updater is expected to use the jump package rather than
        // the full archive.
        world.Publish("1.1.0", from: "1.0.0");
        world.StartServer();
        var paths = world.Paths;
        string[] args = ["updater", "--watch", "--root", world.Data, "--install-root", world.Install];
        world.Start("ZalneTro.dll", args, world.TestEnvironment());

        UpdateWorld.WaitFor(() => File.Exists(paths.SlotReadyFile));
        Assert.True(AtomicFile.TryReadJson<SlotReady>(paths.SlotReadyFile, out var ready));
        Assert.Equal("1.1.0", ready.Slot);
        // An empty result means every file matches the slot index, with no extra files.
        Assert.Empty(SlotHashVerifier.Verify(paths.SlotDir("1.1.0"), world.Index("1.1.0"), expectExact: true));
        Assert.True(File.Exists(paths.SlotStatFile("1.1.0")));
        Assert.False(File.Exists(paths.DownloadProgressFile));
        Assert.Contains("\"ringVersion\": \"1.1.0\"", File.ReadAllText(paths.PinStateFile));
        Assert.Contains("\"version\": \"1.1.0\"", File.ReadAllText(paths.VersionsAvailableFile));
        UpdateWorld.WaitFor(() => world.ServerLog.Contains("GET /files/1.1.0/jump-1.0.0.tar.zst"), 5);
        Assert.DoesNotContain("full.tar.zst", world.ServerLog);
        // The licence refusal must appear both in a server report and in the updater's own log.
        UpdateWorld.WaitFor(() => Directory.Exists(world.Reports)
            && Directory.GetFiles(world.Reports).Any(f => File.ReadAllText(f).Contains("Lizenzserver lehnt ab")));
        Assert.Contains("Lizenzserver lehnt ab", File.ReadAllText(Directory.GetFiles(Path.Combine(world.Data, "logs"), "agent-updater-*.log").Single()));

        Assert.Equal(0, world.Run("ZalneTro.dll", args, world.TestEnvironment()));
        // Without --root and the test environment, the updater exits with 11.
        Assert.Equal(11, world.Run("ZalneTro.dll", ["updater", "--watch", "--install-root", world.Install]));

        using var tree = new StringWriter();
        var env = new global::Switch.SwitchEnvironment(() => true, "", tree, tree, () => DateTimeOffset.UtcNow, _ => Task.CompletedTask, "h");
        // The pin request is sent by the running updater. The mirror then shows the pin at
        // sequence 1 and the request file is gone.
        Assert.Equal(0, global::Switch.SwitchCommand.Run(["--to", "1.0.0", "--pin", "--root", world.Data, "--install-root", world.Install], env));
        UpdateWorld.WaitFor(() => global::Updater.PinSync.ReadMirror(paths)?.Pin?.Version == "1.0.0");
        Assert.Equal(1, global::Updater.PinSync.ReadMirror(paths)!.Seq);
        Assert.False(File.Exists(paths.PinRequestFile));
    }
}
