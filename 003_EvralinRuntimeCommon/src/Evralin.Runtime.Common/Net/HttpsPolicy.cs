namespace Evralin.Runtime.Common.Net;

using System.Net;

/// <summary>
/// Adressen für Server-Aufrufe: absolutes https, http nur für Loopback-Testserver.
/// </summary>
public static class HttpsPolicy
{
    public static bool IsHttpsOrLoopback(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        // Any https URL passes; http passes only for loopback hosts, and Uri.Host keeps the
        // brackets of IPv6 literals, so "[::1]" is trimmed before parsing.
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp
                && (uri.IsLoopback || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip))));
    }
}
