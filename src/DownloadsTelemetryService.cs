/*
 * Persists small JSON documents through an async MishimaDocs database: per-file download counters,
 * per-IP 404 rollups, list-query events with per-query rollups, bans, and pending geo records.
 * Each public write method takes the single-slot _writeGate and then does a read-modify-write:
 * TryGetById, compute the new values, then InsertAsync when the document is absent or ReplaceAsync
 * when it exists. The gate stops concurrent callers on this instance from both inserting or losing
 * an increment. TryIsBanned reads without the gate. List queries also seed a pending IpGeo
 * document, which ProcessGeoBatchAsync later fills through an IGeoIpLookup.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MishimaDocs;

namespace VelteLio.Host;

/// <summary>
/// Small JSON snapshots only (never whole MB/GB file bodies) used for admin visibility, rollups, and the JSONL delta log via <see cref="MishimaDocs.IMishimaAsyncCollection"/>.
/// </summary>
public sealed class DownloadsTelemetryService
{
    /// <summary>
    /// Cast from the injected IMishimaDatabase; it throws InvalidCastException if the instance does
    /// not also implement the async interface.
    /// </summary>
    private readonly IMishimaAsyncDatabase _db;
    /// <summary>
    /// One permit serializes all writes. SemaphoreSlim is not reentrant, so code running while the
    /// gate is held, such as UpsertIpGeoPendingAsync, must not wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// camelCase makes anonymous-object properties such as clientAborted serialize under the same
    /// names that ReadInt64 looks up.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public DownloadsTelemetryService(IMishimaDatabase database)
    {
        _db = (IMishimaAsyncDatabase)database;
        if (!_db.HasAsyncPersistence)
        {
            throw new InvalidOperationException(
                "VelteLio requires async-capable MishimaDocs open (PhysicalFileAccess with IAsyncFileAccessPort).");
        }
    }

    public async Task RecordDownloadOutcomeAsync(string fileKey, DownloadOutcome outcome, CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // the finally does not release a permit that was never taken.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var col = _db.GetAsyncCollection(DownloadsCollections.Counters);
            long completed = 0;
            long clientAborted = 0;
            long serverError = 0;
            long partialTransfer = 0;
            long nearlyDone = 0;
            long notFound = 0;

            // All six counters are read so that the replace keeps the ones not being incremented.
            // A missing document starts every counter at 0.
            var exists = col.TryGetById(fileKey);
            if (exists is { } ex)
            {
                completed = ReadInt64(ex, "completed");
                clientAborted = ReadInt64(ex, "clientAborted");
                serverError = ReadInt64(ex, "serverError");
                partialTransfer = ReadInt64(ex, "partialTransfer");
                nearlyDone = ReadInt64(ex, "nearlyDone");
                notFound = ReadInt64(ex, "notFound");
            }

            // Only these five outcomes are counted; notFound is carried through unchanged. Any
            // other value throws, and the finally still releases the gate.
            switch (outcome)
            {
                case DownloadOutcome.Completed:
                    completed++;
                    break;
                case DownloadOutcome.ClientAborted:
                    clientAborted++;
                    break;
                case DownloadOutcome.ServerError:
                    serverError++;
                    break;
                case DownloadOutcome.PartialTransfer:
                    partialTransfer++;
                    break;
                case DownloadOutcome.NearlyDone:
                    nearlyDone++;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null);
            }

            // For example, a stored document with completed 3 and outcome Completed is rewritten
            // with completed 4 and the other counters copied, and updatedUtc is overwritten on
            // every write.
            var payload = JsonSerializer.SerializeToElement(new
            {
                fileKey,
                completed,
                clientAborted,
                serverError,
                partialTransfer,
                nearlyDone,
                notFound,
                updatedUtc = DateTime.UtcNow
            }, _json);

            // Choosing insert or replace from the earlier read is only consistent because the gate
            // blocks any other writer between the read and the write.
            if (exists is null)
            {
                await col.InsertAsync(fileKey, payload, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await col.ReplaceAsync(fileKey, payload, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Uses the same counters document as RecordDownloadOutcomeAsync, keyed by the same file key,
    /// and increments only notFound.
    /// </summary>
    public async Task RecordPerFileNotFoundAsync(string attributedCatalogFileKey, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var col = _db.GetAsyncCollection(DownloadsCollections.Counters);
            long completed = 0;
            long clientAborted = 0;
            long serverError = 0;
            long partialTransfer = 0;
            long nearlyDone = 0;
            long notFound = 0;

            var exists = col.TryGetById(attributedCatalogFileKey);
            if (exists is { } ex)
            {
                completed = ReadInt64(ex, "completed");
                clientAborted = ReadInt64(ex, "clientAborted");
                serverError = ReadInt64(ex, "serverError");
                partialTransfer = ReadInt64(ex, "partialTransfer");
                nearlyDone = ReadInt64(ex, "nearlyDone");
                notFound = ReadInt64(ex, "notFound");
            }

            notFound++;
            var payload = JsonSerializer.SerializeToElement(new
            {
                fileKey = attributedCatalogFileKey,
                completed,
                clientAborted,
                serverError,
                partialTransfer,
                nearlyDone,
                notFound,
                updatedUtc = DateTime.UtcNow
            }, _json);

            if (exists is null)
            {
                await col.InsertAsync(attributedCatalogFileKey, payload, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await col.ReplaceAsync(attributedCatalogFileKey, payload, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task RecordDownload404SignalAsync(string clientIp, string lastAttemptedKey, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var ipDocId = IpDocumentId(clientIp);
            var col = _db.GetAsyncCollection(DownloadsCollections.Download404Rollups);
            var existing = col.TryGetById(ipDocId);
            long count = 0;
            if (existing is { } ex)
            {
                count = ReadInt64(ex, "notFoundCount");
            }

            count++;
            // The count only grows for the life of the document; nothing here resets it or applies
            // a time window.
            var payload = JsonSerializer.SerializeToElement(new
            {
                clientIp,
                notFoundCount = count,
                updatedUtc = DateTime.UtcNow,
                lastAttemptedKey = lastAttemptedKey ?? string.Empty
            }, _json);

            if (existing is null)
            {
                await col.InsertAsync(ipDocId, payload, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await col.ReplaceAsync(ipDocId, payload, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task RecordListQueryAsync(
        string clientIp,
        string normalizedQuery,
        int resultCount,
        string correlationId,
        CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var col = _db.GetAsyncCollection(DownloadsCollections.ListQueries);
            var evt = JsonSerializer.SerializeToElement(new
            {
                timestampUtc = DateTime.UtcNow,
                clientIp,
                normalizedQuery,
                resultCount,
                correlationId
            }, _json);
            // Each list query is appended as a new event without a caller-chosen id, and the
            // per-query rollup is updated afterwards.
            await col.InsertNewAsync(evt, cancellationToken).ConfigureAwait(false);

            // The id is the SHA-256 of IP, the U+001F separator, and the query, as 64 lowercase
            // hex characters. The separator keeps ("a","bc") distinct from ("ab","c").
            var rollupId = RollupId(clientIp, normalizedQuery);
            var roll = _db.GetAsyncCollection(DownloadsCollections.Rollups);
            long hits = 0;
            var prev = roll.TryGetById(rollupId);
            if (prev is { } pr)
            {
                hits = ReadInt64(pr, "hitCount");
            }

            hits++;
            var rpayload = JsonSerializer.SerializeToElement(new
            {
                clientIp,
                normalizedQuery,
                hitCount = hits,
                updatedUtc = DateTime.UtcNow
            }, _json);

            if (prev is null)
            {
                await roll.InsertAsync(rollupId, rpayload, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await roll.ReplaceAsync(rollupId, rpayload, cancellationToken).ConfigureAwait(false);
            }

            // Runs while the gate is still held, which is why UpsertIpGeoPendingAsync does not
            // acquire the gate itself.
            await UpsertIpGeoPendingAsync(clientIp, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// A read without the gate. It returns false when there is no document, when expiresUtc is
    /// missing, or when the expiry is at or before now; in the last two cases banDoc still holds
    /// the stale document. GetDateTime throws if expiresUtc is not a parsable date string.
    /// </summary>
    public bool TryIsBanned(string clientIp, out JsonElement banDoc)
    {
        var col = _db.GetAsyncCollection(DownloadsCollections.Bans);
        var docId = IpDocumentId(clientIp);
        var hit = col.TryGetById(docId);
        if (hit is not { } doc)
        {
            banDoc = default;
            return false;
        }

        banDoc = doc;
        if (!banDoc.TryGetProperty("expiresUtc", out var expE))
        {
            return false;
        }

        var expires = expE.GetDateTime();
        if (expires <= DateTime.UtcNow)
        {
            return false;
        }

        return true;
    }

    public async Task InsertBanAsync(string clientIp, string reasonCode, object evidence, TimeSpan banDuration, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // The duration is clamped to at least 24 hours: 2 hours becomes now+24h, while 48 hours
        // stays 48h. Both timestamps are taken before waiting on the gate.
        var expires = now.Add(banDuration < TimeSpan.FromHours(24) ? TimeSpan.FromHours(24) : banDuration);

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var col = _db.GetAsyncCollection(DownloadsCollections.Bans);
            var docId = IpDocumentId(clientIp);
            var payload = JsonSerializer.SerializeToElement(new
            {
                clientIp,
                reasonCode,
                issuedUtc = now,
                expiresUtc = expires,
                evidence
            }, _json);

            // Re-banning an IP replaces the whole document, resetting issuedUtc and expiresUtc, so
            // the new expiry takes effect.
            if (col.TryGetById(docId) is null)
            {
                await col.InsertAsync(docId, payload, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await col.ReplaceAsync(docId, payload, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task ProcessGeoBatchAsync(IGeoIpLookup lookup, int maxItems, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var geo = _db.GetAsyncCollection(DownloadsCollections.IpGeo);
            var processed = 0;
            // processed counts only documents actually resolved; skipped ids do not use up
            // maxItems, and maxItems of 0 or less resolves none. Lookups are awaited while the
            // gate is held, so every other telemetry write waits for the whole batch.
            foreach (var id in geo.EnumerateDocumentIds())
            {
                if (processed >= maxItems)
                {
                    break;
                }

                var raw = geo.TryGetById(id);
                if (raw is null)
                {
                    continue;
                }

                var doc = raw.Value;
                // Documents already resolved have pending false and are skipped. GetBoolean throws
                // if pending holds a non-boolean value.
                if (!doc.TryGetProperty("pending", out var pend) || !pend.GetBoolean())
                {
                    continue;
                }

                if (!doc.TryGetProperty("ip", out var ipE))
                {
                    continue;
                }

                var ip = ipE.GetString() ?? string.Empty;
                // The lookup's country and source pair is stored as returned, and pending false
                // keeps the document out of later batches.
                var (iso, src) = await lookup.TryResolveCountryAsync(ip, cancellationToken).ConfigureAwait(false);
                var next = JsonSerializer.SerializeToElement(new
                {
                    ip,
                    countryIso = iso,
                    geoSource = src,
                    resolvedUtc = DateTime.UtcNow,
                    pending = false
                }, _json);

                await geo.ReplaceAsync(id, next, cancellationToken).ConfigureAwait(false);
                processed++;
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task SweepExpiredBansAsync(CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var bans = _db.GetAsyncCollection(DownloadsCollections.Bans);
            var now = DateTime.UtcNow;
            foreach (var id in bans.EnumerateDocumentIds())
            {
                var raw = bans.TryGetById(id);
                if (raw is null)
                {
                    continue;
                }

                if (!raw.Value.TryGetProperty("expiresUtc", out var expE))
                {
                    continue;
                }

                // A ban expiring exactly now is deleted, which matches TryIsBanned treating
                // expires <= now as not banned. Documents without expiresUtc are kept.
                if (expE.GetDateTime() > now)
                {
                    continue;
                }

                await bans.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Inserts only when no document exists, so an already resolved record is never reset to
    /// pending. The caller must already hold _writeGate.
    /// </summary>
    private async Task UpsertIpGeoPendingAsync(string clientIp, CancellationToken cancellationToken)
    {
        var docId = IpDocumentId(clientIp);
        var col = _db.GetAsyncCollection(DownloadsCollections.IpGeo);
        var existing = col.TryGetById(docId);
        if (existing is not null)
        {
            return;
        }

        var payload = JsonSerializer.SerializeToElement(new IpGeoPendingRecord(
            ip: clientIp,
            pending: true,
            countryIso2: null,
            source: "pending",
            resolvedUtc: null), _json);

        await col.InsertAsync(docId, payload, cancellationToken).ConfigureAwait(false);
    }

    private static string IpDocumentId(string clientIp) =>
        Convert.ToHexString(Encoding.UTF8.GetBytes(clientIp)).ToLowerInvariant();

    private static string RollupId(string clientIp, string normalizedQuery)
    {
        var raw = Encoding.UTF8.GetBytes(clientIp + "\u001F" + normalizedQuery);
        var hash = SHA256.HashData(raw);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Absent or non-numeric properties read as 0, so older or partial documents restart that
    /// counter from zero. GetInt64 throws for a number with a fraction or outside long range.
    /// </summary>
    private static long ReadInt64(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        return p.GetInt64();
    }
}
