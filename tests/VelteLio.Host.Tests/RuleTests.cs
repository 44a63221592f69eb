/*
 * Checks single rules the jobs rest on, each against one service rather than through HTTP. The
 * catalog test builds a TestApp, writes files and refreshes the catalog before asking it to
 * attribute missing names. The two ResilientGeoIpLookup tests wrap HangingLookup, which never
 * answers, so only the timeout, the caller's token and the failure count decide what comes back.
 * The remaining tests call the MaxMind lookup, the fault classifier and the telemetry service
 * directly with fixed inputs.
 */
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace VelteLio.Host.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests
{
    [Fact]
    public void NotFound_attribution_takes_the_longest_match_either_way_with_an_ordinal_tie_break()
    {
        using var app = new TestApp();
        // Two names share the prefix "tool-1.2" with different lengths, and two have equal length
        // and differ only in case, so both the longest-match rule and the tie-break get exercised.
        foreach (string name in new[] { "tool-1.2.zip", "tool-1.2.3.zip", "TOOL-9.zip", "tool-9.zip" })
        {
            File.WriteAllText(Path.Combine(app.Artifacts, name), "x");
        }

        FileCatalogService catalog = app.Get<FileCatalogService>();
        catalog.Refresh();
        // "TOOL-1.2" matches both tool-1.2.zip and tool-1.2.3.zip case-insensitively; the longer
        // key, tool-1.2.3.zip, is expected.
        Assert.Equal("tool-1.2.3.zip", catalog.TryResolveCatalogKeyForNotFoundCounter("TOOL-1.2"));
        // "Either way": here the key is a prefix of the longer query rather than the query a
        // prefix of the key.
        Assert.Equal("tool-1.2.3.zip", catalog.TryResolveCatalogKeyForNotFoundCounter("tool-1.2.3.zip.bak"));
        // TOOL-9.zip and tool-9.zip are the same length, and ordinally 'T' (0x54) sorts before 't'
        // (0x74), so the upper-case key wins.
        Assert.Equal("TOOL-9.zip", catalog.TryResolveCatalogKeyForNotFoundCounter("tool-9"));
        // A slash is not treated as the dot in "tool-1.2", so nothing matches and the answer is
        // null.
        Assert.Null(catalog.TryResolveCatalogKeyForNotFoundCounter("tool-1/2"));
        Assert.Null(catalog.TryResolveCatalogKeyForNotFoundCounter("nothing"));
    }

    [Fact]
    public async Task Resilient_lookup_answers_timeout_then_opens_the_circuit_without_calling_the_inner_lookup()
    {
        var inner = new HangingLookup();
        // With a 1 second timeout and a threshold of 2, the first two calls each wait about a
        // second and count as failures.
        var lookup = new ResilientGeoIpLookup(inner, Options.Create(new DownloadsOptions
        {
            GeoIpLookupTimeoutSeconds = 1,
            GeoIpCircuitFailureThreshold = 2,
        }));

        Assert.Equal(("ZZ", "timeout"), await lookup.TryResolveCountryAsync("8.8.8.8", default));
        Assert.Equal(("ZZ", "timeout"), await lookup.TryResolveCountryAsync("8.8.8.8", default));
        Assert.Equal(("ZZ", "circuit_open"), await lookup.TryResolveCountryAsync("8.8.8.8", default));
        // Two calls, not three, prove the open circuit answered without reaching the inner lookup.
        Assert.Equal(2, inner.Calls);
    }

    [Fact]
    public async Task Resilient_lookup_hands_the_callers_cancellation_back_without_counting_a_failure()
    {
        var lookup = new ResilientGeoIpLookup(new HangingLookup(), Options.Create(new DownloadsOptions
        {
            GeoIpLookupTimeoutSeconds = 1,
            GeoIpCircuitFailureThreshold = 1,
        }));

        // The caller's 50 ms token fires well before the 1 second lookup timeout, so the
        // cancellation is the caller's own.
        using var caller = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));
        _ = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => lookup.TryResolveCountryAsync("8.8.8.8", caller.Token));
        // With a threshold of 1, a counted failure would make this call answer circuit_open;
        // getting timeout shows the cancelled call was not counted.
        Assert.Equal(("ZZ", "timeout"), await lookup.TryResolveCountryAsync("8.8.8.8", default));
    }

    [Theory]
    [InlineData("10.1.2.3", "reserved")]
    [InlineData("fd12::1", "reserved")]
    [InlineData("not-an-ip", "invalid_ip")]
    public async Task MaxMind_lookup_answers_reserved_and_invalid_addresses_with_ZZ(string ip, string source)
    {
        using var lookup = new MaxMindGeoIpLookup(TestApp.GeoLite2Country);
        Assert.Equal(("ZZ", source), await lookup.TryResolveCountryAsync(ip, default));
    }

    [Fact]
    public void Transfer_fault_is_partial_only_for_a_nested_reset_socket()
    {
        // The ConnectionReset SocketException sits two InnerException levels down; a plain
        // IOException with no socket cause is expected to be a server error instead.
        var nested = new InvalidOperationException("write failed", new IOException("io", new SocketException((int)SocketError.ConnectionReset)));
        Assert.Equal(DownloadOutcome.PartialTransfer, DownloadTransferOutcomeClassifier.ClassifyTransferFault(nested));
        Assert.Equal(DownloadOutcome.ServerError, DownloadTransferOutcomeClassifier.ClassifyTransferFault(new IOException("disk")));
    }

    [Fact]
    public async Task Bans_last_at_least_24_hours()
    {
        using var app = new TestApp();
        DownloadsTelemetryService telemetry = app.Get<DownloadsTelemetryService>();
        // Two hours are asked for, yet the stored ban is expected to span exactly 24 hours between
        // issuedUtc and expiresUtc.
        await telemetry.InsertBanAsync(TestApp.ClientIp, "test", new { }, TimeSpan.FromHours(2), default);

        Assert.True(telemetry.TryIsBanned(TestApp.ClientIp, out JsonElement ban));
        TimeSpan length = ban.GetProperty("expiresUtc").GetDateTime() - ban.GetProperty("issuedUtc").GetDateTime();
        Assert.Equal(TimeSpan.FromHours(24), length);
    }

    private sealed class HangingLookup : IGeoIpLookup
    {
        internal int Calls { get; private set; }

        public async Task<(string countryIso2, string source)> TryResolveCountryAsync(string ip, CancellationToken cancellationToken)
        {
            Calls++;
            // Waits until the token is cancelled, so the return below is never reached and every
            // call ends in cancellation.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
            return ("US", "never");
        }
    }
}
