/*
 * Quartz job passing each run's cancellation token to the telemetry service's expired-ban sweep;
 * DisallowConcurrentExecution stops overlapping runs.
 */
using Quartz;

namespace VelteLio.Host.Jobs;

[DisallowConcurrentExecution]
public sealed class BanSweepJob : IJob
{
    private readonly DownloadsTelemetryService _telemetry;

    public BanSweepJob(DownloadsTelemetryService telemetry)
    {
        _telemetry = telemetry;
    }

    public Task Execute(IJobExecutionContext context) => _telemetry.SweepExpiredBansAsync(context.CancellationToken);
}
