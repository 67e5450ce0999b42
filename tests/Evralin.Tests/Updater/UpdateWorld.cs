using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Updater;

namespace Evralin.Tests.Updater;

/// <summary>
/// A data root and install root (active slot 1.0.0 behind <c>current</c>), slot folders to publish, and the
/// licence and update server stand-in (stubs/UpdateServer) on a free loopback port.
/// </summary>
internal sealed class UpdateWorld : IDisposable
{
    /// <summary>
    /// Disposed before Root is deleted, so no child process still holds files in the tree when it
    /// goes.
    /// </summary>
    private readonly ChildProcesses _processes = new();
    private readonly StringBuilder _serverLog = new();

    public UpdateWorld()
    {
        // Must be set first: Base reads Port, and the site config written below embeds Base.
        Port = FreePort();
        Directory.CreateDirectory(Path.Combine(Install, "launcher"));
        Directory.CreateDirectory(Path.Combine(Data, "state"));
        Directory.CreateDirectory(Path.Combine(Data, "config"));
        foreach (var version in new[] { "1.0.0", "1.1.0", "1.2.0" })
        {
            MakeSlot(Path.Combine(Root, "src", version), version);
        }
        // The slot is copied before the link is made, so current points at a complete 1.0.0 slot
        // from the start.
        CopySlot("1.0.0");
        Directory.CreateSymbolicLink(Paths.CurrentJunction, Paths.SlotDir("1.0.0"));
        // Starting state: 1.0.0 active and confirmed, with no previous slot to fall back to.
        File.WriteAllText(Paths.LauncherStateFile,
            """{"activeSlot":"1.0.0","previousSlot":null,"lastFlipAt":"2026-12-01T00:00:00Z","lastFlipConfirmed":true}""");
        File.WriteAllText(Paths.SiteConfigFile, JsonSerializer.Serialize(new
        {
            app = new { port = FreePort(), adminToken = "t" }, mongo = new { port = 27017 }, updates = new { }, backup = new { },
            reporting = new { url = Base + "/api/report", psk = "psk" }, paths = new { dataRoot = Data },
            site = new { id = "praxis-1" }, license = new { serverUrl = Base },
        }));
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Install, Data and Paths are usable
    /// there.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("evralin-update-").FullName;
    public string Install => Path.Combine(Root, "I");
    public string Data => Path.Combine(Root, "D");
    public string Releases => Path.Combine(Root, "rel");
    public string Reports => Path.Combine(Root, "reports");
    public int Port { get; }
    public string Base => $"http://127.0.0.1:{Port}";
    public UpdaterPaths Paths => new(Data, Install);
    public List<string> Log { get; } = [];
    /// <summary>
    /// The lock covers lines appended by the output callback while a test reads the log.
    /// </summary>
    public string ServerLog { get { lock (_serverLog) return _serverLog.ToString(); } }

    public static void MakeSlot(string dir, string version)
    {
        // Only main.js differs between versions, so a package from one version to the next has one
        // changed file and one unchanged file.
        var files = new Dictionary<string, byte[]>
        {
            ["app/main.js"] = Encoding.UTF8.GetBytes($"console.log('{version}');"),
            ["app/lib.js"] = Encoding.UTF8.GetBytes("module.exports = 42;"),
        };
        foreach (var (rel, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel))!);
            File.WriteAllBytes(Path.Combine(dir, rel), content);
        }
        // Each entry holds the lowercase hex SHA-256 and byte length of the file, e.g. lib.js is
        // 20 bytes. slot.json is not listed in itself.
        AtomicFile.WriteJson(Path.Combine(dir, "slot.json"), new SlotManifest(2, version, "1.0.0", "1.0.0", "8",
            files.ToDictionary(f => f.Key, f => new SlotFile(Convert.ToHexStringLower(SHA256.HashData(f.Value)), f.Value.Length))));
    }

    public void CopySlot(string version)
    {
        var source = Path.Combine(Root, "src", version);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Paths.SlotDir(version), Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // File.Copy without overwrite throws if the target exists, so copying the same slot
            // twice fails.
            File.Copy(file, target);
        }
    }

    public void Publish(string version, string? from = null)
    {
        string[] args = ["publish", "--slot", Path.Combine(Root, "src", version), "--releases", Releases];
        // With from, the server also builds a package from the older source slot to this one.
        Assert.Equal(0, Run("UpdateServer.dll", from is null ? args : [.. args, "--from", Path.Combine(Root, "src", from)]));
    }

    public void StartServer()
    {
        Start("UpdateServer.dll", ["serve", "--port", Port.ToString(), "--releases", Releases, "--reports", Reports],
            onOutput: line => { lock (_serverLog) _serverLog.AppendLine(line); });
        // Polls until a TCP connection is accepted, so no request reaches the port before the
        // server listens.
        WaitFor(() =>
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return true; }
            catch (SocketException) { return false; }
        });
    }

    public Dictionary<string, string> TestEnvironment() => new()
    {
        ["EVRALIN_TEST_MODE"] = "1",
        ["EVRALIN_TEST_UPDATE_KEYS"] = Path.Combine(Releases, "keys.json"),
        ["EVRALIN_TEST_POLL_SECONDS"] = "1",
        ["EVRALIN_TEST_LICENSE_KEY"] = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY",
        ["EVRALIN_TEST_MACHINE_GUID"] = "machine-1",
    };

    private static string[] Dotnet(string dll, string[] args) => [Path.Combine(AppContext.BaseDirectory, dll), .. args];

    public Process Start(string dll, string[] args, Dictionary<string, string>? environment = null, Action<string?>? onOutput = null) =>
        _processes.Start("dotnet", Dotnet(dll, args), environment, onOutput);

    public int Run(string dll, string[] args, Dictionary<string, string>? environment = null) =>
        _processes.Run("dotnet", Dotnet(dll, args), environment);

    public (UpdateOffer Offer, UpdateManifest Manifest) Offer(string active = "1.0.0")
    {
        using var client = new ManifestClient(Base, Identity, new UpdaterOptions(), Log.Add);
        var result = client.FetchAsync(active, null, DateTimeOffset.UtcNow, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal(ManifestFetchStatus.Success, result.Status);
        return (result.Offer!, JsonSerializer.Deserialize<UpdateManifest>(result.Offer!.ManifestRaw, JsonDefaults.Options)!);
    }

    public SlotManifest Index(string version)
    {
        Assert.True(AtomicFile.TryReadJson<SlotManifest>(Path.Combine(Paths.SlotDir(version), "slot.json"), out var index));
        return index;
    }

    public IActivationIdentity Identity { get; } =
        new FixedActivationIdentity(new ActivationIdentityValues("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", "machine-1"));

    /// <summary>
    /// The condition is checked before the deadline, so a true condition passes even when seconds
    /// is 0. Polls every 100 ms.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Zeitüberschreitung beim Warten");
            Thread.Sleep(100);
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port. The listener is stopped so the caller
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _processes.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>Reports kept in memory, for the rules' tests.</summary>
internal sealed class ReportLog : Reporting.IReporter
{
    public List<(string Event, Dictionary<string, string> Details)> Reports { get; } = [];

    public void Report(string @event, Dictionary<string, string> details) => Reports.Add((@event, details));
}
