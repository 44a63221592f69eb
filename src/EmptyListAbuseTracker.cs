using System.Collections.Concurrent;

namespace VelteLio.Host;

/// <summary>Evidence bucket for empty-result search abuse; hits are counted per client within a sliding time window.</summary>
public sealed class EmptyListAbuseTracker
{
    /// <summary>
    /// One queue is kept per client IP. Queues are never removed, so a client's entry stays even
    /// after its queue drains.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<DateTime>> _hits = new(StringComparer.Ordinal);

    /// <returns><c>true</c> when this empty-result hit crosses the configured threshold.</returns>
    public bool TryRegisterEmptyHit(string clientIp, DownloadsOptions options)
    {
        var now = DateTime.UtcNow;
        var q = _hits.GetOrAdd(clientIp, _ => new ConcurrentQueue<DateTime>());
        q.Enqueue(now);
        // Only timestamps older than the window are dropped. Because each client's hits are
        // enqueued in time order, checking the head is enough.
        while (q.TryPeek(out var head) && (now - head).TotalMinutes > options.EmptyListHitsWindowMinutes)
        {
            q.TryDequeue(out _);
        }

        // Returns true on this hit and on every later hit while the count stays at or above the
        // threshold, not only at the moment it is crossed.
        return q.Count >= options.EmptyListHitsBeforeBan;
    }
}
