using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Tests.Updater;
using Host;

namespace Evralin.Tests.Host;

public class HostRulesTests
{
    /// <summary>
    /// 02:30 at +01:00 lies inside the 02:00–04:00 window. AddHours(2) gives 04:30, outside it. For
    /// 23:00–03:00, AddHours(21) gives 23:30, which is inside.
    /// </summary>
    private static readonly DateTimeOffset Local = new(2026, 12, 10, 2, 30, 0, TimeSpan.FromHours(1));
    private static SlotReady Ready(string readyAt = "2026-12-10T00:00:00Z", string urgency = "normal", bool immediate = false) =>
        new("1.1.0", urgency, readyAt) { Immediate = immediate };
    private static readonly UpdateWindowConfig Nightly = new("auto-nightly", new NightlyWindow("02:00", "04:00"));

    [Fact]
    public void UpdateDecision_FlipsForHotfixImmediateWindowAndSchedule()
    {
        var manual = new UpdateWindowConfig("manual", null);
        Assert.True(UpdateDecision.ShouldFlipNow(Ready(urgency: "hotfix"), manual, null, Local));
        Assert.True(UpdateDecision.ShouldFlipNow(Ready(immediate: true), manual, null, Local));
        Assert.True(UpdateDecision.ShouldFlipNow(Ready(), Nightly, null, Local));
        Assert.False(UpdateDecision.ShouldFlipNow(Ready(), Nightly, null, Local.AddHours(2)));
        // A third argument set to the current time makes ShouldFlipNow true under manual.
        // ShouldRunAtBoot stays false with it.
        Assert.True(UpdateDecision.ShouldFlipNow(Ready(), manual, Local, Local));
        Assert.False(UpdateDecision.ShouldRunAtBoot(Ready(), manual, Local, Local));
        Assert.False(UpdateDecision.ShouldFlipNow(Ready(), manual, null, Local));
        var overMidnight = new UpdateWindowConfig("auto-nightly", new NightlyWindow("23:00", "03:00"));
        Assert.True(UpdateDecision.ShouldFlipNow(Ready(), overMidnight, null, Local));
        Assert.True(UpdateDecision.ShouldFlipNow(Ready(), overMidnight, null, Local.AddHours(21)));
        Assert.False(UpdateDecision.ShouldFlipNow(Ready(), overMidnight, null, Local.AddHours(2)));
    }

    [Fact]
    public void UpdateDecision_AtBoot_CatchesUpOnceTheWindowAfterReadyAtEnded_InLocalTime()
    {
        // ReadyAt 23:30 UTC = 00:30 local (+01:00): the next window ends 04:00 local on the 11th.
        var ready = Ready("2026-12-10T23:30:00Z");
        // At 01:30 local on the 11th the 02:00–04:00 window has not ended yet, so there is nothing
        // to catch up.
        Assert.False(UpdateDecision.ShouldRunAtBoot(ready, Nightly, null, new DateTimeOffset(2026, 12, 11, 1, 30, 0, TimeSpan.FromHours(1))));
        Assert.True(UpdateDecision.ShouldRunAtBoot(ready, Nightly, null, new DateTimeOffset(2026, 12, 11, 4, 30, 0, TimeSpan.FromHours(1))));
        // ReadyAt 03:30Z is 04:30 local, after that day's window closed. The next window ends on
        // the 12th, so at 04:45 there is nothing to catch up.
        Assert.False(UpdateDecision.ShouldRunAtBoot(Ready("2026-12-11T03:30:00Z"), Nightly, null,
            new DateTimeOffset(2026, 12, 11, 4, 45, 0, TimeSpan.FromHours(1))));
    }

    /// <summary>
    /// Positional order: slot, data, work, config, port, Mongo URI, local.env, server.env.
    /// </summary>
    private static PlaceholderContext Context(string dir) => new(Path.Combine(dir, "slot"), Path.Combine(dir, "data"),
        Path.Combine(dir, "work"), Path.Combine(dir, "config"), 3000, "mongodb://127.0.0.1:27017/evralin",
        Path.Combine(dir, "local.env"), Path.Combine(dir, "server.env"));

