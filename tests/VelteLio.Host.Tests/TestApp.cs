/*
 * Builds the real host through WebApplicationFactory over a fresh temporary folder, then offers
 * helpers to fetch services, read store collections and send in-process GETs. Settings and files
 * must be in place before first use, because the host starts lazily on the first read of
 * Factory.Server or Factory.Services and sees them then. Dispose stops the host first and deletes
 * the folder only when this instance created it.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MishimaDocs;

namespace VelteLio.Host.Tests;

/// <summary>
/// The real Program.cs over a temporary artifact folder and data file, in the "Test" environment
/// unless another is named. "{root}" in a setting stands for the temporary folder.
/// </summary>
internal sealed class TestApp : IDisposable
{
    internal const string ClientIp = "203.0.113.7";

    internal static readonly string GeoLite2Country = Path.Combine(AppContext.BaseDirectory, "geoip", "GeoLite2-Country.mmdb");

    private readonly bool _ownsRoot;

    /// <summary>
    /// A given root reuses an existing folder and its database file; that is how the restart test
    /// reopens a store.
    /// </summary>
    internal TestApp(Dictionary<string, string?>? settings = null, string environment = "Test", string? root = null)
    {
        _ownsRoot = root is null;
        Root = root ?? Path.Combine(Path.GetTempPath(), "veltelio-" + Guid.NewGuid().ToString("N"));
        Artifacts = Path.Combine(Root, "artifacts");
        _ = Directory.CreateDirectory(Artifacts);
        // Defaults come first, so any setting with the same key overrides them.
        var all = new Dictionary<string, string?>
        {
            ["Downloads:ArtifactRoot"] = Artifacts,
            ["Downloads:DatabasePath"] = Path.Combine(Root, "data", "downloads.mishima"),
        };
        foreach (var (key, value) in settings ?? [])
        {
            // Only values are rewritten; a null value stays null.
            all[key] = value?.Replace("{root}", Root);
        }

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            _ = b.UseEnvironment(environment);
            foreach (var (key, value) in all)
            {
                _ = b.UseSetting(key, value);
            }
        });
    }

    internal string Root { get; }

    internal string Artifacts { get; }

    internal WebApplicationFactory<Program> Factory { get; }

    internal T Get<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    internal IMishimaAsyncCollection Collection(string name) =>
        ((IMishimaAsyncDatabase)Get<IMishimaDatabase>()).GetAsyncCollection(name);

    internal JsonElement[] Docs(string collection)
    {
        var col = Collection(collection);
        // Ids come from a snapshot, and the ! assumes no document is deleted between the snapshot
        // and its read; the order is not fixed, so tests use Single or Any.
        return col.EnumerateDocumentIds().Select(id => col.TryGetById(id)!.Value).ToArray();
    }

    /// <summary>Sends a GET from the given client address; the response body is left readable.</summary>
    internal Task<HttpContext> GetAsync(string pathAndQuery, string ip = ClientIp, Action<HttpRequest>? setup = null) =>
        Factory.Server.SendAsync(ctx =>
        {
            ctx.Request.Method = HttpMethods.Get;
            // Splits only at the first '?', so a query that contains '?' stays whole.
            string[] parts = pathAndQuery.Split('?', 2);
            ctx.Request.Path = parts[0];
            ctx.Request.QueryString = parts.Length > 1 ? new QueryString("?" + parts[1]) : QueryString.Empty;
            // Bans and rate limits are counted per client address, so tests pass a second address
            // to act as another client.
            ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
            // Runs last, so it can add headers or override anything set above.
            setup?.Invoke(ctx.Request);
        });

    internal static string Body(HttpContext ctx) => new StreamReader(ctx.Response.Body).ReadToEnd();

    public void Dispose()
    {
        // The host is stopped before its folder is deleted.
        Factory.Dispose();
        if (_ownsRoot)
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
