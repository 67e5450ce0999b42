using Evralin.Runtime.Common.Slots;
using Updater;

namespace Evralin.Tests.Updater;

public class SlotBuilderTests
{
    private static DownloadOutcome Ensure(UpdateWorld world, string active = "1.0.0", List<string>? deviations = null)
    {
        var (offer, manifest) = world.Offer(active);
        var builder = new SlotBuilder(world.Paths, new UpdaterOptions(), world.Log.Add,
            (_, found) => deviations?.AddRange(found.Select(d => d.Message)));
        using var http = new HttpClient();
        return builder.EnsureSlotAsync(offer, manifest, http, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static void Corrupt(string file)
    {
        var bytes = File.ReadAllBytes(file);
        // Inverting the middle byte keeps the length, so only the hash check detects the change.
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(file, bytes);
    }

    [Fact]
    public void VerifiedExistingSlot_IsReadyWithoutDownload()
    {
        using var world = new UpdateWorld();
        world.Publish("1.1.0");
        world.StartServer();
        world.CopySlot("1.1.0");

        Assert.Equal(DownloadOutcome.SlotReady, Ensure(world));
        // An already-verified slot triggers no request under /files/.
        Assert.DoesNotContain("/files/", world.ServerLog);
    }

    [Fact]
    public void CorruptInactiveSlot_IsReportedAndRebuilt()
    {
        using var world = new UpdateWorld();
        world.Publish("1.1.0");
        world.StartServer();
        world.CopySlot("1.1.0");
        // Changing an inactive slot's file is reported as a deviation, and the slot is rebuilt
        // with the published content.
        File.WriteAllText(Path.Combine(world.Paths.SlotDir("1.1.0"), "app", "main.js"), "verändert");
        var deviations = new List<string>();

        Assert.Equal(DownloadOutcome.SlotReady, Ensure(world, deviations: deviations));

        Assert.Contains("app/main.js: Hash weicht ab", deviations);
        Assert.Equal("console.log('1.1.0');", File.ReadAllText(Path.Combine(world.Paths.SlotDir("1.1.0"), "app", "main.js")));
    }

    [Fact]
    public void BrokenJumpPackage_FallsBackToTheFullPackage()
    {
        using var world = new UpdateWorld();
        world.Publish("1.1.0", from: "1.0.0");
        // Publishing with from makes a jump package from 1.0.0. Corrupting it forces the fallback
        // to the full package.
        Corrupt(Path.Combine(world.Releases, "1.1.0", "jump-1.0.0.tar.zst"));
        world.StartServer();

        Assert.Equal(DownloadOutcome.SlotReady, Ensure(world));

        // Polled, because the server may log the request after the download has returned.
        UpdateWorld.WaitFor(() => world.ServerLog.Contains("GET /files/1.1.0/full.tar.zst"), 5);
        Assert.Contains("GET /files/1.1.0/jump-1.0.0.tar.zst", world.ServerLog);
        // expectExact also fails on files the index does not list.
        Assert.Empty(SlotHashVerifier.Verify(world.Paths.SlotDir("1.1.0"), world.Index("1.1.0"), expectExact: true));
    }

    [Fact]
    public void TamperedPackage_IsAContentFailure_AndTheReleaseIsGivenUpAfterTwo()
    {
        using var world = new UpdateWorld();
        world.Publish("1.2.0");
        // There is no jump package, so every attempt fetches the corrupted full package and fails
        // on content.
        Corrupt(Path.Combine(world.Releases, "1.2.0", "full.tar.zst"));
        world.StartServer();
        var reports = new ReportLog();
        var giveUp = new ReleaseGiveUp(reports, world.Log.Add);
        var (_, manifest) = world.Offer();

        Assert.Equal(DownloadOutcome.FailedContent, Ensure(world));
        // The first content failure does not give up. The second gives up, removes the slot
        // folder, and files exactly one report.
        Assert.False(giveUp.RecordContentFailure(manifest, "erster"));
        Assert.Equal(DownloadOutcome.FailedContent, Ensure(world));
        Assert.True(giveUp.RecordContentFailure(manifest, "zweiter"));

        Assert.True(giveUp.IsGivenUp(manifest));
        Assert.False(Directory.Exists(world.Paths.SlotDir("1.2.0")));
        Assert.Equal("release-aufgegeben", Assert.Single(reports.Reports).Details["befund"]);
    }
}
