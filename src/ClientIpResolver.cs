/*
 * Returns the connection's remote address as text, or "unknown" when there is none.
 */
using Microsoft.AspNetCore.Http;

namespace VelteLio.Host;

internal static class ClientIpResolver
{
    internal static string GetClientIp(HttpContext context)
    {
        System.Net.IPAddress? ip = context.Connection.RemoteIpAddress;
        return ip is not null ? ip.ToString() : "unknown";
    }
}
