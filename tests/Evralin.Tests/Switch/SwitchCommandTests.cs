using System.Text.Json;

namespace Evralin.Tests.Switch;

public class SwitchCommandTests
{
    [Fact]
    public void Help_PrintsExitCodeTable_AndUnknownOptionIsUsageError()
    {
        using var tree = new SwitchTree();
        // --help exits with 0 even with --list, and prints the exit-code table with 8 as the code
        // for undeterminable roots.
        Assert.Equal(0, tree.Run("--list", "--help"));
        Assert.Contains("   8  Wurzeln nicht ermittelbar", tree.Out.ToString());
        // An unknown option is a usage error, exit 2.
        Assert.Equal(2, tree.Run("--bogus"));
    }

    [Fact]
    public void List_ShowsSlotsKeywordsPinAndPendingSwitch()
    {
        // Active is 1.1.0 and previous is 1.0.0, which gives the (aktiv) and (vorherig) labels.
        using var tree = new SwitchTree("1.1.0", "1.0.0").Slot("1.0.0").Slot("1.1.0").Slot("1.2.0").Slot("1.3.0");
        // Appending two bytes breaks main.js's hash, giving one deviation.
        File.AppendAllText(Path.Combine(tree.Install, "versions", "1.2.0", "app", "main.js"), "//");
        // A slot.json without a files map fails with two deviations, the first reported on
        // slot.json itself.
        File.WriteAllText(Path.Combine(tree.Install, "versions", "1.3.0", "slot.json"), """{"schemaVersion":2,"version":"1.3.0"}""");
        // With no pin, the listing states that the machine follows ring version 1.1.0.
        tree.WriteState("pin.json", """{"seq":3,"pin":null,"ringVersion":"1.1.0"}""");
        // A ready request with source local is listed as a pending local switch.
        tree.WriteState("slot-ready.json", """{"slot":"1.0.0","urgency":"normal","readyAt":"2026-12-10T12:00:00Z","source":"local"}""");

        Assert.Equal(0, tree.Run("--list"));

        var output = tree.Out.ToString();
        Assert.Contains("1.0.0        ok  (vorherig)", output);
        Assert.Contains("1.1.0        ok  (aktiv)", output);
        Assert.Contains("1.2.0        Prüfung fehlgeschlagen (1 Abweichung(en), z. B. app/main.js: Hash weicht ab)", output);
        Assert.Contains("1.3.0        Prüfung fehlgeschlagen (2 Abweichung(en), z. B. slot.json: files fehlt)", output);
        Assert.Contains("ring       1.1.0", output);
        Assert.Contains("keine Festlegung — folgt dem Ring (1.1.0)", output);
        Assert.Contains("Vorgemerkte Umschaltung: 1.0.0 (lokal)", output);
    }

    [Fact]
    public void List_WithoutLauncherState_IsStateError()
    {
        using var tree = new SwitchTree();
        // Without launcher.json in the state folder, the roots cannot be determined, so the exit
        // code is 8.
        File.Delete(Path.Combine(tree.State, "launcher.json"));
        Assert.Equal(8, tree.Run("--list"));
    }

    [Fact]
    public void ToPrevious_Now_MarksLocalImmediateRollback()
    {
        using var tree = new SwitchTree("1.1.0", "1.0.0").Slot("1.0.0").Slot("1.1.0");

        // "previous" resolves to the launcher's previous slot. The request is marked as a local
        // rollback, and --now makes it immediate.
        Assert.Equal(0, tree.Run("--to", "previous", "--now"));

        using var ready = JsonDocument.Parse(File.ReadAllText(tree.SlotReady));
        Assert.Equal("1.0.0", ready.RootElement.GetProperty("slot").GetString());
        Assert.Equal("local", ready.RootElement.GetProperty("source").GetString());
        Assert.True(ready.RootElement.GetProperty("rollback").GetBoolean());
        Assert.True(ready.RootElement.GetProperty("immediate").GetBoolean());
    }

