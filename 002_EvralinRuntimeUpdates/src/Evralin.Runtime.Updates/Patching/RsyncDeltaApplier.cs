/*
 * Rebuilds a new file by executing the commands of a librsync delta stream against the old file.
 * Apply checks the four-byte magic and then loops over opcodes: END finishes, LITERAL copies bytes
 * out of the delta itself, and COPY seeks to a range of the source and copies it. Every output
 * length is first counted against maxLength through Reserve. Every COPY range is checked against
 * the source length, which is read once at the start. DeltaReader buffers the delta stream,
 * supplies single bytes, big-endian integers and literal blocks, and reports truncation as
 * InvalidDataException.
 */
using System;
using System.Buffers;
using System.IO;

namespace Evralin.Runtime.Updates.Patching;

/// <summary>
/// Wendet Binär-Deltas im librsync-Format an. Eine eigene Umsetzung statt PInvoke,
/// da .NET keinen Dekoder dafür enthält.
/// </summary>
/// <remarks>
/// Als Quelle wird die alte Datei gegeben, als Ziel die erzeugte Datei. COPY-Befehle lesen
/// ausschließlich aus der Quelle; das sichert der Aufrufer: source muss die ALTE Datei sein.
/// </remarks>
public static class RsyncDeltaApplier
{
    /// <summary>Magic eines librsync-Deltas: die Bytes `rs\x02\x36`.</summary>
    public const uint DeltaMagic = 0x72730236;
    /// <summary>
    /// Size of the reader's own buffer and of the pooled buffer requested for COPY.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// Maps a width index 0–3 to a byte count. It is used for LITERAL lengths and for both COPY
    /// fields.
    /// </summary>
    private static readonly int[] Widths = [1, 2, 4, 8];

    /// <summary>
    /// Opcode ranges: 0 ends the delta, and 1..64 are literals whose length is the opcode itself.
    /// 65..68 are literals followed by a 1-, 2-, 4- or 8-byte length. 69..84 are COPY commands
    /// whose start and length widths are encoded in the opcode, and anything above 84 is rejected.
    /// </summary>
    private const byte OpEnd = 0;
    private const byte OpLiteralImmediateMax = 64;
    private const byte OpLiteralN1 = 65, OpLiteralN8 = 68;
    private const byte OpCopyN1N1 = 69, OpCopyN8N8 = 84;

