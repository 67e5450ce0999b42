using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using Evralin.Runtime.Updates.Packages;
using Evralin.Runtime.Updates.Patching;
using ZstdSharp;

namespace Evralin.Tests.Runtime;

public class PackageTests
{
    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Builds a ustar archive in memory and zstd-compresses it; leaveOpen keeps each MemoryStream
    /// usable after its writer is disposed, and the tar bytes are taken only after TarWriter has
    /// finished the archive.
    /// </summary>
    private static MemoryStream Package(params (string Name, byte[] Data)[] members)
    {
        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, leaveOpen: true))
        {
            foreach (var (name, data) in members)
            {
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
            }
        }
        var package = new MemoryStream();
        using (var zstd = new CompressionStream(package, leaveOpen: true))
        {
            zstd.Write(tar.ToArray());
        }
        package.Position = 0;
        return package;
    }

    /// <summary>
    /// package.json comes first and lists the index and the file object, which is named after its
    /// own SHA-256.
    /// </summary>
    private static (string Name, byte[] Data)[] FullPackage(byte[] index, byte[] file)
    {
        var description = Encoding.UTF8.GetBytes($$"""
            {"schemaVersion":1,"kind":"full","version":"1.1.0","fromVersion":null,"indexSha256":"{{Sha(index)}}",
             "entries":[{"name":"index","kind":"index","sha256":"{{Sha(index)}}"},{"name":"o/{{Sha(file)}}","kind":"file","sha256":"{{Sha(file)}}"}]}
            """);
        return [("package.json", description), ("index", index), ($"o/{Sha(file)}", file)];
    }

    [Fact]
    public async Task Reader_HandsOnEveryEntry_AndRefusesAnExtraMember()
    {
        byte[] index = Encoding.UTF8.GetBytes("{\"version\":\"1.1.0\"}"), file = Encoding.UTF8.GetBytes("content");
        var seen = new List<(PackageEntryKind, string)>();

        var description = await PackageReader.ReadAsync(Package(FullPackage(index, file)),
            async (entry, data) => seen.Add((entry.Kind, await new StreamReader(data).ReadToEndAsync())));

        Assert.Equal(PackageKind.Full, description.Kind);
        Assert.Equal([(PackageEntryKind.Index, "{\"version\":\"1.1.0\"}"), (PackageEntryKind.File, "content")], seen);

        // The extra object is named by its true hash but missing from package.json's entries, so
        // the reader must still refuse it.
        var extra = FullPackage(index, file).Append(($"o/{Sha([1])}", new byte[] { 1 })).ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PackageReader.ReadAsync(Package(extra), (_, _) => Task.CompletedTask));
    }

    [Fact]
    public void DeltaApplier_CopiesFromSourceAndInsertsLiterals_AndRefusesOverLength()
    {
        var source = new MemoryStream(Encoding.ASCII.GetBytes("Hallo Welt, Version 1"));
        // magic, COPY(0,12) with one-byte widths, literal "Version 2", END
        byte[] delta = [0x72, 0x73, 0x02, 0x36, 0x45, 0, 12, 9, .. Encoding.ASCII.GetBytes("Version 2"), 0];
        var target = new MemoryStream();

        // 12 copied bytes "Hallo Welt, " plus the 9-byte literal give 21, exactly maxLength.
        Assert.Equal(21, RsyncDeltaApplier.Apply(new MemoryStream(delta), source, target, maxLength: 21));
        Assert.Equal("Hallo Welt, Version 2", Encoding.ASCII.GetString(target.ToArray()));

        // The same delta with maxLength 20 is one byte over and must be refused.
        Assert.Throws<InvalidDataException>(() =>
            RsyncDeltaApplier.Apply(new MemoryStream(delta), source, new MemoryStream(), maxLength: 20));
    }
}
