/*
 * Each test builds its own TestApp, so no store or artifact folder is shared between tests.
 * Settings shrink thresholds and limits to two hits, so a few requests are enough to reach a ban
 * or a 429. After each in-process GET, the test checks both the HTTP response and the documents
 * the request left in the store.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace VelteLio.Host.Tests;

/// <summary>One short test for each job the service answers over HTTP, in the "Test" environment.</summary>
public sealed class ServiceJobTests
{
    [Fact]
    public async Task Health_answers_ok()
    {
        using var app = new TestApp();
        HttpContext res = await app.GetAsync("/health");
        Assert.Equal(200, res.Response.StatusCode);
        Assert.Contains("\"status\":\"ok\"", TestApp.Body(res));
    }

    [Fact]
    public async Task Search_finds_a_case_insensitive_part_and_records_the_query()
    {
        using var app = new TestApp();
        // Written before the first request starts the host, and the search below is expected to
        // find it without a Refresh call.
        File.WriteAllText(Path.Combine(app.Artifacts, "Tool-1.2.3.zip"), "x");

        // The query " tool-1 " arrives with encoded spaces; it is expected back trimmed and
        // lower-cased as "tool-1", and it matches "Tool-1.2.3.zip" regardless of case.
        HttpContext res = await app.GetAsync("/v1/files?q=%20tool-1%20");
        Assert.Equal(200, res.Response.StatusCode);
        using JsonDocument body = JsonDocument.Parse(TestApp.Body(res));
        Assert.Equal("Tool-1.2.3.zip", body.RootElement.GetProperty("keys")[0].GetString());

        // One search is expected to leave one query event, one rollup with a hit count of 1 and
        // one ip_geo record for the client.
        JsonElement evt = Assert.Single(app.Docs("list_query_events"));
        Assert.Equal("tool-1", evt.GetProperty("normalizedQuery").GetString());
        Assert.Equal(1, Assert.Single(app.Docs("list_query_rollups")).GetProperty("hitCount").GetInt64());
        JsonElement geo = Assert.Single(app.Docs("ip_geo"));
        Assert.Equal(TestApp.ClientIp, geo.GetProperty("ip").GetString());
        // The record stays pending, because the GeoIP job runs only outside "Test".
        Assert.True(geo.GetProperty("pending").GetBoolean());

        // After trimming, "abcd" has four characters and is rejected with 400, while the
        // six-character "tool-1" above was accepted.
        HttpContext shortQuery = await app.GetAsync("/v1/files?q=%20abcd%20%20");
        Assert.Equal(400, shortQuery.Response.StatusCode);
        Assert.Contains("query_too_short", TestApp.Body(shortQuery));
    }

    [Fact]
    public async Task Download_sends_the_file_and_counts_it_completed()
    {
        using var app = new TestApp();
        File.WriteAllText(Path.Combine(app.Artifacts, "tool.zip"), "payload");

        HttpContext res = await app.GetAsync("/v1/files/tool.zip");
        Assert.Equal(200, res.Response.StatusCode);
        Assert.Equal("payload", TestApp.Body(res));
        Assert.StartsWith("attachment;", res.Response.Headers.ContentDisposition.ToString());
        // The download counter's id is the file name itself, and one full transfer sets its
        // completed count to 1.
        JsonElement counter = app.Collection("file_download_counters").TryGetById("tool.zip")!.Value;
        Assert.Equal(1, counter.GetProperty("completed").GetInt64());
    }

    [Fact]
    public async Task Missing_download_is_counted_attributed_and_bans_at_the_threshold()
    {
        // With NotFoundHitsBeforeBan at 2, the second 404 from the same client is the one that
        // bans it.
        using var app = new TestApp(new() { ["Downloads:NotFoundHitsBeforeBan"] = "2" });
        File.WriteAllText(Path.Combine(app.Artifacts, "tool-1.2.3.zip"), "x");

        // "tool-1.2" is not a file, but it is a prefix of tool-1.2.3.zip, so the miss is counted
        // against that file as well as in the client's 404 rollup.
        HttpContext res = await app.GetAsync("/v1/files/tool-1.2");
        Assert.Equal(404, res.Response.StatusCode);
        // A 404 answer here has an empty body.
        Assert.Equal(string.Empty, TestApp.Body(res));
        JsonElement perIp = Assert.Single(app.Docs("download_404_rollups"));
        Assert.Equal(1, perIp.GetProperty("notFoundCount").GetInt64());
        Assert.Equal(1, app.Collection("file_download_counters").TryGetById("tool-1.2.3.zip")!.Value.GetProperty("notFound").GetInt64());
        Assert.Empty(app.Docs("bans"));

        // This name matches no file and is attributed to none, yet it still counts toward the
        // client's threshold and brings on the ban.
        _ = await app.GetAsync("/v1/files/nothing-like-it");
        Assert.Equal("download_not_found_enumeration", Assert.Single(app.Docs("bans")).GetProperty("reasonCode").GetString());
        // Once banned, the client is refused with 403 even for a file that exists.
        Assert.Equal(403, (await app.GetAsync("/v1/files/tool-1.2.3.zip")).Response.StatusCode);
    }

    [Fact]
    public async Task Empty_searches_ban_the_client_and_the_ban_survives_a_restart()
    {
        // Shared by both hosts, so the restarted host gets the same threshold.
        var settings = new Dictionary<string, string?> { ["Downloads:EmptyListHitsBeforeBan"] = "2" };
        using var app = new TestApp(settings);
        Assert.Equal(200, (await app.GetAsync("/v1/files?q=absent")).Response.StatusCode);
        // A request in between that is not a search does not reset the count of empty searches.
        Assert.Equal(200, (await app.GetAsync("/health")).Response.StatusCode);
        _ = await app.GetAsync("/v1/files?q=absent");

        // Only the banned address is refused: /health still answers 200 for another client.
        Assert.Equal(403, (await app.GetAsync("/health")).Response.StatusCode);
        Assert.Equal(200, (await app.GetAsync("/health", "198.51.100.1")).Response.StatusCode);

        // Only the first host is stopped; the folder stays, because the restarted TestApp passes a
        // root and so does not own it, and the ban must come back from the same database file.
        app.Factory.Dispose();
        // Using declarations are disposed in reverse order, so restarted stops before app deletes
        // the shared folder.
        using var restarted = new TestApp(settings, root: app.Root);
        Assert.Equal(403, (await restarted.GetAsync("/health")).Response.StatusCode);
    }

    [Fact]
    public async Task List_requests_past_the_limit_answer_429()
    {
        using var app = new TestApp(new() { ["Downloads:ListRequestsPerMinute"] = "2" });
        _ = await app.GetAsync("/v1/files?q=query");
        _ = await app.GetAsync("/v1/files?q=query");

        HttpContext res = await app.GetAsync("/v1/files?q=query");
        Assert.Equal(429, res.Response.StatusCode);
        // Retry-After must hold a whole number of seconds, at least 1.
        Assert.True(int.Parse(res.Response.Headers.RetryAfter.ToString()) >= 1);
        Assert.Contains("rate_limit_exceeded", TestApp.Body(res));
        // Another address still gets 200, so the limit is counted per client address.
        Assert.Equal(200, (await app.GetAsync("/v1/files?q=query", "198.51.100.1")).Response.StatusCode);
    }

    [Fact]
    public async Task Internal_metrics_need_the_endpoint_enabled_and_a_right_key()
    {
        using (var disabled = new TestApp(new() { ["Downloads:AnalysisApiKeys:0"] = "k-1" }))
        {
            // The key is right, but AnalysisEnabled is unset, so the endpoint is still expected to
            // answer 401.
            Assert.Equal(401, (await disabled.GetAsync("/v1/internal/metrics", setup: r => r.Headers["X-Api-Key"] = "k-1")).Response.StatusCode);
        }

        using var app = new TestApp(new() { ["Downloads:AnalysisEnabled"] = "true", ["Downloads:AnalysisApiKeys:0"] = "k-1" });
        File.WriteAllText(Path.Combine(app.Artifacts, "a.zip"), "x");
        app.Get<FileCatalogService>().Refresh();
        // Sends no key at all, and the answer is 401.
        Assert.Equal(401, (await app.GetAsync("/v1/internal/metrics")).Response.StatusCode);
        Assert.Equal(401, (await app.GetAsync("/v1/internal/metrics", setup: r => r.Headers["X-Api-Key"] = "k-2")).Response.StatusCode);
        // X-Api-Key wins over a right Bearer token.
        Assert.Equal(401, (await app.GetAsync("/v1/internal/metrics", setup: r =>
        {
            r.Headers["X-Api-Key"] = "k-2";
            r.Headers.Authorization = "Bearer k-1";
        })).Response.StatusCode);

        HttpContext byHeader = await app.GetAsync("/v1/internal/metrics", setup: r => r.Headers["X-Api-Key"] = "k-1");
        // Counts a.zip, picked up by the Refresh above.
        Assert.Contains("\"catalogFilesInIndex\":1", TestApp.Body(byHeader));
        HttpContext byBearer = await app.GetAsync("/v1/internal/metrics", setup: r => r.Headers.Authorization = "Bearer k-1");
        // A Bearer token alone, with no X-Api-Key header, is accepted.
        Assert.Equal(200, byBearer.Response.StatusCode);
    }

    [Fact]
    public async Task Catalog_refresh_picks_up_files_and_keeps_the_index_on_a_clash()
    {
        // "{root}" in both roots is replaced by TestApp with its temporary folder.
        using var app = new TestApp(new()
        {
            ["Downloads:ArtifactRoots:0"] = "{root}/artifacts",
            ["Downloads:ArtifactRoots:1"] = "{root}/second",
        });
        string second = Path.Combine(app.Root, "second");
        FileCatalogService catalog = app.Get<FileCatalogService>();
        // The host started when the catalog was fetched, and both roots were empty at that point.
        Assert.Equal(0, catalog.CatalogEntryCount);

        File.WriteAllText(Path.Combine(app.Artifacts, "new.zip"), "x");
        File.WriteAllText(Path.Combine(second, ".hidden"), "x");
        catalog.Refresh();
        // Only new.zip is counted; the dot-file .hidden in the second root is left out.
        Assert.Equal(1, catalog.CatalogEntryCount);
        Assert.Equal(200, (await app.GetAsync("/v1/files/new.zip")).Response.StatusCode);

        File.WriteAllText(Path.Combine(second, "new.zip"), "y");
        // The same name in two roots is a clash, so Refresh throws.
        _ = Assert.Throws<InvalidOperationException>(catalog.Refresh);
        // After the failed Refresh, the earlier index is still in use and new.zip still resolves.
        Assert.NotNull(catalog.TryResolveFile("new.zip"));
    }

    [Fact]
    public void Start_stops_on_a_database_under_an_artifact_root_and_on_a_blank_root()
    {
        using var underRoot = new TestApp(new() { ["Downloads:DatabasePath"] = "{root}/artifacts/db.mishima" });
        // Start-up is lazy, so the configuration error surfaces only when Factory.Server is first
        // read.
        var ex = Assert.ThrowsAny<Exception>(() => underRoot.Factory.Server);
        Assert.Contains("must not be under a catalogued artifact root", ex.ToString());

        // A root of a single space counts as empty, and the error names the setting by its index.
        using var blank = new TestApp(new() { ["Downloads:ArtifactRoots:0"] = " " });
        ex = Assert.ThrowsAny<Exception>(() => blank.Factory.Server);
        Assert.Contains("Downloads:ArtifactRoots[0] is empty", ex.ToString());
    }
}
