/*
 * Quartz job that, on each non-overlapping run, has the telemetry service process a geo batch
 * through the injected lookup.
 */
using Quartz;

namespace VelteLio.Host.Jobs;

[DisallowConcurrentExecution]
public sealed class GeoIpResolutionJob : IJob
{
    private readonly DownloadsTelemetryService _telemetry;
    private readonly IGeoIpLookup _geo;

    public GeoIpResolutionJob(DownloadsTelemetryService telemetry, IGeoIpLookup geo)
    {
        _telemetry = telemetry;
        _geo = geo;
    }

    /// <summary>
    /// The value 200 is passed as the batch argument, and the run's token allows shutdown to cancel
    /// it.
    /// </summary>
    public Task Execute(IJobExecutionContext context) => _telemetry.ProcessGeoBatchAsync(_geo, 200, context.CancellationToken);
}