    /// <summary>
    /// Wendet das Delta an und schreibt das rekonstruierte Ziel <paramref name="target"/>.
    /// </summary>
    /// <param name="delta">Das librsync-Delta (Magic `rs\x02\x36`).</param>
    /// <param name="source">Die alte Datei — muss suchbar sein (COPY springt).</param>
    /// <param name="target">Schreibstrom der neuen Datei. Wird bei Fehlern nicht zurückgesetzt.</param>
    /// <param name="maxLength">Obergrenze der geschriebenen Bytes; jede Überschreitung wird abgewiesen.</param>
    /// <returns>Anzahl geschriebener Bytes.</returns>
    public static long Apply(Stream delta, Stream source, Stream target, long maxLength)
    {
        ArgumentNullException.ThrowIfNull(delta);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // Checked up front because CopyFromSource calls Seek for every COPY.
        if (!source.CanSeek)
        {
            throw new ArgumentException("Die Patch-Quelle muss suchbar sein (COPY springt im Quellstrom).", nameof(source));
        }
        ArgumentOutOfRangeException.ThrowIfNegative(maxLength);

        var reader = new DeltaReader(delta);
        // Rented once for all COPY commands and returned in finally even when an exception aborts
        // the delta. Rent may hand back a larger array, and CopyFromSource uses its full length.
        var rented = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            Span<byte> magic = stackalloc byte[4];
            reader.ReadExactly(magic, "Magic");
            // The four bytes are combined most-significant first, so the comparison follows the
            // byte order in the stream, not the machine's.
            var found = ((uint)magic[0] << 24) | ((uint)magic[1] << 16) | ((uint)magic[2] << 8) | magic[3];
            if (found != DeltaMagic)
            {
                throw new InvalidDataException($"Kein librsync-Delta: Magic 0x{found:x8} statt 0x{DeltaMagic:x8}.");
            }

            // Read once. If the file shrinks later, CopyFromSource detects it when Read returns 0.
            var sourceLength = source.Length;
            long written = 0;
            while (true)
            {
                var op = reader.ReadByte("Befehl");
                if (op == OpEnd)
                {
                    // END must be the last byte. AtEnd tries one more read, so any data after END
                    // is rejected.
                    if (!reader.AtEnd())
                    {
                        throw new InvalidDataException("Delta enthält Daten nach dem END-Befehl.");
                    }
                    return written;
                }

                if (op <= OpLiteralN8)
                {
                    // For 1..64 the opcode is the length. For 65..68, op − 65 selects the width,
                    // e.g. 66 reads a 2-byte length. Opcode 0 is handled above, so a literal is
                    // never empty.
                    var length = op <= OpLiteralImmediateMax
                        ? op
                        : reader.ReadLength(Widths[op - OpLiteralN1], "LITERAL-Länge");
                    // The limit is checked before any byte of this command is written, so an
                    // oversized literal writes nothing.
                    Reserve(ref written, length, maxLength);
                    reader.CopyTo(target, length);
                    continue;
                }

                if (op <= OpCopyN8N8)
                {
                    // k runs from 0 to 15: k / 4 picks the start width and k % 4 the length width.
                    // For example, op 74 gives k = 5, a 2-byte start and a 2-byte length, while op
                    // 84 gives 8 and 8.
                    var k = op - OpCopyN1N1;
                    var start = reader.ReadUInt(Widths[k / 4], "COPY-Start");
                    var length = reader.ReadLength(Widths[k % 4], "COPY-Länge");
                    // Split into two comparisons so start + length is never computed and cannot
                    // overflow. With a 1000-byte source, start 900 and length 200 fail because 200
                    // > 100.
                    if (start > sourceLength || length > sourceLength - start)
                    {
                        throw new InvalidDataException($"COPY außerhalb der Quelle: Start {start}, Länge {length}, Quelle {sourceLength} Bytes.");
                    }
                    Reserve(ref written, length, maxLength);
                    CopyFromSource(source, start, length, target, rented);
                    continue;
                }

                throw new InvalidDataException($"Unbekannter Delta-Befehl 0x{op:x2}.");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Comparing with maxLength − written instead of computing written + length avoids overflow,
    /// and since written never exceeds maxLength the subtraction is non-negative. Example: with
    /// maxLength 100, written 90 and length 20, 20 &gt; 10 throws and written stays 90.
    /// </summary>
    private static void Reserve(ref long written, long length, long maxLength)
    {
        if (length > maxLength - written)
        {
            throw new InvalidDataException($"Delta-Ausgabe überschreitet die erwartete Größe von {maxLength} Bytes.");
        }
        written += length;
    }

    private static void CopyFromSource(Stream source, long start, long length, Stream target, byte[] buffer)
    {
        // Seeks to an absolute position for each COPY, so commands may reference the source in any
        // order and more than once.
        source.Seek(start, SeekOrigin.Begin);
        while (length > 0)
        {
            // Reads at most one buffer per pass. The cast cannot truncate because the minimum is
            // bounded by buffer.Length.
            var n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            // A 0-byte read means the source ended even though the range passed the length check.
            if (n == 0)
            {
                throw new InvalidDataException("Patch-Quelle endet vor dem COPY-Bereich (Datei während des Patchens verändert?).");
            }
            target.Write(buffer, 0, n);
            length -= n;
        }
    }

    /// <summary>Zugriff auf den Deltastrom (Byte, feste-Breite-Ganzzahl, LITERAL-Block).</summary>
    private sealed class DeltaReader(Stream stream)
    {
        /// <summary>
        /// Read-ahead bytes from the delta: _pos is the next unread byte and _len the number of
        /// valid bytes.
        /// </summary>
        private readonly byte[] _buf = new byte[BufferSize];
        private int _pos;
        private int _len;

        /// <summary>
        /// Refills only once every buffered byte is consumed. It returns false only when the
        /// stream's Read returns 0.
        /// </summary>
        private bool Fill()
        {
            if (_pos < _len)
            {
                return true;
            }
            _pos = 0;
            _len = stream.Read(_buf, 0, _buf.Length);
            return _len > 0;
        }

        private static InvalidDataException Truncated(string what) => new($"Delta ist abgeschnitten (endet in {what}).");

        /// <summary>
        /// May read ahead into the buffer. It is called only after END, where any further byte is
        /// an error.
        /// </summary>
        public bool AtEnd() => !Fill();

        public byte ReadByte(string what)
        {
            if (!Fill())
            {
                throw Truncated(what);
            }
            return _buf[_pos++];
        }

        public void ReadExactly(Span<byte> dest, string what)
        {
            for (var i = 0; i < dest.Length; i++)
            {
                dest[i] = ReadByte(what);
            }
        }

        /// <summary>
        /// Big-endian: each byte shifts the earlier bits left by 8. Only width 8 can exceed
        /// long.MaxValue, e.g. when the first byte is 0x80 or higher.
        /// </summary>
        public long ReadUInt(int width, string what)
        {
            ulong value = 0;
            for (var i = 0; i < width; i++)
            {
                value = (value << 8) | ReadByte(what);
            }
            if (value > long.MaxValue)
            {
                throw new InvalidDataException($"Delta: {what} {value} ist zu groß.");
            }
            return (long)value;
        }

        /// <summary>
        /// Zero lengths are rejected for both LITERAL and COPY.
        /// </summary>
        public long ReadLength(int width, string what)
        {
            var length = ReadUInt(width, what);
            if (length == 0)
            {
                throw new InvalidDataException($"Delta: {what} ist 0.");
            }
            return length;
        }

        /// <summary>
        /// Writes straight from the read-ahead buffer in chunks of whatever is buffered, refilling
        /// as needed. A delta that ends early throws, and the part already written stays in target.
        /// </summary>
        public void CopyTo(Stream target, long length)
        {
            while (length > 0)
            {
                if (!Fill())
                {
                    throw Truncated("LITERAL-Daten");
                }
                var n = (int)Math.Min(_len - _pos, length);
                target.Write(_buf, _pos, n);
                _pos += n;
                length -= n;
            }
        }
    }
}
