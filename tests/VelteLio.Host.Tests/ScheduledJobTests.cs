/*
 * Both tests share the host of one ProductionApp fixture, so documents written by one test are
 * still in the store when the other runs. Each test starts its job by passing the job's class name
 * as the job key, then polls the store, because triggering only schedules the job and returns
 * before it has run.
 */
using System.Text.Json;
using Quartz;
using VelteLio.Host.Jobs;

namespace VelteLio.Host.Tests;

/// <summary>
/// The Quartz jobs run only outside "Test": one host in "Production" serves both tests, which
/// trigger their job by key. Quartz 3 keeps its logger in a static, so a second Quartz host in the
/// same process would log through the first one's disposed logger factory.
/// </summary>
public sealed class ScheduledJobTests(ScheduledJobTests.ProductionApp fixture) : IClassFixture<ScheduledJobTests.ProductionApp>
{
    public sealed class ProductionApp : IDisposable
    {
        /// <summary>
        /// The GeoLite2 path makes the GeoIP job use the real MaxMind file, and "Production" is the
        /// environment in which the jobs are scheduled.
        /// </summary>
        internal TestApp App { get; } = new(new() { ["Downloads:GeoLite2CountryDatabasePath"] = TestApp.GeoLite2Country }, "Production");

        public void Dispose() => App.Dispose();
    }

    [Fact]
    public async Task GeoIp_job_resolves_a_pending_public_ip_through_the_GeoLite2_file()
    {
        TestApp app = fixture.App;
        // A search from a public address leaves a pending ip_geo record for the job to resolve.
        _ = await app.GetAsync("/v1/files?q=query", "8.8.8.8");

        await TriggerAsync(app, nameof(GeoIpResolutionJob));
        await WaitForAsync(() => app.Docs("ip_geo").Any(d => !d.GetProperty("pending").GetBoolean()));
        JsonElement geo = Assert.Single(app.Docs("ip_geo"));
        Assert.Equal("US", geo.GetProperty("countryIso").GetString());
        Assert.Equal("maxmind_mmdb", geo.GetProperty("geoSource").GetString());

        // Without a configured file the program's stub answers.
        using var stubbed = new TestApp();
        // A fresh TestApp sets no GeoLite2 path, and in that case the lookup answers ("ZZ",
        // "stub").
        Assert.Equal(("ZZ", "stub"), await stubbed.Get<IGeoIpLookup>().TryResolveCountryAsync("8.8.8.8", default));
    }

    [Fact]
    public async Task Ban_sweep_job_deletes_expired_bans_and_keeps_live_ones()
    {
        TestApp app = fixture.App;
        DownloadsTelemetryService telemetry = app.Get<DownloadsTelemetryService>();
        await telemetry.InsertBanAsync("198.51.100.1", "test", new { }, TimeSpan.FromHours(24), default);
        await telemetry.InsertBanAsync(TestApp.ClientIp, "test", new { }, TimeSpan.FromHours(24), default);
        var bans = app.Collection("bans");
        // The two bans get ids from the store, so the one for ClientIp is found by reading each
        // document's clientIp.
        string expiredId = bans.EnumerateDocumentIds().Single(id => bans.TryGetById(id)!.Value.GetProperty("clientIp").GetString() == TestApp.ClientIp);
        // Rewrites that ban with an expiry a minute in the past, so the sweep finds it expired
        // while the other ban still has 24 hours left.
        await bans.ReplaceAsync(
            expiredId,
            JsonSerializer.SerializeToElement(new { clientIp = TestApp.ClientIp, expiresUtc = DateTime.UtcNow.AddMinutes(-1) }),
            default);

        await TriggerAsync(app, nameof(BanSweepJob));
        await WaitForAsync(() => bans.TryGetById(expiredId) is null);
        Assert.Equal(200, (await app.GetAsync("/health")).Response.StatusCode);
        Assert.Equal(403, (await app.GetAsync("/health", "198.51.100.1")).Response.StatusCode);
    }

    private static async Task TriggerAsync(TestApp app, string jobName)
    {
        IScheduler scheduler = await app.Get<ISchedulerFactory>().GetScheduler();
        await scheduler.TriggerJob(new JobKey(jobName));
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about ten seconds, then checks once more so a result
    /// written during the last wait still passes.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(done(), "The job did not write its result in time.");
    }
}
