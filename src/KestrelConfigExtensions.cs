/*
 * Chooses the server's listen URLs: ASPNETCORE_URLS first, then the "Urls" configuration key, and
 * otherwise a fixed address.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace VelteLio.Host;

internal static class KestrelConfigExtensions
{
    internal static void ConfigureKestrelForDownloads(this IWebHostBuilder web, IConfiguration configuration)
    {
        var urls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        if (string.IsNullOrWhiteSpace(urls))
        {
            urls = configuration["Urls"];
        }
        if (!string.IsNullOrWhiteSpace(urls))
        {
            web.UseUrls(urls);
            return;
        }

        // The fallback binds only to loopback on port 5080, so the host cannot be reached from
        // other machines.
        web.UseUrls("http://127.0.0.1:5080");
    }
}