    [Fact]
    public void ToVersion_InNightlyWindow_MarksWithoutNow_ButNotWithoutWindow()
    {
        using var tree = new SwitchTree().Slot("1.0.0").Slot("1.1.0");
        // In manual mode with no nightly window, a switch without --now is a usage error and
        // writes no request.
        tree.WriteState("update-config-cache.json", """{"mode":"manual","nightlyWindow":null}""");
        Assert.Equal(2, tree.Run("--to", "1.1.0"));
        Assert.False(File.Exists(tree.SlotReady));

        // Once a window exists, the same command queues the switch for that window.
        tree.WriteState("update-config-cache.json", """{"mode":"auto-nightly","nightlyWindow":{"start":"01:00","end":"04:00"}}""");
        Assert.Equal(0, tree.Run("--to", "1.1.0"));
        Assert.Contains("im nächsten Update-Fenster 01:00–04:00", tree.Out.ToString());
        Assert.Contains("\"slot\": \"1.1.0\"", File.ReadAllText(tree.SlotReady));
    }

    [Fact]
    public void To_RefusesAlteredExtraOrMissingTarget()
    {
        using var tree = new SwitchTree().Slot("1.0.0").Slot("1.1.0").Slot("1.2.0");
        // Altered content, a file not listed in slot.json, a listed file with a null entry, and an
        // absent slot are each refused with 4. No request file is left behind.
        File.WriteAllText(Path.Combine(tree.Install, "versions", "1.1.0", "app", "main.js"), "changed");
        File.WriteAllText(Path.Combine(tree.Install, "versions", "1.2.0", "app", "extra.js"), "");
        Assert.Equal(4, tree.Run("--to", "1.1.0", "--now"));
        Assert.Equal(4, tree.Run("--to", "1.2.0", "--now"));
        tree.Slot("1.3.0");
        File.WriteAllText(Path.Combine(tree.Install, "versions", "1.3.0", "slot.json"), """
            {"schemaVersion":2,"version":"1.3.0","minimumPreviousVersion":"1.0.0","mongoMajor":"8","files":{"app/main.js":null}}
            """);
        Assert.Equal(4, tree.Run("--to", "1.3.0", "--now"));
        Assert.Equal(4, tree.Run("--to", "9.9.9", "--now"));
        Assert.Equal(4, tree.Run("--to", "older", "--now"));
        Assert.False(File.Exists(tree.SlotReady));
    }

    [Fact]
    public void To_RefusesBoundsViolations()
    {
        // Active is 1.1.0. 1.2.0 needs Mongo major 9 while the others use 8, and 1.3.0 requires at
        // least 1.2.0 as the previous version. Each bound violation exits with 5.
        using var tree = new SwitchTree("1.1.0").Slot("1.0.0").Slot("1.1.0", minimumPrevious: "1.1.0")
            .Slot("1.2.0", mongoMajor: "9").Slot("1.3.0", minimumPrevious: "1.2.0");
        Assert.Equal(5, tree.Run("--to", "1.0.0", "--now"));
        Assert.Equal(5, tree.Run("--to", "1.2.0", "--now"));
        Assert.Equal(5, tree.Run("--to", "1.3.0", "--now"));
        Assert.False(File.Exists(tree.SlotReady));
    }

    [Fact]
    public void To_RefusesBadVersionAndOtherPin_UnlessPinned()
    {
        using var tree = new SwitchTree().Slot("1.0.0").Slot("1.1.0").Slot("1.2.0");
        // 1.1.0 is recorded as a bad version, and the server pins the machine to 1.0.0. Both
        // refusals exit with 6, but --pin lets the switch to 1.2.0 through.
        tree.WriteState("failed-slots.json", """{"entries":[{"slot":"1.1.0","lastFailureAt":"2026-12-01T00:00:00Z","failures":1,"reason":"badVersion"}]}""");
        tree.WriteState("pin.json", """{"seq":4,"pin":{"version":"1.0.0","by":"s","setBy":"support","reason":null,"since":"2026-12-01T00:00:00Z","expiresAt":null,"immediate":false,"appliedState":null,"appliedDetail":null},"ringVersion":"1.2.0"}""");

        Assert.Equal(6, tree.Run("--to", "1.1.0", "--now"));
        Assert.Equal(6, tree.Run("--to", "1.2.0", "--now"));
        Assert.Contains("vom Server festgelegt auf 1.0.0", tree.Err.ToString());
        Assert.Equal(0, tree.Run("--to", "1.2.0", "--now", "--pin"));
    }