    [Fact]
    public void StartManifestLoader_ResolvesPlaceholders_AndMergesTheEnvironmentInOrder()
    {
        var dir = Directory.CreateTempSubdirectory("evralin-start-").FullName;
        File.WriteAllText(Path.Combine(dir, "start.json"), """
            {"schemaVersion":1,"entry":"{slot}/app/server.js","healthPath":"/api/health","shutdownPath":"/api/shutdown",
             "nodeArgs":["--max-old-space-size=512"],"env":{"PORT":"{port}","A":"manifest"},"envFile":"{configDir}/app.env",
             "mongoUriEnv":"MONGO_URI","serverEnvAllow":["FEATURE_X"]}
            """);
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        File.WriteAllText(Path.Combine(dir, "config", "app.env"), "A=file\nB='file'\n");
        File.WriteAllText(Path.Combine(dir, "server.env"), "EVRALIN_MODE=wartung\nFEATURE_X=1\nOTHER=nein\nB=server\n");
        File.WriteAllText(Path.Combine(dir, "local.env"), "EVRALIN_MODE=lokal\n");
        var skipped = new List<string>();

        // Merge rules shown here: manifest env beats the env file (A), and quotes are stripped
        // from the file (B). server.env passes only allowed keys, yet EVRALIN_MODE passes without
        // being listed, and local.env overrides it. Refused keys are collected in file order.
        var resolved = StartManifestLoader.Load(Path.Combine(dir, "start.json"), Context(dir), out var error, null, skipped);

        Assert.Null(error);
        Assert.Equal(Path.Combine(dir, "slot") + "/app/server.js", resolved!.Entry);
        Assert.Equal("3000", resolved.Env["PORT"]);
        Assert.Equal("manifest", resolved.Env["A"]);
        Assert.Equal("file", resolved.Env["B"]);
        Assert.Equal("mongodb://127.0.0.1:27017/evralin", resolved.Env["MONGO_URI"]);
        Assert.Equal("1", resolved.Env["FEATURE_X"]);
        Assert.Equal("lokal", resolved.Env["EVRALIN_MODE"]);
        Assert.Equal(["OTHER", "B"], skipped);
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("""{"schemaVersion":1,"entry":"x.js","healthPath":"/h"}""", "shutdownPath")]
    [InlineData("""{"schemaVersion":1,"entry":"{SLOT}/x.js","healthPath":"/h","shutdownPath":"/s"}""", "{SLOT}")]
    [InlineData("""{"schemaVersion":2,"entry":"x.js","healthPath":"/h","shutdownPath":"/s"}""", "schemaVersion")]
    public void StartManifestLoader_RefusesAnInvalidManifest(string json, string named)
    {
        var dir = Directory.CreateTempSubdirectory("evralin-start-").FullName;
        File.WriteAllText(Path.Combine(dir, "start.json"), json);
        Assert.Null(StartManifestLoader.Load(Path.Combine(dir, "start.json"), Context(dir), out var error));
        Assert.Contains(named, error);
        Directory.Delete(dir, true);
    }

    private sealed class Data : IDisposable
    {
        /// <summary>
        /// Root's initializer runs before this body, so Paths already points into the temp folder.
        /// Live data reads "neu" and the anchor reads "alt", so the content shows which copy is in
        /// place.
        /// </summary>
        public Data()
        {
            Directory.CreateDirectory(Paths.StateDir);
            Directory.CreateDirectory(Paths.DataMongoDir);
            File.WriteAllText(Path.Combine(Paths.DataMongoDir, "storage.json"), "neu");
        }

        public string Root { get; } = Directory.CreateTempSubdirectory("evralin-data-").FullName;
        public HostPaths Paths => new(Root, Path.Combine(Root, "I", "versions", "1.1.0"));
        public string Anchor => Path.Combine(Root, "backup", "pre-update-1.1.0");
        public string Failed => Paths.DataMongoDir + ".failed-1.1.0";
        public ReportLog Reports { get; } = new();
        public List<string> Critical { get; } = [];

        public void MakeAnchor()
        {
            Directory.CreateDirectory(Anchor);
            File.WriteAllText(Path.Combine(Anchor, "storage.json"), "alt");
        }

        public RestoreResult Run() => new RestoreEngine(Paths, new SiteBackup(), Reports, _ => { }, Critical.Add).RunAtStart();

        public string DataContent => File.ReadAllText(Path.Combine(Paths.DataMongoDir, "storage.json"));

        public void Dispose() => Directory.Delete(Root, true);
    }

    [Fact]
    public void RestoreEngine_SwapsDataBack_ForASlotThatWasNeverHealthy()
    {
        using var data = new Data();
        data.MakeAnchor();
        AtomicFile.WriteJson(data.Paths.RollbackFile, new RollbackInfo("1.1.0", "1.0.0", false, "2026-12-10T00:00:00Z"));

        Assert.Equal(RestoreResult.Restored, data.Run());

        Assert.Equal("alt", data.DataContent);
        Assert.Equal("neu", File.ReadAllText(Path.Combine(data.Failed, "storage.json")));
        Assert.False(File.Exists(data.Paths.RollbackFile));
        Assert.False(File.Exists(data.Paths.RestoreInProgressFile));
        Assert.Equal("true", Assert.Single(data.Reports.Reports).Details["restored"]);
    }

