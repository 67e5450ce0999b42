using System;
using System.Formats.Tar;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZstdSharp;

namespace Evralin.Runtime.Updates.Packages;

/// <summary>Tar-Eintragsart eines Paketeintrags.</summary>
public enum PackageEntryKind
{
    /// <summary>kanonischer Index (<c>index</c>)</summary>
    Index,

    /// <summary>Dateiinhalt unter <c>o/&lt;hash&gt;</c></summary>
    File,

    /// <summary>Diff unter <c>p/&lt;alt&gt;/&lt;neu&gt;</c></summary>
    Patch,
}

/// <summary>Art eines Pakets.</summary>
public enum PackageKind
{
    Full,
    Jump,
}

/// <summary>
/// Prüf- und Leseroutinen für Update-Pakete <c>*.tar.zst</c> (spec/PACKAGE.md): Stream-Lesezugriff auf
/// Tar-Zstandard-Pakete.
/// </summary>
public static class PackageReader
{
    /// <summary>Stabiler tar-Member-Name der Paketbeschreibung (erster Eintrag).</summary>
    public const string DescriptionName = "package.json";

    /// <summary>Stabiler tar-Member-Name des kanonischen Index-Inhalts.</summary>
    public const string IndexName = "index";

    /// <summary>Zulässige Paket-Eintragsnamen: <c>package.json</c>, <c>index</c>, <c>o/&lt;SHA-256&gt;</c>, <c>p/&lt;from&gt;/&lt;to&gt;</c>.</summary>
    public const string EntryNamePattern = @"^(package\.json|index|o/[0-9a-f]{64}|p/[0-9a-f]{64}/[0-9a-f]{64})\z";
    /// <summary>
    /// \z rather than $: $ would also match before a trailing newline, letting "index\n" pass.
    /// </summary>
    private static readonly Regex EntryName = new(EntryNamePattern, RegexOptions.CultureInvariant);

    /// <summary>Größtgrenze der Paketbeschreibung (64 MiB).</summary>
    private const int MaxDescriptionBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Tar headers and data padding are aligned to 512-byte blocks.
    /// </summary>
    private const int TarBlock = 512;

    /// <summary>Puffergröße für das Nullbyte-Scannen der Paketnachlaufzone.</summary>
    private const int ScanBufferSize = 64 * 1024;

    /// <summary>Größtgrenze der Nullbytes nach dem Tar-Endmarker (Zstandard-Blockauffüllung, BUILD.md).</summary>
    public const int MaxEndMarkerBytes = 1024 * 1024;

    /// <summary>Ob der Text ein gültiger Paket-Eintragsname ist.</summary>
    public static bool IsValidEntryName(string name) => EntryName.IsMatch(name);

    /// <summary>
    /// Liest ein Paket als Stream und gibt jeden Eintrag streaming an
    /// <paramref name="onEntry"/>.
    /// Die Paketbeschreibung kommt zum Schluss aller Einträge als Rückgabewert. Geprüft wird:
    /// erster Eintrag <c>package.json</c>, Eintragsnamen und -reihenfolge passen exakt zur Beschreibung
    /// und zeigen nur auf reguläre ustar-Dateien, kein Eintrag fehlt oder wird doppelt geliefert,
    /// kein mehrdeutiger Tar-Kopf, kein kompromittierter Zstandard-Strom, keine verborgenen
    /// Bytes nach dem Endmarker. Was <paramref name="onEntry"/> von den Eintragsdaten nicht
    /// liest, wird danach übersprungen.
    /// </summary>
    /// <param name="packageTarZst">Paket-Tar über einen Zstandard-Strom</param>
    /// <param name="onEntry">Aufruf pro Paketeintrag</param>
    /// <param name="cancellationToken">zum Abbrechen</param>
    /// <returns>die `package.json`-Beschreibung des Pakets</returns>
    /// <exception cref="InvalidDataException">Paket ist nicht interpretierbar oder verstößt gegen die Vorgaben.</exception>
    public static Task<PackageDescription> ReadAsync(
        Stream packageTarZst,
        Func<PackageEntry, Stream, Task> onEntry,
        CancellationToken cancellationToken = default) =>
        ReadAsync(packageTarZst, null, onEntry, cancellationToken);

