/*
 * Wraps another lookup with a per-call timeout and a circuit breaker shared by all callers of this
 * instance. Timeouts and other exceptions increment a failure count. Once the count reaches the
 * threshold, calls during the open period return "ZZ" with source "circuit_open" without calling
 * the inner lookup. A success resets the count.
 */
using Microsoft.Extensions.Options;

namespace VelteLio.Host;

public sealed class ResilientGeoIpLookup : IGeoIpLookup
{
    private readonly IGeoIpLookup _inner;
    private readonly DownloadsOptions _options;
    private int _consecutiveFailures;
    private long _circuitOpenUntilUtcTicks;

    public ResilientGeoIpLookup(IGeoIpLookup inner, IOptions<DownloadsOptions> options)
    {
        _inner = inner;
        _options = options.Value;
    }

    public async Task<(string countryIso2, string source)> TryResolveCountryAsync(string ip, CancellationToken cancellationToken)
    {
        // Volatile.Read lets concurrent callers see the latest open-until time; the initial value
        // of zero never blocks a call.
        if (DateTime.UtcNow.Ticks < Volatile.Read(ref _circuitOpenUntilUtcTicks))
        {
            return ("ZZ", "circuit_open");
        }

        // Configured seconds are clamped; for example, 0 becomes 1 and 300 becomes 120.
        var timeout = Math.Clamp(_options.GeoIpLookupTimeoutSeconds, 1, 120);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linked.CancelAfter(TimeSpan.FromSeconds(timeout));
        try
        {
            var result = await _inner.TryResolveCountryAsync(ip, linked.Token).ConfigureAwait(false);
            Interlocked.Exchange(ref _consecutiveFailures, 0);
            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This branch is reached only when the linked timer fired while the caller's token was
            // not cancelled, so it counts as a timeout.
            NoteFailure();
            return ("ZZ", "timeout");
        }
        // The caller's own cancellation is not a lookup failure: it goes back to the caller uncounted.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            NoteFailure();
            return ("ZZ", "lookup_error");
        }
    }

    private void NoteFailure()
    {
        var n = Interlocked.Increment(ref _consecutiveFailures);
        // A threshold of zero or below acts as 1, so a single failure opens the circuit.
        var threshold = Math.Max(1, _options.GeoIpCircuitFailureThreshold);
        if (n < threshold)
        {
            return;
        }

        // The open period lasts at least 10 seconds; for example, a setting of 3 gives 10.
        var openSeconds = Math.Max(10, _options.GeoIpCircuitOpenSeconds);
        Volatile.Write(ref _circuitOpenUntilUtcTicks, DateTime.UtcNow.AddSeconds(openSeconds).Ticks);
        // Because the count is reset here, a full threshold of new failures is needed to reopen
        // the circuit after it closes.
        Interlocked.Exchange(ref _consecutiveFailures, 0);
    }
}
