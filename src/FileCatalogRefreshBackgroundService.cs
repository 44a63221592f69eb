/*
 * Rebuilds the file catalogue in the background at a fixed period taken from
 * CatalogRefreshIntervalMinutes. The constructor rejects non-positive intervals. The loop waits
 * one full period, calls Refresh, and logs the entry count. A failed refresh is logged and the
 * loop keeps going, and cancellation during the wait ends it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelteLio.Host;

/// <summary>
/// Re-scans every disk root at a fixed interval so new blobs appear without symlink tricks or process restarts.
/// Runs only when <see cref="DownloadsOptions.CatalogRefreshIntervalMinutes"/> is positive (opt-in; default off).
/// </summary>
public sealed class FileCatalogRefreshBackgroundService : BackgroundService
{
    private readonly FileCatalogService _catalog;
    private readonly ILogger<FileCatalogRefreshBackgroundService> _logger;
    private readonly TimeSpan _period;

    public FileCatalogRefreshBackgroundService(
        FileCatalogService catalog,
        IOptions<DownloadsOptions> options,
        ILogger<FileCatalogRefreshBackgroundService> logger)
    {
        _catalog = catalog;
        _logger = logger;
        var minutes = options.Value.CatalogRefreshIntervalMinutes;
        if (minutes <= 0)
        {
            // Construction fails outright for a zero or negative interval, so the service must
            // only be registered when the interval is positive.
            throw new InvalidOperationException(
                $"{nameof(FileCatalogRefreshBackgroundService)} requires {nameof(DownloadsOptions.CatalogRefreshIntervalMinutes)} > 0.");
        }

        _period = TimeSpan.FromMinutes(minutes);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Waiting comes first, so no refresh happens at startup from this loop; the first
                // one runs one period after start.
                await Task.Delay(_period, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            try
            {
                _catalog.Refresh();
                _logger.LogInformation("File catalog refreshed ({Count} entries).", _catalog.CatalogEntryCount);
            }
            catch (Exception ex)
            {
                // Swallowing the error keeps the service alive. Refresh swaps in its new index
                // only after a full scan, so the previous catalogue stays in use.
                _logger.LogError(ex, "File catalog refresh failed.");
            }
        }
    }
}
