/*
 * Builds and runs the downloads web host. It binds DownloadsOptions and registers the database,
 * catalog, telemetry and both abuse trackers as singletons. The geo-IP lookup is picked by whether
 * the configured database file exists, and the list endpoint gets a per-IP token-bucket limiter.
 * Outside the Test environment it also adds catalog refresh and two repeating Quartz jobs.
 * Requests pass forwarded-header handling, rate limiting and the ban gate before reaching the
 * endpoints. Empty listings and download misses feed the trackers, and those can insert bans that
 * the gate then enforces.
 */
using System.Globalization;
using MishimaDocs;
using MishimaDocs.IO;
using VelteLio.Host;
using VelteLio.Host.Jobs;
using Quartz;
using System.Threading.RateLimiting;

await RunDownloadsApplicationAsync(args).ConfigureAwait(false);

public partial class Program
{
    private static async Task RunDownloadsApplicationAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.ConfigureKestrelForDownloads(builder.Configuration);

        _ = builder.Services.Configure<DownloadsOptions>(
            builder.Configuration.GetSection(DownloadsOptions.SectionName));

        // The database path is resolved against the content root, and its directory is created
        // first, so a relative DatabasePath works and the file can be created on first start.
        _ = builder.Services.AddSingleton<IMishimaDatabase>(static sp =>
        {
            DownloadsOptions o = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<DownloadsOptions>>().Value;
            Microsoft.Extensions.Hosting.IHostEnvironment env = sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>();
            string full = Path.GetFullPath(Path.Combine(env.ContentRootPath, o.DatabasePath));
            string? dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return MishimaDatabaseFactory.OpenOrCreate(
                new MishimaOpenOptions
                {
                    DatabaseFilePath = full,
                    CreateIfNotExists = true,
                },
                new PhysicalFileAccess());
        });

        _ = builder.Services.AddSingleton<DownloadsTelemetryService>();
        _ = builder.Services.AddSingleton<FileCatalogService>();
        _ = builder.Services.AddSingleton<EmptyListAbuseTracker>();
        _ = builder.Services.AddSingleton<DownloadNotFoundAbuseTracker>();

        // Options are bound by hand because the geo lookup has to be chosen while services are
        // still being registered, before any IOptions instance can be resolved.
        DownloadsOptions geoPickOpts = new();
        builder.Configuration.GetSection(DownloadsOptions.SectionName).Bind(geoPickOpts);
        string? geoPath = geoPickOpts.GeoLite2CountryDatabasePath;
        string geoFull = string.IsNullOrWhiteSpace(geoPath)
            ? string.Empty
            : Path.GetFullPath(Path.Combine(builder.Environment.ContentRootPath, geoPath));

        // When the path is empty or the file is missing, the stub is registered; the warning after
        // Build reports the missing-file case.
        if (!string.IsNullOrEmpty(geoFull) && File.Exists(geoFull))
        {
            _ = builder.Services.AddSingleton(_ => new MaxMindGeoIpLookup(geoFull));

            // Both branches wrap their lookup in ResilientGeoIpLookup, so IGeoIpLookup consumers
            // get the same wrapper either way.
            _ = builder.Services.AddSingleton<IGeoIpLookup>(sp => new ResilientGeoIpLookup(
                sp.GetRequiredService<MaxMindGeoIpLookup>(),
                sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<DownloadsOptions>>()));
        }
        else
        {
            _ = builder.Services.AddSingleton<StubGeoIpLookup>();
            _ = builder.Services.AddSingleton<IGeoIpLookup>(sp => new ResilientGeoIpLookup(
                sp.GetRequiredService<StubGeoIpLookup>(),
                sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<DownloadsOptions>>()));
        }