    [Fact]
    public void RestoreEngine_WithoutAnchorOrAfterHealth_RollsBackWithoutData()
    {
        using var data = new Data();
        AtomicFile.WriteJson(data.Paths.RollbackFile, new RollbackInfo("1.1.0", "1.0.0", false, "2026-12-10T00:00:00Z"));
        Assert.Equal(RestoreResult.RestoredWithoutData, data.Run());
        data.MakeAnchor();
        AtomicFile.WriteJson(data.Paths.RollbackFile, new RollbackInfo("1.1.0", "1.0.0", true, "2026-12-10T00:00:00Z"));
        Assert.Equal(RestoreResult.RestoredWithoutData, data.Run());
        Assert.Equal("neu", data.DataContent);
        Assert.All(data.Reports.Reports, r => Assert.Equal("false", r.Details["restored"]));
    }

    [Fact]
    public void RestoreEngine_ResumesAHalfSwapByWhatItFindsOnDisk()
    {
        using var data = new Data();
        void Marker() => AtomicFile.WriteJson(data.Paths.RestoreInProgressFile,
            new RestoreInProgress("1.1.0", data.Paths.DataMongoDir, data.Failed, data.Anchor, "2026-12-10T00:00:00Z"));

        // data and anchor: nothing moved yet — marker dropped, data untouched
        data.MakeAnchor();
        Marker();
        Assert.Equal(RestoreResult.Nothing, data.Run());
        Assert.Equal("neu", data.DataContent);
        Assert.False(File.Exists(data.Paths.RestoreInProgressFile));

        // move 1 done (data → failed), anchor still there: move 2 is done now
        Directory.Move(data.Paths.DataMongoDir, data.Failed);
        Marker();
        Assert.Equal(RestoreResult.Restored, data.Run());
        Assert.Equal("alt", data.DataContent);

        // both moves done, anchor gone: only the finish
        Marker();
        Assert.Equal(RestoreResult.Restored, data.Run());

        // neither data nor failed+anchor: critical, marker dropped
        Directory.Delete(data.Paths.DataMongoDir, true);
        Directory.Delete(data.Failed, true);
        Marker();
        data.Run();
        Assert.Contains(data.Critical, c => c.Contains("manuelle Prüfung"));
        Assert.False(File.Exists(data.Paths.RestoreInProgressFile));
    }

    [Fact]
    public void RestoreEngine_EmptyDataAfterAFlip_KeepsMongodDown()
    {
        using var data = new Data();
        File.Delete(Path.Combine(data.Paths.DataMongoDir, "storage.json"));
        File.WriteAllText(data.Paths.LauncherStateFile, """{"activeSlot":"1.1.0","previousSlot":"1.0.0","lastFlipAt":"2026-12-10T00:00:00Z","lastFlipConfirmed":true}""");
        Assert.Equal(RestoreResult.DegradedEmptyDbPath, data.Run());
        File.WriteAllText(data.Paths.LauncherStateFile, """{"activeSlot":"1.1.0","previousSlot":null,"lastFlipAt":null,"lastFlipConfirmed":true}""");
        Assert.Equal(RestoreResult.Nothing, data.Run());
    }

