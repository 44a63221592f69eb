/*
 * Builds ForwardedHeadersOptions that honour X-Forwarded-For and X-Forwarded-Proto only from
 * loopback addresses and from the configured CIDR networks, skipping blank or unparsable entries.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;

namespace VelteLio.Host;

internal static class ForwardedHeadersSetup
{
    internal static ForwardedHeadersOptions Create(DownloadsOptions downloads)
    {
        var fh = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        };

        // Loopback is always trusted, so a reverse proxy on the same machine works with no
        // configuration.
        fh.KnownProxies.Add(IPAddress.Loopback);
        fh.KnownProxies.Add(IPAddress.IPv6Loopback);
        if (downloads.TrustedProxyNetworks is not null)
        {
            foreach (var prefix in downloads.TrustedProxyNetworks)
            {
                if (string.IsNullOrWhiteSpace(prefix))
                {
                    continue;
                }

                try
                {
                    fh.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(prefix.Trim()));
                }
                catch (FormatException)
                {
                    // Bad CIDR entry is ignored to avoid a hard startup crash on typos.
                }
            }
        }

        return fh;
    }
}
