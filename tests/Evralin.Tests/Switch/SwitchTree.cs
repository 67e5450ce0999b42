using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Switch;

namespace Evralin.Tests.Switch;

/// <summary>Data root and install root made for one test, with slots whose files hash right.</summary>
internal sealed class SwitchTree : IDisposable
{
    /// <summary>
    /// By default 1.0.0 is active, with no previous slot and a confirmed flip.
    /// </summary>
    public SwitchTree(string active = "1.0.0", string? previous = null)
    {
        Directory.CreateDirectory(Path.Combine(Install, "launcher"));
        Directory.CreateDirectory(State);
        // Run passes only --install-root, so the data root and state folder are reached through
        // this launcher config.
        File.WriteAllText(Path.Combine(Install, "launcher", "launcher-config.json"),
            $$"""{"schemaVersion":1,"installRoot":"{{Install}}","dataRoot":"{{Data}}"}""");
        Launcher(active, previous, confirmed: true);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("evralin-switch-").FullName;
    public string Install => Path.Combine(Root, "I");
    public string Data => Path.Combine(Root, "D");
    public string State => Path.Combine(Data, "state");
    public StringWriter Out { get; } = new();
    public StringWriter Err { get; } = new();
    public Action? OnDelay { get; set; }

    public string SlotReady => Path.Combine(State, "slot-ready.json");
    public string PinRequest => Path.Combine(State, "pin-request.json");

    public SwitchTree Slot(string version, string minimumPrevious = "1.0.0", string mongoMajor = "8")
    {
        var dir = Path.Combine(Install, "versions", version);
        Directory.CreateDirectory(Path.Combine(dir, "app"));
        // main.js contains the version string, so each slot's hash differs from the others.
        var content = Encoding.UTF8.GetBytes($"console.log('{version}');");
        File.WriteAllBytes(Path.Combine(dir, "app", "main.js"), content);
        // Hash (lowercase hex) and size come from the same bytes just written, so a fresh slot
        // verifies exactly.
        File.WriteAllText(Path.Combine(dir, "slot.json"), $$"""
            {"schemaVersion":2,"version":"{{version}}","launcherVersion":"1.0.0","minimumPreviousVersion":"{{minimumPrevious}}",
             "mongoMajor":"{{mongoMajor}}","files":{"app/main.js":{"sha256":"{{Convert.ToHexStringLower(SHA256.HashData(content))}}","size":{{content.Length}} } } }
            """);
        return this;
    }

    public void Launcher(string active, string? previous, bool confirmed) =>
        File.WriteAllText(Path.Combine(State, "launcher.json"), JsonSerializer.Serialize(new
        {
            activeSlot = active, previousSlot = previous, lastFlipAt = "2026-12-01T00:00:00Z", lastFlipConfirmed = confirmed,
        }));

    public void WriteState(string name, string json) => File.WriteAllText(Path.Combine(State, name), json);

    public int Run(params string[] args)
    {
        // The clock is fixed at 2026-12-10 12:00 UTC, which the dates in the tests are set
        // against. The delay never waits; it only runs OnDelay.
        var env = new SwitchEnvironment(() => true, "", Out, Err,
            () => new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero),
            _ => { OnDelay?.Invoke(); return Task.CompletedTask; }, "test-host");
        return SwitchCommand.Run([.. args, "--install-root", Install], env);
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