    /// <summary>
    /// Wie <see cref="ReadAsync"/>, aber <paramref name="onDescription"/> läuft sofort nach
    /// `package.json`-Prüfung — noch vor der Datenwiedergabe: so erhält der Aufrufer die
    /// Beschreibung, bevor die folgenden Einträge gelesen werden.
    /// </summary>
    public static async Task<PackageDescription> ReadAsync(
        Stream packageTarZst,
        Func<PackageDescription, Task>? onDescription,
        Func<PackageEntry, Stream, Task> onEntry,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packageTarZst);
        ArgumentNullException.ThrowIfNull(onEntry);

        // leaveOpen keeps the caller's stream undisposed; the counter sits between zstd and tar,
        // so every position here is a decompressed tar offset.
        await using DecompressionStream zstd = new(packageTarZst, leaveOpen: true);
        CountingReadStream counting = new(zstd);
        await using TarReader tar = new(counting, leaveOpen: true);
        // Decompressed offset where the next tar header, or the end marker, must begin.
        long nextHeader = 0;
        PackageDescription? description = null;
        // Index into description.Entries of the next entry the package must deliver.
        int expected = 0;

        while (true)
        {
            // Records the 512 bytes read from the expected header offset; after the last entry
            // these are the first end-marker block checked in VerifyEndAsync.
            counting.CaptureFrom(nextHeader);
            // copyData false streams entry data straight from the package, so it is valid only
            // until the next header is read.
            TarEntry? entry = await TranslateErrorsAsync(() => tar.GetNextEntryAsync(false, cancellationToken).AsTask());
            if (entry is null)
            {
                break;
            }

            string name = entry.Name;
            if (!IsValidEntryName(name))
            {
                throw new InvalidDataException($"Ungültiger Eintragsname im Paket: {PackageDescription.Shorten(name)}.");
            }
            // Pax or GNU headers could change the name or size seen here, so only plain ustar is
            // accepted.
            if (entry.Format != TarEntryFormat.Ustar)
            {
                throw new InvalidDataException($"Paketeintrag {name}: Tar-Format {entry.Format} statt ustar.");
            }
            if (entry.EntryType != TarEntryType.RegularFile)
            {
                throw new InvalidDataException($"Paketeintrag {name}: Eintragstyp {entry.EntryType} nicht erlaubt (nur reguläre Dateien).");
            }

            long length = entry.Length;
            // Exactly one header block must have been consumed since the expected offset; extra
            // metadata blocks or a misaligned entry fail here.
            if (counting.Position != nextHeader + TarBlock)
            {
                throw new InvalidDataException($"Paketeintrag {name}: unerwartete Tar-Struktur.");
            }
            // Data is padded to whole blocks: a 1000-byte entry whose data starts at 1536 gives
            // 1536 + 2 * 512 = 2560; a 0-byte entry needs no data block.
            nextHeader = counting.Position + ((length + TarBlock - 1) / TarBlock) * TarBlock;

            // Limits reads to this entry and keeps disposal by onEntry from closing the tar
            // stream.
            EntryStream data = new(entry.DataStream, length, name);
            await using (data)
            {
                if (description is null)
                {
                    if (name != DescriptionName)
                    {
                        throw new InvalidDataException($"Erster Paketeintrag ist {name} statt {DescriptionName}.");
                    }
                    // The cap is checked before allocating, which also keeps the length within an
                    // int for the array.
                    if (length > MaxDescriptionBytes)
                    {
                        throw new InvalidDataException($"{DescriptionName} ist mit {length} Bytes zu groß.");
                    }
                    byte[] bytes = new byte[length];
                    await data.ReadExactlyAsync(bytes, cancellationToken);
                    description = PackageDescription.Parse(bytes);
                    if (onDescription is not null)
                    {
                        // Runs before any data entry is read, so throwing here rejects the package
                        // without streaming its contents.
                        await onDescription(description);
                    }
                    // The description is never passed to onEntry and has been read completely, so
                    // nothing needs draining.
                    continue;
                }

                // Order must match the description exactly; an entry past the listed ones reports
                // "Paketende" as expected.
                if (expected >= description.Entries.Count || description.Entries[expected].Name != name)
                {
                    string wanted = expected < description.Entries.Count ? description.Entries[expected].Name : "Paketende";
                    throw new InvalidDataException($"Paketeintrag {name} passt nicht zu {DescriptionName} (erwartet: {wanted}).");
                }
                PackageDescriptionEntry spec = description.Entries[expected++];
                // Name, kind and hashes come from the description; only the length comes from the
                // tar header.
                await onEntry(new PackageEntry(spec.Name, spec.Kind, spec.Sha256, spec.From, spec.To, length), data);
                // Skips whatever onEntry left unread, so the next header starts at nextHeader.
                await data.DrainAsync(cancellationToken);
            }
        }

