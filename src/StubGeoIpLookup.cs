/*
 * Geo lookup that resolves every address to country "ZZ" with source "stub".
 */
namespace VelteLio.Host;

public sealed class StubGeoIpLookup : IGeoIpLookup
{
    public Task<(string countryIso2, string source)> TryResolveCountryAsync(string ip, CancellationToken cancellationToken)
    {
        return Task.FromResult(("ZZ", "stub"));
    }
}