    [Fact]
    public void PinAndRelease_WritePinRequest()
    {
        using var tree = new SwitchTree().Slot("1.0.0").Slot("1.1.0");
        tree.WriteState("pin.json", """{"seq":7,"pin":null,"ringVersion":"1.0.0"}""");

        // 14d from the fixed clock 2026-12-10T12:00Z gives an expiry of 2026-12-24T12:00Z.
        // basedOnSeq copies seq 7 from pin.json.
        Assert.Equal(0, tree.Run("--to", "1.1.0", "--now", "--pin", "14d", "--reason", "Quartal"));
        using (var pin = JsonDocument.Parse(File.ReadAllText(tree.PinRequest)))
        {
            Assert.Equal("pin", pin.RootElement.GetProperty("action").GetString());
            Assert.Equal("1.1.0", pin.RootElement.GetProperty("version").GetString());
            Assert.Equal("2026-12-24T12:00:00Z", pin.RootElement.GetProperty("expiresAt").GetString());
            Assert.Equal(7, pin.RootElement.GetProperty("basedOnSeq").GetInt32());
        }

        // A release overwrites the pin request, with a null version.
        Assert.Equal(0, tree.Run("--release"));
        using var release = JsonDocument.Parse(File.ReadAllText(tree.PinRequest));
        Assert.Equal("release", release.RootElement.GetProperty("action").GetString());
        Assert.Equal(JsonValueKind.Null, release.RootElement.GetProperty("version").ValueKind);
    }

    [Fact]
    public void Cancel_RemovesLocalRequest_RefusesUpdaterRequest()
    {
        using var tree = new SwitchTree().Slot("1.0.0").Slot("1.1.0");
        // --cancel removes a request this tool wrote (source local).
        Assert.Equal(0, tree.Run("--to", "1.1.0", "--now"));
        Assert.Equal(0, tree.Run("--cancel"));
        Assert.False(File.Exists(tree.SlotReady));

        // A request without a source is not this tool's own, so --cancel refuses with 4 and keeps
        // the file.
        tree.WriteState("slot-ready.json", """{"slot":"1.1.0","urgency":"normal","readyAt":"2026-12-10T12:00:00Z"}""");
        Assert.Equal(4, tree.Run("--cancel"));
        Assert.True(File.Exists(tree.SlotReady));
    }

    [Fact]
    public void Wait_EndsOnConfirmedSwitch()
    {
        using var tree = new SwitchTree().Slot("1.0.0").Slot("1.1.0");
        // OnDelay runs at each poll. On the second poll the request is removed and the launcher
        // confirms 1.1.0, so waiting ends with 0 after exactly two polls.
        int polls = 0;
        tree.OnDelay = () =>
        {
            if (++polls == 2)
            {
                File.Delete(tree.SlotReady);
                tree.Launcher("1.1.0", "1.0.0", confirmed: true);
            }
        };
        Assert.Equal(0, tree.Run("--to", "1.1.0", "--now", "--wait"));
        Assert.Equal(2, polls);
    }

    [Fact]
    public void Wait_RequestGoneWithoutSwitch_IsNotSwitched()
    {
        using var tree = new SwitchTree().Slot("1.0.0").Slot("1.1.0");
        // The request disappears at the first poll while the launcher still has 1.0.0 active, so
        // the result is exit 9.
        tree.OnDelay = () => File.Delete(tree.SlotReady);
        Assert.Equal(9, tree.Run("--to", "1.1.0", "--now", "--wait"));
    }
}
