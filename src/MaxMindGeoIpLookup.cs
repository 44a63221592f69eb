/*
 * Resolves an IP string to a country code using a MaxMind GeoIP2 database file opened once in the
 * constructor and released by Dispose. The lookup runs synchronously, and the returned Task only
 * fits the interface. Cancellation is checked once, before any work. Unparseable addresses,
 * non-public addresses and database misses return "ZZ" with a distinct source tag instead of
 * throwing.
 */
using System.Net;
using MaxMind.GeoIP2;
using MaxMind.GeoIP2.Exceptions;

namespace VelteLio.Host;

public sealed class MaxMindGeoIpLookup : IGeoIpLookup, IDisposable
{
    private readonly DatabaseReader _reader;

    public MaxMindGeoIpLookup(string databasePath)
    {
        _reader = new DatabaseReader(databasePath);
    }

    public Task<(string countryIso2, string source)> TryResolveCountryAsync(string ip, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IPAddress.TryParse(ip, out var address))
        {
            return Task.FromResult(("ZZ", "invalid_ip"));
        }

        // Non-public addresses are answered without querying the database.
        if (IsNonPublic(address))
        {
            return Task.FromResult(("ZZ", "reserved"));
        }

        try
        {
            var response = _reader.Country(address);
            // A matched record can still lack an ISO code, and that case also falls back to ZZ.
            var iso = response.Country.IsoCode ?? "ZZ";
            return Task.FromResult((iso, "maxmind_mmdb"));
        }
        catch (AddressNotFoundException)
        {
            return Task.FromResult(("ZZ", "not_found"));
        }
    }

    public void Dispose() => _reader.Dispose();

    private static bool IsNonPublic(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv6LinkLocal || address.IsIPv6Multicast)
            {
                return true;
            }
            var bytes = address.GetAddressBytes();
            // This matches the fc00::/7 unique-local range through its top seven bits; for
            // example, fd12:: starts with 0xFD, and 0xFD & 0xFE = 0xFC.
            if (bytes.Length == 16 && (bytes[0] & 0xFE) == 0xFC)
            {
                return true;
            }
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var v4 = address.GetAddressBytes();
            if (v4.Length != 4)
            {
                return false;
            }
            // This covers 10/8 private, 127/8 loopback and 169.254/16 link-local addresses.
            if (v4[0] == 10 || v4[0] == 127 || (v4[0] == 169 && v4[1] == 254))
            {
                return true;
            }
            // This is the 172.16/12 private block, so 172.31.x matches and 172.32.x fails the
            // upper bound.
            if (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31)
            {
                return true;
            }
            if (v4[0] == 192 && v4[1] == 168)
            {
                return true;
            }
        }

        return false;
    }
}
