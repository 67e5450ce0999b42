using System.Net;
using System.Text;
using Updater;

namespace Evralin.Tests.Updater;

public class RangeDownloaderTests
{
    /// <summary>
    /// 20 bytes in total. A partial of 10 bytes resumes at offset 10.
    /// </summary>
    private static readonly byte[] Content = Encoding.ASCII.GetBytes("0123456789abcdefghij");

    /// <summary>Serves <see cref="Content"/> once, answering a Range request as <paramref name="answer"/> says.</summary>
    private static (TransferResult Result, string File) Download(string partial, Action<HttpListenerContext> answer)
    {
        int port = UpdateWorld.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly one request. Wait rethrows any exception from the handler.
        var serving = Task.Run(() =>
        {
            var context = listener.GetContext();
            answer(context);
            context.Response.Close();
        });
        var file = Path.Combine(Directory.CreateTempSubdirectory("evralin-range-").FullName, "package");
        // The existing partial file decides the resume offset.
        File.WriteAllText(file, partial);
        using var http = new HttpClient();
        var result = new RangeDownloader(new UpdaterOptions(), _ => { })
            .DownloadAsync($"http://127.0.0.1:{port}/p", file, Content.Length, http, "Paket", CancellationToken.None, null)
            .GetAwaiter().GetResult();
        serving.Wait();
        return (result, file);
    }

    private static void Send(HttpListenerContext context, int status, int from, string? contentRange)
    {
        context.Response.StatusCode = status;
        if (contentRange is not null) context.Response.Headers["Content-Range"] = contentRange;
        // The body starts at offset from, which is independent of the Content-Range sent.
        context.Response.OutputStream.Write(Content.AsSpan(from));
    }

    [Fact]
    public void Resume_AppendsTheRangeAnswer()
    {
        string? range = null;
        var (result, file) = Download("0123456789", c =>
        {
            range = c.Request.Headers["Range"];
            Send(c, 206, 10, "bytes 10-19/20");
        });
        Assert.Equal("bytes=10-", range);
        Assert.Equal(TransferResult.Complete, result);
        Assert.Equal(Content, File.ReadAllBytes(file));
    }

    [Fact]
    public void PlainAnswerToARangeRequest_StartsAgainFromZero()
    {
        // A 200 ignores the range, so the file is rewritten from zero and the stale XXXXX bytes
        // are gone.
        var (result, file) = Download("01234XXXXX", c => Send(c, 200, 0, null));
        Assert.Equal(TransferResult.Complete, result);
        Assert.Equal(Content, File.ReadAllBytes(file));
    }

    [Fact]
    public void UnsatisfiableOrMisplacedRange_LeavesThePartialForAFreshStart()
    {
        // A 416, and a 206 starting at 5 instead of the partial's length of 10, both leave the
        // partial untouched.
        Assert.Equal(TransferResult.RangeNotSatisfiable, Download("0123456789", c => Send(c, 416, 20, "bytes */20")).Result);
        var (result, file) = Download("0123456789", c => Send(c, 206, 5, "bytes 5-19/20"));
        Assert.Equal(TransferResult.RangeNotSatisfiable, result);
        Assert.Equal("0123456789", File.ReadAllText(file));
    }
}
