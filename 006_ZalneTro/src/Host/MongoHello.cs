/*
 * Talks to a mongod on the loopback address over raw TCP in the OP_MSG wire format, without a
 * driver. Ping and Shutdown each build a flat command document. Command then connects, encodes the
 * document with EncodeBson, frames it in WriteOpMsg, reads back one framed reply in ReadOpMsgBody
 * and flattens the reply's top-level fields through DecodeBsonTopLevel. Each call opens and
 * disposes its own connection, so no state is shared between calls. Failures reach callers either
 * as a null reply or, for Shutdown, as an IOException that it interprets itself.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Host;

/// <summary>
/// Reachability-/Promotion-Probe gegen den lokalen <c>mongod</c>: ausgehendes <b>OP_MSG</b> mit einem
/// Hello-Dokument. Es ist ein OP_MSG mit Flag 0: eine Body-Section (Kind 0), keine Checksum.
/// Die Antwort muss ebenfalls ein OP_MSG sein; aus ihrem BSON-Dokument werden nur die
/// Top-Level-Felder gelesen.
/// </summary>
public static class MongoHello
{
    /// <summary>
    /// Opcode written into the request header; a reply carrying any other opcode is rejected in
    /// ReadOpMsgBody.
    /// </summary>
    private const int OpMsgOpCode = 2013;

    /// <summary>
    /// Obergrenze für Antworten — schließt OOM-Vektoren, wenn ein Peer eine riesige Nachrichtenlänge meldet.
    /// </summary>
    private const int MaxReplyBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Schickt <c>hello</c> an <c>127.0.0.1:port</c>. Jeder Fehler (kein Listener, Zeitüberschreitung, ungültige
    /// Antwort) ergibt <c>(false, false)</c>.
    /// </summary>
    public static HelloResult Ping(int port, TimeSpan timeout)
    {
        // The "$db" field names the database the command runs against; OP_MSG carries it inside
        // the command document.
        var reply = Command(port, timeout, new Dictionary<string, object> { ["hello"] = 1, ["helloOk"] = true, ["$db"] = "admin" });
        // Reachable requires a decoded reply with ok equal to 1. Writable-primary is true only
        // when isWritablePrimary was decoded as BSON bool true, so a missing field or any other
        // type yields false.
        return reply is null || !IsOk(reply)
            ? new HelloResult(false, false)
            : new HelloResult(true, reply.TryGetValue("isWritablePrimary", out var primary) && primary is true);
    }

    /// <summary>Bittet mongod um <c>shutdown</c>; <c>true</c>, wenn er ihn bestätigt oder die Verbindung dabei schließt.</summary>
    public static bool Shutdown(int port, TimeSpan timeout)
    {
        try
        {
            // rethrowIo lets IOExceptions from sending and reading escape instead of becoming
            // null, so the handler below can tell a dropped connection from a timeout.
            var reply = Command(port, timeout, new Dictionary<string, object> { ["shutdown"] = 1, ["$db"] = "admin" }, rethrowIo: true);
            return reply is not null && IsOk(reply);
        }
        catch (IOException ex)
        {
            // A timed-out read surfaces as an IOException wrapping a SocketException with TimedOut
            // and counts as failure. Any other IOException, such as ReadExact's exception when the
            // server closes the socket, counts as success. Connect failures and malformed replies
            // still give null and therefore false.
            return ex.InnerException is not SocketException { SocketErrorCode: SocketError.TimedOut };
        }
    }

    /// <summary>
    /// ok may arrive as a BSON double or an int32: 1.0 or 1 gives true, while 0.0 or a missing
    /// field gives false. Because ?: binds looser than &amp;&amp;, a missing key falls into the "ok
    /// is 1" branch with ok null.
    /// </summary>
    private static bool IsOk(Dictionary<string, object?> reply) =>
        reply.TryGetValue("ok", out var ok) && ok is double d ? d == 1 : ok is 1;

    /// <summary>
    /// Returns the reply's top-level fields, or null when the connect does not finish within
    /// timeout or a network, framing or BSON error occurs.
    /// </summary>
    private static Dictionary<string, object?>? Command(int port, TimeSpan timeout, Dictionary<string, object> doc, bool rethrowIo = false)
    {
        try
        {
            using var client = new TcpClient();
            // The connect task is waited on with the timeout, and expiry returns null. Connect
            // errors arrive wrapped in AggregateException, which the filter below catches.
            if (!client.ConnectAsync("127.0.0.1", port).Wait(timeout)) return null;
            // The same timeout then bounds each blocking send and receive; an expired receive
            // raises the IOException that Shutdown inspects.
            client.ReceiveTimeout = client.SendTimeout = (int)timeout.TotalMilliseconds;
            using var stream = client.GetStream();
            // TickCount masked with 0x7fffffff gives a non-negative request ID.
            WriteOpMsg(stream, Environment.TickCount & 0x7fffffff, EncodeBson(doc));
            return DecodeBsonTopLevel(ReadOpMsgBody(stream));
        }
        catch (IOException) when (rethrowIo)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or AggregateException
                                       or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sendet <c>OP_MSG</c> + Body (Section Kind 0 + BSON-Dokument).
    /// </summary>
    private static void WriteOpMsg(Stream stream, int requestId, byte[] body)
    {
        // The layout is the 16-byte standard header, the 4-byte flagBits and the 1-byte kind of
        // the single body section, 21 bytes in all, followed directly by the BSON document.
        var header = new byte[16 + 4 + 1]; // messageLength, requestID, responseTo, opCode, flagBits, sectionKind
        // messageLength counts the whole message including this header: a 41-byte document gives
        // 21 + 41 = 62.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(0), header.Length + body.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), requestId);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), 0); // responseTo
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), OpMsgOpCode);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 0); // flagBits
        header[20] = 0; // section kind 0 (Body)
        stream.Write(header);
        stream.Write(body);
    }

    /// <summary>
    /// Liest eine <c>OP_MSG</c>-Antwort und gibt den Body der Kind-0-Section zurück.
    /// </summary>
    private static byte[] ReadOpMsgBody(Stream stream)
    {
        var header = new byte[16];
        // Only the standard header is read first; its messageLength decides how many more bytes
        // belong to this reply.
        ReadExact(stream, header);
        var messageLength = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0));
        var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
        if (opCode != OpMsgOpCode)
        {
            throw new InvalidDataException($"Unerwarteter opCode {opCode} (erwartet {OpMsgOpCode}).");
        }
        // The remainder covers flagBits (4), section kind (1) and the BSON body, so 5 is the
        // smallest possible value. The upper bound stops a huge announced length from forcing a
        // huge allocation.
        var sectionLength = messageLength - header.Length;
        if (sectionLength < 5 || sectionLength > MaxReplyBytes)
        {
            throw new InvalidDataException($"OP_MSG-Antwortlänge unplausibel: {sectionLength} Bytes.");
        }
        var payload = new byte[sectionLength];
        ReadExact(stream, payload);
        // Bytes 0..3 are flagBits and are not examined; byte 4 is the kind of the first section.
        var sectionKind = payload[4];
        if (sectionKind != 0)
        {
            throw new InvalidDataException($"Unerwartete Section-Art {sectionKind} (erwartet 0).");
        }
        // Everything after the kind byte is passed on. DecodeBsonTopLevel reads only as far as the
        // document's own length prefix, so trailing bytes are ignored.
        return payload[5..]; // BSON-Dokument
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so this loops until the buffer is full. A
    /// return of 0 means the peer closed and becomes an IOException, which Shutdown counts as
    /// acknowledgement.
    /// </summary>
    private static void ReadExact(Stream stream, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) throw new IOException("Verbindung während des Lesens der OP_MSG-Antwort geschlossen.");
            offset += read;
        }
    }

    /// <summary>
    /// Minimaler BSON-Encoder für flache Dokumente: unterstützt werden nur Werte vom Typ
    /// <c>int32</c>, <c>bool</c> und <c>string</c>.
    /// </summary>
    private static byte[] EncodeBson(Dictionary<string, object> doc)
    {
        // Elements go into a temporary stream first, because the document's length prefix must
        // precede them and is known only afterwards.
        using var ms = new MemoryStream();
        foreach (var (key, value) in doc)
        {
            // Keys are BSON cstrings: UTF-8 bytes followed by a 0x00 terminator.
            var name = Encoding.UTF8.GetBytes(key + "\0");
            switch (value)
            {
                case int i:
                    ms.WriteByte(0x10);
                    ms.Write(name);
                    WriteInt32(ms, i);
                    break;
                case bool b:
                    ms.WriteByte(0x08);
                    ms.Write(name);
                    ms.WriteByte(b ? (byte)1 : (byte)0);
                    break;
                case string s:
                    ms.WriteByte(0x02);
                    ms.Write(name);
                    // A BSON string carries an int32 length that includes the trailing 0x00, so
                    // "admin" is written as length 6 followed by six bytes.
                    var utf8 = Encoding.UTF8.GetBytes(s + "\0");
                    WriteInt32(ms, utf8.Length);
                    ms.Write(utf8);
                    break;
                default:
                    // Any other value type, including long or double, aborts encoding; Ping and
                    // Shutdown pass only int, bool and string.
                    throw new NotSupportedException($"BSON-Kodierung für {value.GetType()} nicht unterstützt.");
            }
        }
        var elements = ms.ToArray();
        // Total size is the 4-byte length plus the elements plus the terminator. For Ping's
        // document the elements take 11 + 10 + 15 = 36 bytes, so the document is 41 bytes.
        var result = new byte[4 + elements.Length + 1];
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(0), result.Length);
        elements.CopyTo(result, 4);
        return result; // trailing 0x00 folgt bereits in result[^1]
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buf, value);
        stream.Write(buf);
    }

    /// <summary>
    /// Minimaler BSON-Decoder für <c>hello</c>-Antworten: Top-Level-Felder vom Typ double, string,
    /// bool, null und int32 werden übernommen, alle anderen Werttypen werden übersprungen.
    /// </summary>
    private static Dictionary<string, object?> DecodeBsonTopLevel(byte[] buf)
    {
        // 5 bytes is the smallest valid document: the 4-byte length plus the terminating 0x00.
        if (buf.Length < 5) throw new InvalidDataException("BSON-Dokument zu kurz.");
        var docLen = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(0));
        // The length prefix may be smaller than the buffer, since trailing bytes are tolerated,
        // but never larger.
        if (docLen < 5 || docLen > buf.Length)
            throw new InvalidDataException("BSON-Länge passt nicht zum gelesenen Puffer.");
        var result = new Dictionary<string, object?>();
        int i = 4;
        // end points at the document's terminator, so the loop stops just before it.
        int end = docLen - 1; // trailing 0x00
        while (i < end)
        {
            RequireBytes(buf, i, 1);
            var typeTag = buf[i++];
            // The element name's terminator is searched for from the current position; the search
            // is not limited to docLen.
            var nameEnd = Array.IndexOf(buf, (byte)0, i);
            if (nameEnd < 0) throw new InvalidDataException("BSON-Elementname nicht Null-terminiert.");
            // A repeated name overwrites the earlier value, so the last occurrence wins.
            var name = Encoding.UTF8.GetString(buf, i, nameEnd - i);
            i = nameEnd + 1;
            switch (typeTag)
            {
                case 0x01: // double
                    RequireBytes(buf, i, 8);
                    result[name] = BinaryPrimitives.ReadDoubleLittleEndian(buf.AsSpan(i));
                    i += 8;
                    break;
                case 0x02: // UTF-8 string
                    RequireBytes(buf, i, 4);
                    var slen = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(i));
                    // The length includes the 0x00 terminator, so it is at least 1. The text is
                    // slen - 1 bytes, and the cursor moves past both the length field and the
                    // terminator.
                    if (slen < 1) throw new InvalidDataException("BSON-String-Länge ungültig.");
                    RequireBytes(buf, i + 4, slen);
                    result[name] = Encoding.UTF8.GetString(buf, i + 4, slen - 1);
                    i += 4 + slen;
                    break;
                case 0x03: // embedded document
                case 0x04: // array
                    RequireBytes(buf, i, 4);
                    // Nested documents and arrays are skipped, not decoded. Their length includes
                    // their own 4-byte prefix, so the cursor advances by exactly dlen.
                    var dlen = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(i));
                    if (dlen < 5) throw new InvalidDataException("BSON-Dokument/Array-Länge ungültig.");
                    RequireBytes(buf, i, dlen);
                    i += dlen;
                    break;
                case 0x05: // binary data
                    RequireBytes(buf, i, 4);
                    var blen = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(i));
                    if (blen < 0) throw new InvalidDataException("BSON-Binary-Länge ungültig.");
                    // Binary is an int32 length, one subtype byte and blen data bytes, hence the
                    // advance of 5 + blen.
                    RequireBytes(buf, i + 4, 1 + blen); // subtype-byte plus data
                    i += 5 + blen;
                    break;
                case 0x07: // ObjectId
                    RequireBytes(buf, i, 12);
                    i += 12;
                    break;
                case 0x13: // Decimal128
                    RequireBytes(buf, i, 16);
                    i += 16;
                    break;
                case 0x08: // bool
                    RequireBytes(buf, i, 1);
                    // Only a stored 1 reads as true; any other byte value gives false.
                    result[name] = buf[i] == 1;
                    i += 1;
                    break;
                case 0x0A: // null
                    // Null has no value bytes, so the cursor already sits on the next element's
                    // type tag.
                    result[name] = null;
                    break;
                case 0x09: // UTC datetime
                case 0x11: // timestamp
                case 0x12: // int64
                    // These three types have fixed 8-byte values and are skipped without being
                    // stored.
                    RequireBytes(buf, i, 8);
                    i += 8;
                    break;
                case 0x10: // int32
                    RequireBytes(buf, i, 4);
                    result[name] = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(i));
                    i += 4;
                    break;
                default:
                    // Without a known size the rest of the document cannot be walked, so an
                    // unknown tag aborts decoding and Command returns null.
                    throw new InvalidDataException($"Unbekannter BSON-Typ 0x{typeTag:x2} für \"{name}\".");
            }
        }
        return result;
    }

    private static void RequireBytes(byte[] buf, int pos, int count)
    {
        // Each read is checked against the buffer length before it happens, so a truncated
        // document or an oversized length field ends in InvalidDataException rather than an index
        // error.
        if (pos < 0 || count < 0 || pos + count > buf.Length)
            throw new InvalidDataException("BSON-Dokument unerwartet abgeschnitten.");
    }
}

/// <summary>Ergebnis des Hello-Probes.</summary>
public sealed record HelloResult(bool Reachable, bool IsWritablePrimary);
