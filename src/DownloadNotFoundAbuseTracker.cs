/*
 * Keeps a queue of hit times for each client IP. Each new hit is appended, hits older than the
 * window are dropped from the front, and the remaining count is compared with the ban threshold.
 */
using System.Collections.Concurrent;

namespace VelteLio.Host;

/// <summary>
/// Counts not-found download hits per client IP within a sliding time window.
/// </summary>
public sealed class DownloadNotFoundAbuseTracker
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<DateTime>> _hits = new(StringComparer.Ordinal);

    public bool TryRegisterNotFoundHit(string clientIp, DownloadsOptions options)
    {
        DateTime now = DateTime.UtcNow;
        ConcurrentQueue<DateTime> q = _hits.GetOrAdd(clientIp, _ => new ConcurrentQueue<DateTime>());
        q.Enqueue(now);
        while (q.TryPeek(out DateTime oldest))
        {
            if ((now - oldest).TotalMinutes <= options.NotFoundHitsWindowMinutes)
            {
                break;
            }

            _ = q.TryDequeue(out _);
        }

        // With a threshold of 10, the tenth hit inside the window returns true, and so does every
        // later hit while 10 or more remain.
        return q.Count >= options.NotFoundHitsBeforeBan;
    }
}