        // An empty tar stream yields no description.
        if (description is null)
        {
            throw new InvalidDataException($"Paket enthält kein {DescriptionName}.");
        }
        if (expected != description.Entries.Count)
        {
            // The package listed more entries than it delivered.
            throw new InvalidDataException($"Paket endet vor Eintrag {description.Entries[expected].Name} aus {DescriptionName}.");
        }
        await VerifyEndAsync(counting, nextHeader, cancellationToken);
        return description;
    }

    /// <summary>
    /// Prüft die Paketnachlaufzone: der Tar-Endmarker (zwei Nullblöcke) ist gemäß BUILD.md Pflicht
    /// und muss am Ende der Tar-Daten <paramref name="nextHeader"/> stehen;
    /// danach folgen nur Zstandard-Blockauffüllungsnullbytes bis zum Stromende, nicht mehr als
    /// <see cref="MaxEndMarkerBytes"/>.
    /// </summary>
    private static async Task VerifyEndAsync(CountingReadStream counting, long nextHeader, CancellationToken ct)
    {
        // The tar reader has already consumed the first end-marker block at nextHeader.
        if (counting.Position < nextHeader + TarBlock)
        {
            throw new InvalidDataException("Paket ist abgeschnitten (Tar-Endmarker fehlt).");
        }
        ReadOnlySpan<byte> first = counting.Captured;
        // Nothing past that first block may have been read yet, so every remaining byte goes
        // through the zero scan below.
        if (first.Length != TarBlock || counting.Position != nextHeader + TarBlock)
        {
            throw new InvalidDataException("Paket enthält einen unerwarteten Tar-Endblock.");
        }
        if (first.ContainsAnyExcept<byte>(0))
        {
            throw new InvalidDataException("Paket enthält einen Tar-Endblock, der nicht nur aus Nullbytes besteht.");
        }
        // The first marker block counts toward both the two-block minimum and the size cap.
        long zeros = TarBlock;
        byte[] buffer = new byte[ScanBufferSize];
        while (true)
        {
            int n = await TranslateErrorsAsync(() => counting.ReadAsync(buffer, ct).AsTask());
            if (n == 0)
            {
                // The stream must end with at least two zero blocks, 1024 bytes, in total.
                if (zeros < 2 * TarBlock)
                {
                    throw new InvalidDataException("Paket ist abgeschnitten (Tar-Endmarker unvollständig).");
                }
                return;
            }
            if (buffer.AsSpan(0, n).ContainsAnyExcept<byte>(0))
            {
                throw new InvalidDataException("Paket enthält Daten nach dem Tar-Endmarker.");
            }
            // E.g. 512 marker bytes plus 1 MiB of scanned zeros exceeds MaxEndMarkerBytes and
            // fails.
            if ((zeros += n) > MaxEndMarkerBytes)
            {
                throw new InvalidDataException($"Paket enthält nach dem Tar-Endmarker mehr als {MaxEndMarkerBytes} Bytes Nullauffüllung.");
            }
        }
    }

    /// <summary>Übersetzt Dekompressions-, Strom- und Tar-Kopf-Fehler in einheitliche InvalidData-Fehler.</summary>
    private static async Task<T> TranslateErrorsAsync<T>(Func<Task<T>> read)
    {
        // Cancellation passes through untranslated; only the listed read and format errors become
        // InvalidDataException.
        try
        {
            return await read();
        }
        catch (ZstdException e)
        {
            throw new InvalidDataException($"Paket ist kein gültiger zstd-Strom: {e.Message}", e);
        }
        catch (EndOfStreamException e)
        {
            throw new InvalidDataException("Paket ist abgeschnitten (Tar-Strom endet vorzeitig).", e);
        }
        catch (FormatException e)
        {
            throw new InvalidDataException($"Paket enthält einen ungültigen Tar-Kopf: {e.Message}", e);
        }
        catch (ArgumentException e)
        {
            throw new InvalidDataException($"Paket enthält einen ungültigen Tar-Kopf: {e.Message}", e);
        }
    }

    /// <summary>
    /// Zählt die gelesenen Bytes und hält die ersten <see cref="TarBlock"/> Bytes ab einer
    /// gesetzten Position fest (Tar-Kopfblock bzw. Endmarker).
    /// </summary>
    private sealed class CountingReadStream(Stream inner) : Stream
    {
        private readonly byte[] _capture = new byte[TarBlock];
        private long _captureStart = long.MaxValue;
        private int _captured;

        /// <summary>Beginnt eine neue Kopfzeile an <paramref name="position"/>.</summary>
        public void CaptureFrom(long position)
        {
            _captureStart = position;
            _captured = 0;
        }

        /// <summary>Die bisher gezählten Bytes der Kopfzeile ab <see cref="CaptureFrom"/>.</summary>
        public ReadOnlySpan<byte> Captured => _capture.AsSpan(0, _captured);

        /// <summary>
        /// Copies only the part of a read that overlaps the capture window and extends what is
        /// already captured.
        /// </summary>
        private void Track(ReadOnlySpan<byte> read)
        {
            long before = Position;
            Position += read.Length;
            // E.g. window start 1024, a read covering 1000..1100: begin 1024, end 1100, so 76
            // bytes are copied from offset 24.
            long begin = Math.Max(before, _captureStart + _captured);
            long end = Math.Min(Position, _captureStart + TarBlock);
            // If a read skipped past the window start, capture stops, so Captured stays short of
            // 512 and end checking fails.
            if (begin >= end || begin != _captureStart + _captured)
            {
                return;
            }
            read.Slice((int)(begin - before), (int)(end - begin))
                .CopyTo(_capture.AsSpan(_captured));
            _captured += (int)(end - begin);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        /// <summary>
        /// Advanced only by Track; set directly, it would no longer match the bytes actually read.
        /// </summary>
        public override long Position { get; set; }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            int n = inner.Read(buffer);
            Track(buffer[..n]);
            return n;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            int n = await inner.ReadAsync(buffer, ct);
            Track(buffer.Span[..n]);
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Begrenzt das Lesen auf die Länge eines Paketeintrags und meldet ein vorzeitiges Stromende
    /// als beschädigtes Paket; Dispose lässt den Paketstrom offen.
    /// </summary>
    private sealed class EntryStream : Stream
    {
        private readonly Stream _inner;
        private readonly string _name;
        private readonly long _length;
        private long _remaining;

        public EntryStream(Stream inner, long length, string name)
        {
            _inner = inner;
            _name = name;
            _length = length;
            _remaining = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _length;
        public override long Position
        {
            get => _length - _remaining;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            // Returning 0 at zero remaining signals the end of this entry to the consumer.
            if (_remaining == 0 || buffer.IsEmpty)
            {
                return 0;
            }
            int n;
            try
            {
                // Clamped to the remaining length so a consumer can never read padding or the next
                // header.
                n = _inner.Read(buffer[..(int)Math.Min(buffer.Length, _remaining)]);
            }
            catch (Exception e) when (e is ZstdException or EndOfStreamException)
            {
                throw Truncated(e);
            }
            return Account(n);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_remaining == 0 || buffer.IsEmpty)
            {
                return 0;
            }
            int n;
            try
            {
                n = await _inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _remaining)], ct);
            }
            catch (Exception e) when (e is ZstdException or EndOfStreamException)
            {
                throw Truncated(e);
            }
            return Account(n);
        }

        private int Account(int n)
        {
            // An empty read while bytes remain means the package ended inside this entry.
            if (n == 0)
            {
                throw Truncated(null);
            }
            _remaining -= n;
            return n;
        }

        private InvalidDataException Truncated(Exception? inner) =>
            new($"Paket ist abgeschnitten oder beschädigt (Eintrag {_name}).", inner);

        /// <summary>Liest den ungenutzten Rest dieses Eintrags bis zum nächsten Eintrag.</summary>
        public async Task DrainAsync(CancellationToken ct)
        {
            if (_remaining == 0)
            {
                return;
            }
            // E.g. 100 bytes left allocates a 100-byte buffer rather than 64 KiB.
            byte[] buffer = new byte[(int)Math.Min(64 * 1024, _remaining)];
            while (_remaining > 0)
            {
                await ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, _remaining)), ct);
            }
        }

        // Der Paketstrom bleibt von fremden Dispose-Aufrufen unberührt; das Ende kommt vom Aufrufer.
        protected override void Dispose(bool disposing) { }

        /// <summary>
        /// The async path is a no-op too, for the same reason.
        /// </summary>
        public override ValueTask DisposeAsync() => ValueTask.CompletedTask;
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
