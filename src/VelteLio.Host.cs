namespace VelteLio.Host;

/// <summary>Logical collection names used by this host (reference / tooling).</summary>
internal static class DownloadsCollections
{
    /// <summary>
    /// Each value is the literal collection name, so changing one refers to a different collection.
    /// </summary>
    internal const string Counters = "file_download_counters";
    internal const string ListQueries = "list_query_events";
    internal const string Rollups = "list_query_rollups";
    internal const string Bans = "bans";
    internal const string IpGeo = "ip_geo";
    internal const string Download404Rollups = "download_404_rollups";
}

/// <summary>
/// Download attempt outcome.
/// </summary>
public enum DownloadOutcome
{
    /// <summary>Response body fully transferred.</summary>
    Completed = 0,
    /// <summary>Client disconnected before or during the body write.</summary>
    ClientAborted = 1,
    /// <summary>Server-side failure.</summary>
    ServerError = 2,
    /// <summary>Transfer ended early.</summary>
    PartialTransfer = 3,
    /// <summary>Client disconnected after most of the body was written.</summary>
    NearlyDone = 4
}

/// <summary>
/// Resolves an IPv4/IPv6 string to an ISO 3166-1 alpha-2 country code.
/// </summary>
public interface IGeoIpLookup
{
    /// <summary>
    /// Implementations return "ZZ" when no country is known, and source names why, such as
    /// not_found, timeout or circuit_open.
    /// </summary>
    Task<(string countryIso2, string source)> TryResolveCountryAsync(string ip, CancellationToken cancellationToken);
}
