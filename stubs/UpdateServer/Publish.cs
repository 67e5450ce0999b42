// Stand-in for the Evralin licence and update server: `publish` turns a slot folder into a release.
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Crypto;
using ZstdSharp;

namespace Stubs.UpdateServer;

/// <summary>
/// Release folder: <c>keys.json</c> (public test key for EVRALIN_TEST_UPDATE_KEYS), <c>signing-key.hex</c>,
/// and per version <c>slot.json</c> (the index), <c>full.tar.zst</c>, <c>jump-&lt;from&gt;.tar.zst</c>,
/// <c>manifest.json</c> (signed) and <c>release.json</c> (sizes and hashes the offer names).
/// </summary>
internal static class Publish
{
    public const string KeyId = "stub-test";

    public sealed record PackageRef(string Name, string Sha256, long Size, string? From = null);

    public sealed record Release(string Version, string PublishedAt, PackageRef Full, List<PackageRef> Jumps);

    public static int Run(string slotDir, string? fromDir, string releases)
    {
        var indexBytes = File.ReadAllBytes(Path.Combine(slotDir, "slot.json"));
        var index = JsonSerializer.Deserialize<SlotManifest>(indexBytes, JsonDefaults.Options)!;
        var dir = Path.Combine(releases, index.Version);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "slot.json"), indexBytes);

        var full = WritePackage(Path.Combine(dir, "full.tar.zst"), slotDir, index, indexBytes, null, index.Files.Values.Select(f => f.Sha256));
        var jumps = new List<PackageRef>();
        if (fromDir is not null)
        {
            var from = JsonSerializer.Deserialize<SlotManifest>(File.ReadAllBytes(Path.Combine(fromDir, "slot.json")), JsonDefaults.Options)!;
            var known = from.Files.Values.Select(f => f.Sha256).ToHashSet();
            var name = $"jump-{from.Version}.tar.zst";
            jumps.Add(WritePackage(Path.Combine(dir, name), slotDir, index, indexBytes, from.Version,
                index.Files.Values.Select(f => f.Sha256).Where(h => !known.Contains(h))) with { From = from.Version });
        }

        var publishedAt = DateTimeOffset.UtcNow.ToString("O");
        var manifest = new JsonObject
        {
            ["schemaVersion"] = 2, ["version"] = index.Version, ["publishedAt"] = publishedAt,
            ["minimumPreviousVersion"] = index.MinimumPreviousVersion, ["mongoMajor"] = index.MongoMajor,
            ["urgency"] = "normal", ["launcherVersion"] = index.LauncherVersion,
            ["index"] = new JsonObject { ["sha256"] = Sha(indexBytes), ["size"] = indexBytes.Length },
            ["keyId"] = KeyId, ["signature"] = "",
        }.ToJsonString();
        var signature = SignatureKeySet.SignForTests(SigningKey(releases), SignatureKeySet.PayloadWithEmptySignature(manifest));
        File.WriteAllText(Path.Combine(dir, "manifest.json"),
            manifest.Replace("\"signature\":\"\"", $"\"signature\":\"{Convert.ToBase64String(signature)}\""));
        File.WriteAllText(Path.Combine(dir, "release.json"),
            JsonSerializer.Serialize(new Release(index.Version, publishedAt, full, jumps), JsonDefaults.Options));
        Console.WriteLine($"{index.Version} veröffentlicht in {dir}");
        return 0;
    }

    /// <summary>The private test key of the release folder; made once, with keys.json beside it.</summary>
    private static byte[] SigningKey(string releases)
    {
        var file = Path.Combine(releases, "signing-key.hex");
        if (!File.Exists(file))
        {
            var (publicKey, privateKey) = SignatureKeySet.GenerateKeyPairForTests();
            File.WriteAllText(file, Convert.ToHexString(privateKey));
            File.WriteAllText(Path.Combine(releases, "keys.json"),
                new JsonObject { ["keys"] = new JsonObject { [KeyId] = Convert.ToHexStringLower(publicKey) } }.ToJsonString());
        }
        return Convert.FromHexString(File.ReadAllText(file));
    }

    private static PackageRef WritePackage(string file, string slotDir, SlotManifest index, byte[] indexBytes,
        string? fromVersion, IEnumerable<string> objects)
    {
        var pathByHash = new Dictionary<string, string>();
        foreach (var (rel, f) in index.Files)
        {
            pathByHash.TryAdd(f.Sha256, rel);
        }
        var hashes = objects.Distinct().Order(StringComparer.Ordinal).ToList();
        var entries = new JsonArray { new JsonObject { ["name"] = "index", ["kind"] = "index", ["sha256"] = Sha(indexBytes) } };
        foreach (var h in hashes)
        {
            entries.Add(new JsonObject { ["name"] = $"o/{h}", ["kind"] = "file", ["sha256"] = h });
        }
        var description = new JsonObject
        {
            ["schemaVersion"] = 1, ["kind"] = fromVersion is null ? "full" : "jump", ["version"] = index.Version,
            ["fromVersion"] = fromVersion, ["indexSha256"] = Sha(indexBytes), ["entries"] = entries,
        };
        using (var output = File.Create(file))
        using (var zstd = new CompressionStream(output))
        using (var tar = new TarWriter(zstd, TarEntryFormat.Ustar))
        {
            Add(tar, "package.json", Encoding.UTF8.GetBytes(description.ToJsonString()));
            Add(tar, "index", indexBytes);
            foreach (var h in hashes)
            {
                Add(tar, $"o/{h}", File.ReadAllBytes(Path.Combine(slotDir, pathByHash[h])));
            }
        }
        using var stream = File.OpenRead(file);
        return new PackageRef(Path.GetFileName(file), Convert.ToHexStringLower(SHA256.HashData(stream)), stream.Length);
    }

    private static void Add(TarWriter tar, string name, byte[] data) =>
        tar.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });

    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