    [Fact]
    public void PreUpdateBackup_Retention_KeepsNewestAndThePreviousAndActiveSlots()
    {
        using var data = new Data();
        var backupDir = Path.Combine(data.Root, "backup");
        // With two copies kept beyond the slots, 1.0.0 and 1.1.0 stay as previous and active.
        // 1.10.0 and 1.3.0 stay as the newest by version, and 1.2.0 goes. Ordinal string order
        // would have kept 1.3.0 and 1.2.0 instead.
        foreach (var v in new[] { "1.0.0", "1.1.0", "1.2.0", "1.10.0", "1.3.0" }) Directory.CreateDirectory(Path.Combine(backupDir, "pre-update-" + v));

        new PreUpdateBackup(data.Paths, new HostOptions(), new SiteBackup(KeepPreUpdateCopies: 2), _ => { }).ApplyRetention("1.0.0", "1.1.0");

        Assert.Equal(["pre-update-1.0.0", "pre-update-1.1.0", "pre-update-1.10.0", "pre-update-1.3.0"],
            Directory.GetDirectories(backupDir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void SlotReverifier_AcceptsAnIntactSlot_AndRefusesAlteredOrUnstartableOnes()
    {
        using var world = new HostWorld();
        var reverifier = new SlotReverifier(world.Paths, _ => { });
        var slot = world.Slot("1.1.0");
        Assert.True(reverifier.Verify(slot, out _));

        // Appending two bytes changes the file hash.
        File.AppendAllText(Path.Combine(slot, "app", "server.js"), "//");
        Assert.False(reverifier.Verify(slot, out var altered));
        Assert.Contains("app/server.js: Hash weicht ab", altered);

        var broken = world.Slot("1.2.0");
        File.WriteAllText(Path.Combine(broken, "app", "start.json"), """{"schemaVersion":1,"entry":"x.js"}""");
        var index = JsonSerializer.Deserialize<SlotManifest>(File.ReadAllText(Path.Combine(broken, "slot.json")), JsonDefaults.Options)!;
        // slot.json is rewritten with the new hash of start.json. The hash check then passes, and
        // only the start.json validity check can fail.
        var files = new Dictionary<string, SlotFile>(index.Files)
        {
            ["app/start.json"] = new(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(broken, "app", "start.json")))),
                new FileInfo(Path.Combine(broken, "app", "start.json")).Length),
        };
        AtomicFile.WriteJson(Path.Combine(broken, "slot.json"), index with { Files = files });
        Assert.False(reverifier.Verify(broken, out var unstartable));
        Assert.StartsWith("start.json ungültig", unstartable);
    }

    [Fact]
    public void ServerEnvWatch_ReportsAChangeOnce_AndNotDuringAnUpdate()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("evralin-env-").FullName, "server.env");
        bool updating = false;
        var watch = new ServerEnvWatch(file, () => updating);
        Assert.False(watch.Changed());
        File.WriteAllText(file, "EVRALIN_A=1\n");
        // A change made while updating is not reported and not used up. It is reported once
        // afterwards, and deleting the file counts as a change too.
        updating = true;
        Assert.False(watch.Changed());
        updating = false;
        Assert.True(watch.Changed());
        Assert.False(watch.Changed());
        File.Delete(file);
        Assert.True(watch.Changed());
    }

    [Fact]
    public void DockerRestore_RestoresAPendingArchiveThroughMongorestore_AndMarksItDone()
    {
        using var world = new HostWorld();
        var paths = world.Paths;
        var mongod = world.Start(Path.Combine(paths.MongodBinDir, "mongod.exe"), ["--dbpath", paths.DataMongoDir, "--port", world.MongoPort.ToString()]);
        UpdateWorld.WaitFor(() => MongoHello.Ping(world.MongoPort, TimeSpan.FromSeconds(1)).Reachable);
        var archive = Path.Combine(world.Root, "docker.archive.gz");
        using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
        {
            gzip.Write(Encoding.UTF8.GetBytes("""{"skymed":{"patients":[{"n":1},{"n":2}],"termine":[{"t":1}]}}"""));
        }
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(archive)));
        var tools = new MongoRestoreTools(paths, new HostOptions(), new MongoAccess(1, $"mongodb://127.0.0.1:{world.MongoPort}/evralin"), _ => { });
        var critical = new List<string>();
        var restore = new DockerRestore(paths, tools, _ => { }, critical.Add);
        // Expected counts are patients 2 and termine 1, matching the archive.
        AtomicFile.WriteJson(paths.DockerRestoreFile, new DockerRestoreMarker(DockerRestoreState.Pending, archive, sha, "skymed", "evralin",
            new Dictionary<string, long> { ["patients"] = 2, ["termine"] = 1 }, "2026-12-10T00:00:00Z"));

        Assert.True(restore.RunIfPending(CancellationToken.None));
        Assert.True(AtomicFile.TryReadJson<DockerRestoreMarker>(paths.DockerRestoreFile, out var done));
        Assert.Equal(DockerRestoreState.Done, done.State);
        Assert.Equal(2, done.CountsAfter!["patients"]);

        // Expecting 3 patients when 2 are restored must leave the marker Failed, with a message
        // naming patients.
        AtomicFile.WriteJson(paths.DockerRestoreFile, done with { State = DockerRestoreState.Pending, Counts = new Dictionary<string, long> { ["patients"] = 3 } });
        Assert.False(restore.RunIfPending(CancellationToken.None));
        Assert.True(AtomicFile.TryReadJson<DockerRestoreMarker>(paths.DockerRestoreFile, out var failed));
        Assert.Equal(DockerRestoreState.Failed, failed.State);
        Assert.Contains("patients", failed.Message);
        mongod.Kill();
    }
}
