/*
 * Fetches one URL into a target file and resumes from whatever length that file already has. The
 * existing length becomes the Range offset, and the response status decides whether to resume,
 * restart from zero or give up. The body is then copied in 64 KiB blocks, either appended or
 * written over the file. DownloadStepTimeout bounds the wait for the response headers and,
 * separately, every single read. Each outcome maps to one TransferResult, and only a 200 answer to
 * a range request truncates an existing partial file.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace Updater;

/// <summary>Ergebnisklasse einer Übertragung (<see cref="RangeDownloader"/>).</summary>
public enum TransferResult
{
    /// <summary>Übertragung vollständig.</summary>
    Complete,

    /// <summary>Verbindung nicht verfügbar, abgebrochen oder ein Schritt hat die
    /// Zeitgrenze überschritten — die Teildatei bleibt für Fortsetzung erhalten (§14.3).</summary>
    AbortedKeepPartial,

    /// <summary>HTTP-Fehlstatus der Übertragung selbst (außerhalb von 416).</summary>
    FailedStatus,

    /// <summary>416 auf die Range-Anfrage: die Teildatei ist unbrauchbar; der Aufrufer
    /// entscheidet über Neustart (§14.2, §14.4).</summary>
    RangeNotSatisfiable,

    /// <summary>Die Übertragung lieferte mehr, als die angekündigte Länge erlaubt.</summary>
    TooLarge
}

/// <summary>
/// Ein HTTP-GET mit fortsetzbarem Blockholen (64-KB-Blöcke): behandelt den
/// 206/200/416-Roundtrip (§14.2), schreibt blockweise und meldet den Fortschritt;
/// Verbindungsfehler und Zeitüberschreitungen sind Abbrüche (AbortedKeepPartial).
/// </summary>
public sealed class RangeDownloader
{
    private UpdaterOptions options;
    private Action<string> log;

    /// <summary>Puffergröße eines Leseschritts.</summary>
    private const int DownloadBlockSizeBytes = 65536;

    public RangeDownloader(UpdaterOptions options, Action<string> log)
    {
        this.options = options;
        this.log = log;
    }

    /// <summary>
    /// GET mit Fortsetzung ab der bestehenden Teildatei — §14.1/§14.2.
    /// </summary>
    /// <param name="maxBytes">Angekündigte Länge, oder <see cref="long.MaxValue"/> bei unbekannter Länge.</param>
    public async Task<TransferResult> DownloadAsync(string url, string targetFile, long maxBytes,
        HttpClient http, string what, CancellationToken ct, Action<long>? onBytes = null)
    {
        // A missing or empty file gives offset 0, so the request goes out without a Range header.
        long offset = File.Exists(targetFile) ? new FileInfo(targetFile).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (offset > 0)
            request.Headers.Range = new RangeHeaderValue(offset, null);

        HttpResponseMessage resp;
        try
        {
            // The linked source cancels on either the caller's token or the step timeout. It is
            // disposed once the headers arrive, so each body read gets its own limit.
            using (CancellationTokenSource sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                sendTimeout.CancelAfter(this.options.DownloadStepTimeout);
                // ResponseHeadersRead returns after the headers, so the body is streamed in blocks
                // rather than buffered whole.
                resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, sendTimeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or SocketException or OperationCanceledException)
        {
            // A send timeout and a caller cancellation both end here as AbortedKeepPartial.
            this.log($"Download {what} nicht erreichbar: {ex.Message} — Teilstand bleibt für Fortsetzung erhalten (§14.3).");
            return TransferResult.AbortedKeepPartial;
        }

        using (resp)
        {
            if (offset > 0)
            {
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    this.log($"Server liefert 200 statt 206 auf die Range-Anfrage für {what} — kein Resume möglich, Bestand wird verworfen und neu geladen.");
                    // Resetting offset makes the write below use FileMode.Create, which truncates
                    // the old partial file and restarts the byte count at zero.
                    offset = 0;
                }
                else if (resp.StatusCode == HttpStatusCode.PartialContent)
                {
                    // Eine 206, deren Content-Range nicht am angeforderten Teildatei-Ende
                    // beginnt, ist keine Fortsetzung: verworfen und neu geladen statt an den
                    // Bestand angehängt.
                    ContentRangeHeaderValue? contentRange = resp.Content.Headers.ContentRange;
                    // A request from 1000 answered with bytes 0-… has From 0 and is rejected. A
                    // missing header compares null with offset and is rejected too.
                    if (contentRange?.From != offset)
                    {
                        this.log($"Content-Range der 206-Antwort für {what} passt nicht zum angeforderten " +
                            $"Offset {offset} ({(contentRange is null ? "Header fehlt" : $"from={contentRange.From}")}) " +
                            "— Bestand wird verworfen und neu geladen.");
                        return TransferResult.RangeNotSatisfiable;
                    }
                }
                else if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    this.log($"Server liefert 416 auf die Range-Anfrage ab {offset} für {what} — Teildatei ist unbrauchbar.");
                    return TransferResult.RangeNotSatisfiable;
                }
                else
                {
                    this.log($"Download {what} fehlgeschlagen: unerwarteter Status {(int)resp.StatusCode} " +
                        "auf die Range-Anfrage.");
                    // Any other status while resuming, such as 404, leaves the partial file
                    // untouched.
                    return TransferResult.FailedStatus;
                }
            }
            else if (!resp.IsSuccessStatusCode)
            {
                this.log($"Download {what} fehlgeschlagen: Status {(int)resp.StatusCode}.");
                // Without a Range header any 2xx status is accepted and written from the start.
                return TransferResult.FailedStatus;
            }

            FileMode mode = offset > 0 ? FileMode.Append : FileMode.Create;
            try
            {
                await using Stream stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using FileStream fileStream = new FileStream(targetFile, mode, FileAccess.Write, FileShare.None);
                byte[] buffer = new byte[DownloadBlockSizeBytes];
                // Counts the whole file including the resumed prefix, so maxBytes caps the final
                // size: offset 1000, maxBytes 1500 and a 600-byte block give 1600 and TooLarge,
                // and that block is not written.
                long expected = offset;
                while (true)
                {
                    // Jeder Leseschritt hat seine eigene Zeitgrenze (§14.3).
                    using (CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // A fresh source for each iteration restarts the timeout for every block
                        // read.
                        bounded.CancelAfter(this.options.DownloadStepTimeout);
                        int read;
                        try
                        {
                            read = await stream.ReadAsync(buffer.AsMemory(0, DownloadBlockSizeBytes), bounded.Token)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // The filter lets only the step timeout in here. A cancellation by the
                            // caller falls through to the outer catch, which also keeps the
                            // partial file.
                            this.log($"Download-Schritt für {what} überschritt {this.options.DownloadStepTimeout} — " +
                                "Teildatei bleibt für Fortsetzung erhalten (§14.3).");
                            return TransferResult.AbortedKeepPartial;
                        }
                        // Only the end of the stream ends the loop; maxBytes caps the total but
                        // does not have to be reached.
                        if (read <= 0)
                            break;
                        expected += read;
                        if (expected > maxBytes)
                        {
                            this.log($"Download {what} liefert mehr als die angekündigten {maxBytes} Bytes — abgebrochen.");
                            return TransferResult.TooLarge;
                        }
                        await fileStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        // onBytes receives the size of each written block rather than a running
                        // total, and nothing for the resumed prefix.
                        onBytes?.Invoke(read);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or SocketException or OperationCanceledException)
            {
                // I/O errors, network errors and caller cancellation during the copy keep the
                // blocks already written for a later resume.
                this.log($"Download {what} ist mitten in der Übertragung abgebrochen: {ex.Message} — " +
                    "Teildatei bleibt für Fortsetzung erhalten (§14.3).");
                return TransferResult.AbortedKeepPartial;
            }
            return TransferResult.Complete;
        }
    }
}
