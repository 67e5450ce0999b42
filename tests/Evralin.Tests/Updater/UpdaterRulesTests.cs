using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Updater;

namespace Evralin.Tests.Updater;

public class UpdaterRulesTests
{
    private static void Request(UpdaterPaths paths, string action, string? version, int basedOnSeq) =>
        AtomicFile.WriteJson(paths.PinRequestFile, new PinRequest(1, Guid.NewGuid().ToString(), action, version, null, null,
            false, basedOnSeq, "2026-12-10T12:00:00Z"));

    [Fact]
    public void PinSync_SupersededRejectedAndFailed()
    {
        using var world = new UpdateWorld();
        world.Publish("1.1.0");
        world.StartServer();
        var paths = world.Paths;
        var reports = new ReportLog();
        using var client = new PinClient(world.Base, world.Identity, new UpdaterOptions(), world.Log.Add);

        // This release is based on sequence 1 while the mirror is at 0. The request is removed and
        // nothing changes.
        Request(paths, "release", null, 1);
        PinSync.SendPending(paths, client, reports, world.Log.Add);
        Assert.False(File.Exists(paths.PinRequestFile));
        Assert.Equal(0, PinSync.ReadMirror(paths)!.Seq);

        Request(paths, "pin", "9.9.9", 0);
        PinSync.SendPending(paths, client, reports, world.Log.Add);
        Assert.False(File.Exists(paths.PinRequestFile));
        // Single also proves the earlier request produced no report.
        Assert.Equal("festlegung-nicht-umsetzbar", Assert.Single(reports.Reports).Event);

        // Nothing listens on a fresh free port. When sending fails, the request stays on disk for
        // a later retry.
        using var unreachable = new PinClient($"http://127.0.0.1:{UpdateWorld.FreePort()}", world.Identity, new UpdaterOptions(), world.Log.Add);
        Request(paths, "release", null, 0);
        PinSync.SendPending(paths, unreachable, reports, world.Log.Add);
        Assert.True(File.Exists(paths.PinRequestFile));
    }

    [Fact]
    public void QueuedSlotReady_DiscardsWhatNoLongerApplies_ButKeepsALiveLocalRequest()
    {
        using var world = new UpdateWorld();
        var paths = world.Paths;
        world.CopySlot("1.1.0");
        var now = DateTimeOffset.UtcNow;

        // A local request for a slot that exists is kept even when the pin names another version.
        SlotReadyWriter.Write(paths.SlotReadyFile, "1.1.0", "normal", now, source: "local");
        Assert.False(QueuedSlotReady.DiscardOnNoUpdate(paths, world.Log.Add));
        Assert.False(QueuedSlotReady.DiscardIfNotPinned(paths, world.Log.Add, "1.2.0"));
        Assert.True(QueuedSlotReady.IsLocalPending(paths, world.Log.Add, out _));
        // Twenty-five hours on, the same request no longer counts as pending, and its file is
        // removed.
        Assert.False(QueuedSlotReady.IsLocalPending(paths, world.Log.Add, out _, now + TimeSpan.FromHours(25)));
        Assert.False(File.Exists(paths.SlotReadyFile));

        // Slot 1.2.0 was never copied, so even a local request for it is discarded.
        SlotReadyWriter.Write(paths.SlotReadyFile, "1.2.0", "normal", now, source: "local");
        Assert.True(QueuedSlotReady.DiscardOnNoUpdate(paths, world.Log.Add));

        // Without source local, a request for a version other than the pinned one is discarded.
        SlotReadyWriter.Write(paths.SlotReadyFile, "1.1.0", "normal", now);
        Assert.True(QueuedSlotReady.DiscardIfNotPinned(paths, world.Log.Add, "1.2.0"));
        SlotReadyWriter.Write(paths.SlotReadyFile, "1.1.0", "normal", now);
        AtomicFile.WriteJson(paths.FailedSlotsFile, new FailedSlots([new FailedSlotEntry("1.1.0", "2026-12-10T00:00:00Z", 0, "badVersion")]));
        // Passing 1.1.0 keeps the request. Without it, the entry marked badVersion in FailedSlots
        // causes the discard.
        Assert.False(QueuedSlotReady.DiscardIfBadVersion(paths, world.Log.Add, "1.1.0"));
        Assert.True(QueuedSlotReady.DiscardIfBadVersion(paths, world.Log.Add));
        SlotReadyWriter.Write(paths.SlotReadyFile, "1.1.0", "normal", now);
        // Unlike the local request above, a non-local one is discarded on no update even though
        // the slot exists.
        Assert.True(QueuedSlotReady.DiscardOnNoUpdate(paths, world.Log.Add));
    }

    [Fact]
    public void SlotJanitor_KeepsActivePreviousNewAndFreshPartial()
    {
        using var world = new UpdateWorld();
        var paths = world.Paths;
        foreach (var dir in new[] { "0.8.0", "0.9.0", "1.1.0", "1.2.0.partial", "0.7.0.partial" })
        {
            Directory.CreateDirectory(Path.Combine(paths.VersionsDir, dir));
        }
        // Backdated eight days so this partial counts as stale, while 1.2.0.partial stays fresh.
        Directory.SetLastWriteTime(Path.Combine(paths.VersionsDir, "0.7.0.partial"), DateTime.Now.AddDays(-8));
        File.WriteAllText(paths.LauncherStateFile,
            """{"activeSlot":"1.0.0","previousSlot":"0.9.0","lastFlipAt":"2026-12-01T00:00:00Z","lastFlipConfirmed":true}""");

        // Active 1.0.0 and previous 0.9.0 come from the launcher state, and 1.1.0 is passed in.
        // 0.8.0 and the stale partial are removed.
        new SlotJanitor(paths, new UpdaterOptions(), world.Log.Add).CleanUp("1.1.0");

        Assert.Equal(["0.9.0", "1.0.0", "1.1.0", "1.2.0.partial"],
            Directory.GetDirectories(paths.VersionsDir).Select(Path.GetFileName).Order());
    }
}
