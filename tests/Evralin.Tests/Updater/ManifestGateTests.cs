using System.Text.Json.Nodes;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Crypto;
using Updater;

namespace Evralin.Tests.Updater;

public class ManifestGateTests
{
    /// <summary>
    /// A fresh key pair for the test run. The gate trusts only its public key, under the id "test".
    /// </summary>
    private static readonly (byte[] Public, byte[] Private) Pair = SignatureKeySet.GenerateKeyPairForTests();
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The index hash the manifest names. The offer's index entry must match it.
    /// </summary>
    private const string IndexSha = "1111111111111111111111111111111111111111111111111111111111111111";

    private static readonly ManifestGate Gate =
        new(new SignatureKeySet(new Dictionary<string, byte[]> { ["test"] = Pair.Public }), _ => { });

    private static UpdateOffer Offer(string version = "1.1.0", string mongoMajor = "8", string minimumPrevious = "1.0.0",
        string offeredIndexSha = IndexSha, bool tamper = false, string publishedAt = "2026-12-09T00:00:00Z")
    {
        var manifest = new JsonObject
        {
            ["schemaVersion"] = 2, ["version"] = version, ["publishedAt"] = publishedAt,
            ["minimumPreviousVersion"] = minimumPrevious, ["mongoMajor"] = mongoMajor, ["urgency"] = "normal",
            ["launcherVersion"] = "1.0.0", ["index"] = new JsonObject { ["sha256"] = IndexSha, ["size"] = 10 },
            ["keyId"] = "test", ["signature"] = "",
        }.ToJsonString();
        // The signature covers the manifest with an empty signature field, and is then spliced
        // into that field.
        var signature = Convert.ToBase64String(SignatureKeySet.SignForTests(Pair.Private, SignatureKeySet.PayloadWithEmptySignature(manifest)));
        manifest = manifest.Replace("\"signature\":\"\"", $"\"signature\":\"{signature}\"");
        // Tampering happens after signing, so the signature no longer matches the content.
        if (tamper) manifest = manifest.Replace("\"urgency\":\"normal\"", "\"urgency\":\"hotfix\"");
        var file = new JsonObject { ["url"] = "https://updates.example/f", ["sha256"] = offeredIndexSha, ["size"] = 10 };
        var offer = new JsonObject
        {
            ["manifest"] = manifest, ["rollback"] = false, ["badVersion"] = null, ["index"] = file,
            ["full"] = file.DeepClone(), ["package"] = null, ["linksExpireAt"] = "2026-12-10T13:00:00Z",
        };
        Assert.True(UpdateOffer.TryParse(offer.ToJsonString(), out var parsed, out _));
        return parsed!;
    }

    private static GateResult Evaluate(UpdateOffer offer, FailedSlots? failed = null, PinInfo? pin = null, LastManifest? last = null) =>
        Gate.Evaluate(offer, last, "1.0.0", "8", failed, Now, "1.0.0", pin);

    [Fact]
    public void NewerSignedRelease_IsAccepted()
    {
        var result = Evaluate(Offer());
        Assert.Equal(GateOutcome.Accept, result.Outcome);
        Assert.Equal("1.1.0", result.Manifest!.Version);
    }

    [Fact]
    public void TamperedManifestOrForeignIndex_IsRejectedWithWarning()
    {
        Assert.Equal(GateOutcome.RejectAndWarn, Evaluate(Offer(tamper: true)).Outcome);
        // An offered index whose hash differs from the signed one is rejected with a warning, the
        // same as a forged manifest.
        Assert.Equal(GateOutcome.RejectAndWarn, Evaluate(Offer(offeredIndexSha: new string('2', 64))).Outcome);
    }

    [Fact]
    public void OlderReplayedOrIncompatibleRelease_IsRejected()
    {
        // A version that is not newer, a Mongo major other than 8, and a minimum previous version
        // above the installed 1.0.0 are each plain rejects.
        Assert.Equal(GateOutcome.Reject, Evaluate(Offer(version: "1.0.0")).Outcome);
        Assert.Equal(GateOutcome.Reject, Evaluate(Offer(mongoMajor: "9")).Outcome);
        Assert.Equal(GateOutcome.Reject, Evaluate(Offer(minimumPrevious: "1.0.5")).Outcome);
        // A recorded last manifest stamped later than this offer's publishedAt makes the offer a
        // replay.
        var last = new LastManifest(1, "2026-12-09T12:00:00Z", "2026-12-09T12:00:00Z", "1.0.0");
        Assert.Equal(GateOutcome.Reject, Evaluate(Offer(), last: last).Outcome);
    }

    [Fact]
    public void FailedRelease_WaitsForCooldown_ThenIsSkipped()
    {
        // A failure 30 minutes before Now is still in the cooldown, so the result is a retryable
        // reject. A failure two hours before is accepted. Three failures skip the release for
        // good.
        var recent = Evaluate(Offer(), new FailedSlots([new FailedSlotEntry("1.1.0", "2026-12-10T11:30:00Z", 1)]));
        Assert.Equal(GateOutcome.Reject, recent.Outcome);
        Assert.True(recent.Retryable);

        Assert.Equal(GateOutcome.Accept,
            Evaluate(Offer(), new FailedSlots([new FailedSlotEntry("1.1.0", "2026-12-10T10:00:00Z", 1)])).Outcome);
        var skipped = Evaluate(Offer(), new FailedSlots([new FailedSlotEntry("1.1.0", "2026-12-01T00:00:00Z", 3)]));
        Assert.Equal(GateOutcome.Reject, skipped.Outcome);
        Assert.False(skipped.Retryable);
    }

    [Fact]
    public void PinnedMachine_TakesOnlyThePinnedVersion_AndFlagsAnInapplicablePin()
    {
        PinInfo Pin(string version) => new(version, "s", "support", null, "2026-12-01T00:00:00Z", null, false, null, null);
        // A pinned machine accepts only the pinned version. A pin the gate cannot apply (Mongo 9)
        // warns and is flagged.
        Assert.Equal(GateOutcome.Accept, Evaluate(Offer(), pin: Pin("1.1.0")).Outcome);
        Assert.NotEqual(GateOutcome.Accept, Evaluate(Offer(), pin: Pin("1.2.0")).Outcome);
        var inapplicable = Evaluate(Offer(mongoMajor: "9"), pin: Pin("1.1.0"));
        Assert.Equal(GateOutcome.RejectAndWarn, inapplicable.Outcome);
        Assert.True(inapplicable.PinNotApplicable);
    }
}
