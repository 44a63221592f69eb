namespace VelteLio.Host;

public sealed class StubGeoIpLookup : IGeoIpLookup
{
    public Task<(string? CountryIso, string GeoSource)> TryResolveCountryAsync(string ip, CancellationToken cancellationToken)
    {
        // Every IP resolves to "ZZ" with source "stub".
        return Task.FromResult<(string?, string)>(("ZZ", "stub"));
    }
}