        _ = builder.Services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = 429;
            // Retry-After is taken from the lease metadata when present, rounded up to whole
            // seconds and at least 1; for example, 12.3 s becomes 13. Without metadata it is 60.
            options.OnRejected = static async (context, token) =>
            {
                context.HttpContext.Response.ContentType = "application/json; charset=utf-8";
                int retryAfterSeconds = 60;
                if (context.Lease.TryGetMetadata(MetadataName.RetryAfter, out TimeSpan retryAfter))
                {
                    retryAfterSeconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
                }

                context.HttpContext.Response.Headers.RetryAfter = retryAfterSeconds.ToString(NumberFormatInfo.InvariantInfo);
                await context.HttpContext.Response
                    .WriteAsJsonAsync(new { error = "rate_limit_exceeded", retryAfterSec = retryAfterSeconds }, token)
                    .ConfigureAwait(false);
            };

            // Each client IP gets its own bucket of ListRequestsPerMinute tokens, refilled in full
            // once a minute. A value of 0 or less becomes 1. QueueLimit 0 rejects surplus requests
            // at once instead of queueing them.
            options.AddPolicy("list", context =>
            {
                DownloadsOptions o = context.RequestServices
                    .GetRequiredService<Microsoft.Extensions.Options.IOptions<DownloadsOptions>>()
                    .Value;
                int perMinute = Math.Max(1, o.ListRequestsPerMinute);
                string client = ClientIpResolver.GetClientIp(context);
                return RateLimitPartition.GetTokenBucketLimiter(
                    partitionKey: client,
                    factory: _ => new TokenBucketRateLimiterOptions
                    {
                        TokenLimit = perMinute,
                        TokensPerPeriod = perMinute,
                        ReplenishmentPeriod = TimeSpan.FromMinutes(1),
                        AutoReplenishment = true,
                        QueueLimit = 0,
                    });
            });
        });

        // In the Test environment neither the background catalog refresh nor the Quartz jobs are
        // registered.
        if (!builder.Environment.IsEnvironment("Test"))
        {
            DownloadsOptions refreshOpt = new();
            builder.Configuration.GetSection(DownloadsOptions.SectionName).Bind(refreshOpt);
            // An interval of zero or less disables background refresh; the catalog is still loaded
            // once at startup below.
            if (refreshOpt.CatalogRefreshIntervalMinutes > 0)
            {
                _ = builder.Services.AddHostedService<FileCatalogRefreshBackgroundService>();
            }

            _ = builder.Services.AddQuartz(q =>
            {
                JobKey geoKey = new JobKey(nameof(GeoIpResolutionJob));
                _ = q.AddJob<GeoIpResolutionJob>(j => j.WithIdentity(geoKey));
                // Geo-IP resolution repeats every 2 minutes and the ban sweep every 10, both
                // starting at once.
                _ = q.AddTrigger(t => t
                    .ForJob(geoKey)
                    .WithSimpleSchedule(s => s.WithIntervalInMinutes(2).RepeatForever())
                    .StartNow());

                JobKey banKey = new JobKey(nameof(BanSweepJob));
                _ = q.AddJob<BanSweepJob>(j => j.WithIdentity(banKey));
                _ = q.AddTrigger(t => t
                    .ForJob(banKey)
                    .WithSimpleSchedule(s => s.WithIntervalInMinutes(10).RepeatForever())
                    .StartNow());
            });

            // Shutdown waits for running jobs to complete.
            _ = builder.Services.AddQuartzHostedService(o => o.WaitForJobsToComplete = true);
        }

        WebApplication app = builder.Build();
        DownloadsOptions opts = app.Services
            .GetRequiredService<Microsoft.Extensions.Options.IOptions<DownloadsOptions>>().Value;

        // Repeats the existence check made during registration, this time only to log why the stub
        // is in use.
        if (!string.IsNullOrWhiteSpace(opts.GeoLite2CountryDatabasePath))
        {
            string full = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, opts.GeoLite2CountryDatabasePath));
            if (!File.Exists(full))
            {
                app.Logger.LogWarning(
                    "Downloads:GeoLite2CountryDatabasePath is set to '{Configured}' (resolved '{Resolved}') but the file is missing; geo resolution uses the stub.",
                    opts.GeoLite2CountryDatabasePath,
                    full);
            }
        }

        // Forwarded headers are handled first, so the rate limiter and the ban gate both see the
        // resolved client IP. Rate limiting runs before the ban check, so a banned client on the
        // list endpoint still uses up tokens.
        app.UseForwardedHeaders(ForwardedHeadersSetup.Create(opts));
        app.UseRateLimiter();
        app.UseBanGate();
        // Checked once at startup, before the catalog is first loaded.
        DownloadPathSecurity.EnsureArtifactAndDatabaseDirectoriesSeparated(app.Environment, opts);

        FileCatalogService catalog = app.Services.GetRequiredService<FileCatalogService>();
        // The catalog is loaded synchronously before serving, so requests have an index even when
        // no background refresh runs.
        catalog.Refresh();

        _ = app.MapGet(
            "/health",
            static () => Results.Ok(new { status = "ok", service = "VelteLio" }));

        _ = app.MapGet(
                "/v1/internal/metrics",
                static (
                    HttpContext ctx,
                    Microsoft.Extensions.Options.IOptions<DownloadsOptions> o,
                    FileCatalogService catalog) =>
                {
                    DownloadsOptions opt = o.Value;
                    // A 401 is returned when analysis is disabled, and also when auth is required
                    // but no keys are configured or none match. When auth is not required, the
                    // endpoint answers anyone.
                    if (!opt.AnalysisEnabled)
                    {
                        return Results.Unauthorized();
                    }

                    if (opt.AnalysisRequireAuth)
                    {
                        // A missing key list is treated as empty, which always leads to 401.
                        string[] keys = opt.AnalysisApiKeys ?? [];
                        if (keys.Length == 0
                            || !AnalysisApiKeyAuth.TryValidate(ctx.Request, keys))
                        {
                            return Results.Unauthorized();
                        }
                    }

                    return Results.Json(new { stub = true, catalogFilesInIndex = catalog.CatalogEntryCount });
                })
            .WithName("AnalysisStub");

        _ = app.MapGet(
                "/v1/files",
                async (
                    HttpContext ctx,
                    string? q,
                    FileCatalogService cat,
                    DownloadsTelemetryService tele,
                    EmptyListAbuseTracker abuse,
                    Microsoft.Extensions.Options.IOptions<DownloadsOptions> o,
                    CancellationToken ct) =>
                {
                    DownloadsOptions opt = o.Value;
                    // A missing query counts as empty, and whitespace is trimmed before the length
                    // check, so " ab " has length 2.
                    string trimmed = (q ?? string.Empty).Trim();
                    if (trimmed.Length < opt.ListMinQueryLength)
                    {
                        return Results.BadRequest(new
                        {
                            error = "query_too_short",
                            minLength = opt.ListMinQueryLength,
                        });
                    }

                    string ip = ClientIpResolver.GetClientIp(ctx);
                    // The current Activity id is used when one exists; otherwise a dash-free GUID
                    // is used.
                    string requestId = System.Diagnostics.Activity.Current?.Id
                                        ?? Guid.NewGuid().ToString("N");
                    // 500 is passed as the limit to the catalog search; the reported count is the
                    // size of the returned list.
                    IReadOnlyList<string> keys = cat.ListKeysContaining(trimmed, 500);
                    // Every query that passes the length check is recorded, whether or not it
                    // matched.
                    await tele.RecordListQueryAsync(ip, trimmed, keys.Count, requestId, ct)
                        .ConfigureAwait(false);

                    // Only empty results count toward the enumeration ban; short-circuiting keeps
                    // non-empty results out of the tracker.
                    if (keys.Count == 0 && abuse.TryRegisterEmptyHit(ip, opt))
                    {
                        // A ban lasts at least 24 hours: BanDurationHours 6 gives 24 hours, and 48
                        // gives 48.
                        TimeSpan banDuration = TimeSpan.FromHours(Math.Max(24, opt.BanDurationHours));
                        await tele.InsertBanAsync(
                                ip,
                                BanReasonCodes.EmptyListEnumeration,
                                new { window_min = opt.EmptyListHitsWindowMinutes },
                                banDuration,
                                ct)
                            .ConfigureAwait(false);
                    }

                    // The response is sent normally even when a ban was just inserted; the ban
                    // gate applies it from the next request.
                    return Results.Json(new
                    {
                        query = trimmed,
                        count = keys.Count,
                        keys,
                    });
                })
            .RequireRateLimiting("list");

        _ = app.MapGet(
            "/v1/files/{fileKey}",
            async (
                HttpContext ctx,
                string fileKey,
                FileCatalogService cat,
                DownloadsTelemetryService tele,
                DownloadNotFoundAbuseTracker notFoundAbuse,
                Microsoft.Extensions.Options.IOptions<DownloadsOptions> o,
                CancellationToken ct) =>
            {
                // A null path means there is nothing to serve, and the request takes the not-found
                // branch.
                string? path = cat.TryResolveFile(fileKey);
                if (path is null)
                {
                    DownloadsOptions opt = o.Value;
                    string ip404 = ClientIpResolver.GetClientIp(ctx);
                    // Every miss is recorded with the raw key as requested.
                    await tele.RecordDownload404SignalAsync(ip404, fileKey, ct).ConfigureAwait(false);
                    // The per-file counter is only bumped when the key maps to a catalog entry.
                    string? cataloged = cat.TryResolveCatalogKeyForNotFoundCounter(fileKey);
                    if (cataloged is not null)
                    {
                        await tele.RecordPerFileNotFoundAsync(cataloged, ct).ConfigureAwait(false);
                    }

                    // Unlike the list endpoint, every download miss counts toward a ban.
                    if (notFoundAbuse.TryRegisterNotFoundHit(ip404, opt))
                    {
                        TimeSpan banDuration404 = TimeSpan.FromHours(Math.Max(24, opt.BanDurationHours));
                        await tele.InsertBanAsync(
                                ip404,
                                BanReasonCodes.DownloadNotFoundEnumeration,
                                new { window_min = opt.NotFoundHitsWindowMinutes },
                                banDuration404,
                                ct)
                            .ConfigureAwait(false);
                    }

                    // The 404 is sent with an empty body.
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                FileInfo info = new FileInfo(path);
                ctx.Response.ContentType = "application/octet-stream";
                // The file name is percent-encoded before it is quoted; for example, my file.zip
                // is sent as my%20file.zip.
                ctx.Response.Headers.ContentDisposition =
                    "attachment; filename=\"" + Uri.EscapeDataString(info.Name) + "\"";
                // Content-Length is taken from the file size when the request is handled.
                ctx.Response.ContentLength = info.Length;

                try
                {
                    // The flag separates a cancellation during the send (ClientAborted) from one
                    // raised after the send completed (NearlyDone).
                    bool sendFinished = false;
                    try
                    {
                        await ctx.Response.SendFileAsync(path, ct).ConfigureAwait(false);
                        sendFinished = true;
                        await ctx.Response.Body.FlushAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Outcomes are recorded with CancellationToken.None, so the write still
                        // runs when the request token is already cancelled.
                        await tele.RecordDownloadOutcomeAsync(
                            fileKey,
                            sendFinished ? DownloadOutcome.NearlyDone : DownloadOutcome.ClientAborted,
                            CancellationToken.None).ConfigureAwait(false);
                        // The cancellation is rethrown to the outer handler, which passes it on
                        // without recording a second outcome.
                        throw;
                    }

                    // The send can finish while the client has already gone; that is recorded as
                    // nearly done, not completed.
                    DownloadOutcome outcome = ctx.RequestAborted.IsCancellationRequested
                        ? DownloadOutcome.NearlyDone
                        : DownloadOutcome.Completed;
                    await tele.RecordDownloadOutcomeAsync(fileKey, outcome, CancellationToken.None).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown here, so the general handler below does not record
                    // another outcome for it.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other fault is mapped to an outcome by the classifier, recorded, and
                    // rethrown.
                    DownloadOutcome outcome = DownloadTransferOutcomeClassifier.ClassifyTransferFault(ex);
                    await tele.RecordDownloadOutcomeAsync(fileKey, outcome, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
            });

        // Runs the host until shutdown.
        await app.RunAsync().ConfigureAwait(false);
    }
}
