namespace VelteLio.Host;

public sealed class DownloadsOptions
{
    public const string SectionName = "Downloads";

    /// <summary>
    /// Preferred when exposing <b>multiple</b> blob directories (each file under exactly one root).
    /// When null or empty, <see cref="ArtifactRoot"/> alone is used. Relative paths resolve against <see cref="IHostEnvironment.ContentRootPath"/>.
    /// Files are indexed from top-level entries only. Override with env <c>Downloads__ArtifactRoots__0</c>, …
    /// </summary>
    public string[]? ArtifactRoots { get; set; }

    /// <summary>When <see cref="ArtifactRoots"/> is absent, this is the single served root (default <c>./artifacts</c>). Override with env <c>Downloads__ArtifactRoot</c>.</summary>
    public string ArtifactRoot { get; set; } = "./artifacts";

    /// <summary>
    /// JSONL telemetry path. Override with <c>Downloads__DatabasePath</c> in deployment.
    /// Prefer mounting a directory separate from <see cref="ArtifactRoot"/> so large static blobs do not share it (size, scans, backup).
    /// </summary>
    public string DatabasePath { get; set; } = "./data/downloads.mishima";

    public bool AnalysisEnabled { get; set; }

    /// <summary>Protect analysis endpoints with API key header. Recommended for production.</summary>
    public bool AnalysisRequireAuth { get; set; } = true;

    /// <summary>
    /// This is the per-client limit on list requests per minute.
    /// </summary>
    public int ListRequestsPerMinute { get; set; } = 120;

    /// <summary>Empty-result list hits within the window before ban.</summary>
    public int EmptyListHitsBeforeBan { get; set; } = 80;

    /// <summary>
    /// Length of the sliding window in which EmptyListHitsBeforeBan is counted.
    /// </summary>
    public int EmptyListHitsWindowMinutes { get; set; } = 15;

    /// <summary>HTTP 404 downloads from the same client IP.</summary>
    public int NotFoundHitsBeforeBan { get; set; } = 150;

    /// <summary>
    /// Length of the sliding window in which NotFoundHitsBeforeBan is counted.
    /// </summary>
    public int NotFoundHitsWindowMinutes { get; set; } = 15;

    /// <summary>
    /// InsertBanAsync raises any duration below 24 hours to 24, so smaller values have no effect
    /// there.
    /// </summary>
    public int BanDurationHours { get; set; } = 24;

    public string[]? AnalysisApiKeys { get; set; }

    /// <summary>
    /// This is the shortest search text allowed for list queries.
    /// </summary>
    public int ListMinQueryLength { get; set; } = 5;

    /// <summary>When non-null, ASP.NET Core <c>UseForwardedHeaders</c> trusts these CIDR prefixes (e.g. your load balancer).</summary>
    public string[]? TrustedProxyNetworks { get; set; }

    /// <summary>
    /// Optional MaxMind MMDB path used by <see cref="MaxMindGeoIpLookup"/> when wired.
    /// </summary>
    public string? GeoLite2CountryDatabasePath { get; set; }

    /// <summary>Interval for rescanning the artifact roots; zero or less disables the periodic refresh.</summary>
    public int CatalogRefreshIntervalMinutes { get; set; }

    /// <summary>
    /// Together with the two circuit settings below, this bounds GeoIP lookups: a timeout for each
    /// call, a count of failures before the circuit opens, and how long it stays open.
    /// </summary>
    public int GeoIpLookupTimeoutSeconds { get; set; } = 8;

    public int GeoIpCircuitFailureThreshold { get; set; } = 5;

    public int GeoIpCircuitOpenSeconds { get; set; } = 120;
}
