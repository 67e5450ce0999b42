// Stand-in for the Evralin licence and update server: serves releases made by `publish` on 127.0.0.1.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evralin.Runtime.Common.Contracts;
using Evralin.Runtime.Common.Files;
using Evralin.Runtime.Common.Versions;

namespace Stubs.UpdateServer;

/// <summary>
/// Licence calls always answer 403. Update calls: the offer for the machine's version (the pinned version, else the
/// newest release; 204 when that is the active one), the catalog, pin requests (kept in <c>pin.json</c> of the
/// release folder), index and package downloads with Range. Report POSTs are filed in the reports folder.
/// </summary>
internal sealed class Server(string releases, string reports, int port)
{
    private const string LicenceRefusal = """{"reason":"Stand-in: dieser Server stellt keine Lizenzen aus"}""";
    private readonly object _gate = new();
    private string Base => $"http://127.0.0.1:{port}";

    public void Run()
    {
        Directory.CreateDirectory(reports);
        using var listener = new HttpListener();
        listener.Prefixes.Add(Base + "/");
        listener.Start();
        Console.WriteLine($"Stand-in-Server auf {Base} (Releases {releases}, Meldungen {reports})");
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            lock (_gate)
            {
                switch (request.HttpMethod, path)
                {
                    case ("POST", "/api/license/activate"):
                    case ("GET", "/api/license/current"):
                        Send(response, 403, LicenceRefusal);
                        break;
                    case ("GET", "/api/update/manifest"):
                        Manifest(request, response);
                        break;
                    case ("GET", "/api/update/versions"):
                        SendWithETag(request, response, Catalog().ToJsonString());
                        break;
                    case ("POST", "/api/update/pin"):
                        Pin(request, response);
                        break;
                    case ("POST", "/api/report"):
                        using (var file = File.Create(Path.Combine(reports, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json")))
                        {
                            request.InputStream.CopyTo(file);
                        }
                        Send(response, 200, "{}");
                        break;
                    case ("GET", _) when path.StartsWith("/files/", StringComparison.Ordinal):
                        Download(request, response, path["/files/".Length..]);
                        break;
                    default:
                        Send(response, 404, """{"reason":"unbekannt"}""");
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Fehler: {ex.Message}");
            try { response.StatusCode = 500; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { response.Close(); } catch (HttpListenerException) { }
        }
    }

    private List<Publish.Release> Releases() =>
        Directory.Exists(releases)
            ? Directory.GetDirectories(releases)
                .Select(d => Path.Combine(d, "release.json"))
                .Where(File.Exists)
                .Select(f => JsonSerializer.Deserialize<Publish.Release>(File.ReadAllText(f), JsonDefaults.Options)!)
                .Where(r => EvralinVersion.TryParse(r.Version, out _))
                .OrderBy(r => { EvralinVersion.TryParse(r.Version, out var v); return v; })
                .ToList()
            : [];

    private string PinFile => Path.Combine(releases, "pin.json");

    private JsonObject PinState()
    {
        var state = File.Exists(PinFile) ? JsonNode.Parse(File.ReadAllText(PinFile))!.AsObject() : new JsonObject { ["seq"] = 0, ["pin"] = null };
        state["ringVersion"] = Releases().LastOrDefault()?.Version;
        return state;
    }

    private void Manifest(HttpListenerRequest request, HttpListenerResponse response)
    {
        var pinState = PinState();
        response.Headers["X-Evralin-Pin"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(pinState.ToJsonString()))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var all = Releases();
        var pinned = pinState["pin"]?["version"]?.GetValue<string>();
        var target = pinned is null ? all.LastOrDefault() : all.FirstOrDefault(r => r.Version == pinned);
        var active = request.QueryString["version"];
        if (target is null || target.Version == active)
        {
            Send(response, 204, null);
            return;
        }
        var dir = Path.Combine(releases, target.Version);
        var index = File.ReadAllBytes(Path.Combine(dir, "slot.json"));
        var jump = target.Jumps.FirstOrDefault(j => j.From == active);
        var offer = new JsonObject
        {
            ["manifest"] = File.ReadAllText(Path.Combine(dir, "manifest.json")),
            ["rollback"] = false,
            ["badVersion"] = null,
            ["index"] = FileRef(target.Version, "slot.json", Convert.ToHexStringLower(SHA256.HashData(index)), index.Length),
            ["full"] = FileRef(target.Version, target.Full.Name, target.Full.Sha256, target.Full.Size),
            ["package"] = jump is null ? null : new JsonObject
            {
                ["kind"] = "jump", ["fromVersion"] = jump.From,
                ["url"] = $"{Base}/files/{target.Version}/{jump.Name}", ["sha256"] = jump.Sha256, ["size"] = jump.Size,
            },
            ["linksExpireAt"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O"),
            ["pinned"] = pinned is not null,
        };
        var etag = $"\"{target.Version}-{target.Full.Sha256[..12]}-{jump?.Sha256[..12]}-{pinState["seq"]}\"";
        if (request.Headers["If-None-Match"] == etag)
        {
            Send(response, 304, null);
            return;
        }
        response.Headers["ETag"] = etag;
        Send(response, 200, offer.ToJsonString());
    }

    private JsonObject FileRef(string version, string name, string sha256, long size) =>
        new() { ["url"] = $"{Base}/files/{version}/{name}", ["sha256"] = sha256, ["size"] = size };

    private JsonObject Catalog()
    {
        var pin = PinState()["pin"];
        var all = Releases();
        return new JsonObject
        {
            ["schemaVersion"] = 1, ["ring"] = "stable", ["ringVersion"] = all.LastOrDefault()?.Version,
            ["pin"] = pin is null ? null : new JsonObject { ["version"] = pin["version"]?.DeepClone(), ["by"] = pin["by"]?.DeepClone() },
            ["versions"] = new JsonArray(all.Select(r => (JsonNode)new JsonObject
            {
                ["version"] = r.Version, ["state"] = "released", ["publishedAt"] = r.PublishedAt, ["readyAt"] = r.PublishedAt,
                ["rings"] = new JsonArray("stable"), ["blocked"] = false, ["packageSize"] = r.Full.Size, ["changelog"] = null,
            }).ToArray()),
        };
    }

    private void Pin(HttpListenerRequest request, HttpListenerResponse response)
    {
        var body = JsonNode.Parse(request.InputStream)!.AsObject();
        var state = PinState();
        int seq = state["seq"]!.GetValue<int>();
        if (body["basedOnSeq"]?.GetValue<int>() != seq)
        {
            Send(response, 409, state.ToJsonString());
            return;
        }
        var version = body["version"]?.GetValue<string>();
        if (body["action"]?.GetValue<string>() == "pin" && Releases().All(r => r.Version != version))
        {
            Send(response, 400, """{"reason":"Version ist nicht veröffentlicht"}""");
            return;
        }
        state["seq"] = seq + 1;
        state["pin"] = body["action"]?.GetValue<string>() != "pin" ? null : new JsonObject
        {
            ["version"] = version, ["by"] = "lokal", ["setBy"] = body["hostname"]?.DeepClone(), ["reason"] = body["reason"]?.DeepClone(),
            ["since"] = DateTimeOffset.UtcNow.ToString("O"), ["expiresAt"] = body["expiresAt"]?.DeepClone(),
            ["immediate"] = body["immediate"]?.GetValue<bool>() ?? false, ["appliedState"] = null, ["appliedDetail"] = null,
        };
        File.WriteAllText(PinFile, state.ToJsonString());
        Send(response, 200, state.ToJsonString());
    }

    private void Download(HttpListenerRequest request, HttpListenerResponse response, string relative)
    {
        var parts = relative.Split('/');
        var file = Path.Combine(releases, parts[0], parts.Length == 2 ? parts[1] : "");
        if (parts.Length != 2 || parts.Any(p => p is "" or "." or "..") || !File.Exists(file))
        {
            Send(response, 404, null);
            return;
        }
        using var stream = File.OpenRead(file);
        long from = 0;
        var range = request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith('-')
            && long.TryParse(range[6..^1], out from))
        {
            if (from >= stream.Length)
            {
                response.Headers["Content-Range"] = $"bytes */{stream.Length}";
                Send(response, 416, null);
                return;
            }
            response.StatusCode = 206;
            response.Headers["Content-Range"] = $"bytes {from}-{stream.Length - 1}/{stream.Length}";
            stream.Position = from;
        }
        response.ContentLength64 = stream.Length - from;
        stream.CopyTo(response.OutputStream);
    }

    private static void SendWithETag(HttpListenerRequest request, HttpListenerResponse response, string body)
    {
        var etag = $"\"{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..16]}\"";
        if (request.Headers["If-None-Match"] == etag)
        {
            Send(response, 304, null);
            return;
        }
        response.Headers["ETag"] = etag;
        Send(response, 200, body);
    }

    private static void Send(HttpListenerResponse response, int status, string? json)
    {
        response.StatusCode = status;
        if (json is null) return;
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
