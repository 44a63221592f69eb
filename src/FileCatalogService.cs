using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace VelteLio.Host;

/// <summary>
/// Scans the configured artifact directories on refresh and keeps an immutable basename → path index.
/// No symlinks: catalogue entries are regular files only.
/// </summary>
public sealed class FileCatalogService
{
    private readonly IReadOnlyList<string> _roots;
    /// <summary>
    /// The field is replaced by a whole new dictionary and never edited in place, so readers see
    /// either the old index or the new one, never a partial one.
    /// </summary>
    private ConcurrentDictionary<string, string> _nameToFullPath = new(StringComparer.Ordinal);

    public FileCatalogService(IHostEnvironment env, IOptions<DownloadsOptions> options)
    {
        _roots = DownloadPathSecurity.ResolveArtifactRoots(env, options.Value);
    }

    public void Refresh()
    {
        var next = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        foreach (var root in _roots)
        {
            // Missing roots are created, so an empty folder yields an empty catalog instead of a
            // failure.
            Directory.CreateDirectory(root);

            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(path);
                // Dotfiles are hidden from the catalog.
                if (name.Length == 0 || name.StartsWith(".", StringComparison.Ordinal))
                {
                    continue;
                }

                if (File.ResolveLinkTarget(path, returnFinalTarget: false) is not null)
                {
                    // Refuse symlinks or other link-like entries inside the served tree.
                    continue;
                }

                // Keys must be unique across all roots. One duplicate name aborts the whole
                // refresh and keeps the old index.
                if (next.TryGetValue(name, out var existing) &&
                    !string.Equals(existing, path, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Duplicate catalog file key '{name}' from '{existing}' and '{path}'. " +
                        "Resolve the clash between Downloads:ArtifactRoots entries (or remove duplicate filenames).");
                }

                next[name] = path;
            }
        }

        _nameToFullPath = next;
    }

    public int CatalogEntryCount => _nameToFullPath.Count;

    /// <summary>Returns the full path for download only if the key is a single known root-level file name.</summary>
    public string? TryResolveFile(string fileKey)
    {
        // The same character and length rules as in the attribution method below apply, so path
        // separators and ".." segments can never reach the lookup.
        if (fileKey.Length == 0 || fileKey.Length > 240 || !IsValidFileKey(fileKey))
        {
            return null;
        }

        if (!_nameToFullPath.TryGetValue(fileKey, out var path))
        {
            return null;
        }

        return path;
    }

    /// <summary>
    /// Resolves which catalogued basename a failed download attempt (HTTP 404) is attributed to in telemetry.
    /// A catalogued name matches when either it or the requested key is a case-insensitive prefix of the other.
    /// Longest matching key wins; ties break with ordinal comparison for determinism.
    /// </summary>
    public string? TryResolveCatalogKeyForNotFoundCounter(string requestedKey)
    {
        if (requestedKey.Length == 0 || requestedKey.Length > 240 || !IsValidFileKey(requestedKey))
        {
            return null;
        }

        string? best = null;
        foreach (var catalogKey in _nameToFullPath.Keys)
        {
            // Matching runs in both directions. For example, a request for "tool-1.2" matches the
            // catalogued "tool-1.2.3.zip", and a request for "tool-1.2.3.zip.bak" matches it as
            // well.
            if (catalogKey.StartsWith(requestedKey, StringComparison.OrdinalIgnoreCase) ||
                requestedKey.StartsWith(catalogKey, StringComparison.OrdinalIgnoreCase))
            {
                if (best is null || catalogKey.Length > best.Length ||
                    (catalogKey.Length == best.Length && string.CompareOrdinal(catalogKey, best) < 0))
                {
                    best = catalogKey;
                }
            }
        }

        return best;
    }

    public IReadOnlyList<string> ListKeysContaining(string substring, int maxResults = 500)
    {
        if (substring.Length == 0)
        {
            return [];
        }

        var hits = new List<string>();
        // Keys are sorted ordinally so results are stable and truncation at maxResults is
        // deterministic.
        foreach (var key in _nameToFullPath.Keys.Order(StringComparer.Ordinal))
        {
            if (!key.Contains(substring, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            hits.Add(key);
            if (hits.Count >= maxResults)
            {
                break;
            }
        }

        return hits;
    }

    private static bool IsValidFileKey(string fileKey)
    {
        foreach (var ch in fileKey)
        {
            // Only ASCII letters, digits, '.', '_' and '-' are allowed. Non-ASCII letters are
            // rejected, even though char.IsLetter would accept them.
            var allowed = ch is >= '0' and <= '9'
                or >= 'a' and <= 'z'
                or >= 'A' and <= 'Z'
                or '.' or '_' or '-';
            if (!allowed)
            {
                return false;
            }
        }

        return true;
    }
}
