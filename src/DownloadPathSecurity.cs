/*
 * Resolves the configured artifact roots and the telemetry database path to absolute paths,
 * anchoring relative entries at the host content root. ResolveArtifactRoots prefers the multi-root
 * array and falls back to the single root. The startup guard uses both resolutions to reject two
 * layouts: the database file sitting inside a served root, or a served root sitting inside the
 * database directory. Containment is decided by an ordinal prefix comparison after forcing a
 * single trailing separator.
 */
using Microsoft.Extensions.Hosting;

namespace VelteLio.Host;

public static class DownloadPathSecurity
{
    public static string ResolveArtifactRoot(IHostEnvironment env, DownloadsOptions options)
    {
        var raw = options.ArtifactRoot;
        // Relative values such as the default "./artifacts" are combined with ContentRootPath; for
        // example, content root /app gives /app/artifacts once GetFullPath collapses the "./".
        if (!Path.IsPathRooted(raw))
        {
            return Path.GetFullPath(Path.Combine(env.ContentRootPath, raw));
        }

        return Path.GetFullPath(raw);
    }

    /// <summary>
    /// Serving catalogue roots in configured order.
    /// Supports multiple disjoint directories each holding its own immutable files.
    /// </summary>
    public static IReadOnlyList<string> ResolveArtifactRoots(IHostEnvironment env, DownloadsOptions options)
    {
        var multi = options.ArtifactRoots;
        // A null or zero-length array falls through to the single ArtifactRoot. Otherwise every
        // element must be non-whitespace, or startup fails and the message names the bad index.
        if (multi is { Length: > 0 })
        {
            var list = new List<string>(multi.Length);
            for (int i = 0; i < multi.Length; i++)
            {
                var raw = multi[i];
                if (string.IsNullOrWhiteSpace(raw))
                {
                    throw new InvalidOperationException(
                        $"Downloads:ArtifactRoots[{i}] is empty; remove the entry or set a non-whitespace path.");
                }

                var resolved = Path.IsPathRooted(raw)
                    ? Path.GetFullPath(raw)
                    : Path.GetFullPath(Path.Combine(env.ContentRootPath, raw));

                list.Add(resolved);
            }

            return list;
        }

        return [ResolveArtifactRoot(env, options)];
    }

    public static string ResolveDatabasePath(IHostEnvironment env, DownloadsOptions options)
    {
        // Path.Combine returns DatabasePath unchanged when it is rooted, so an absolute database
        // path ignores the content root here as well.
        return Path.GetFullPath(Path.Combine(env.ContentRootPath, options.DatabasePath));
    }

    /// <summary>
    /// Startup guard: the JSONL file must not lie under any indexed artifact root,
    /// and no catalogued root may be nested under the database directory.
    /// </summary>
    public static void EnsureArtifactAndDatabaseDirectoriesSeparated(IHostEnvironment env, DownloadsOptions options)
    {
        var roots = ResolveArtifactRoots(env, options);
        var dbResolved = ResolveDatabasePath(env, options);
        var dbDir = Path.GetDirectoryName(dbResolved);
        // GetDirectoryName yields null or empty for a root path, which leaves no directory to
        // compare against the artifact roots.
        if (string.IsNullOrEmpty(dbDir))
        {
            throw new InvalidOperationException("Downloads:DatabasePath must not be a drive root; specify a file path.");
        }

        dbDir = Path.GetFullPath(dbDir);
        foreach (var artifactRoot in roots)
        {
            var artifact = Path.GetFullPath(artifactRoot);

            // Rejects the database file lying anywhere beneath this root.
            if (IsStrictChildPath(artifact, dbResolved))
            {
                throw new InvalidOperationException(
                    $"Downloads:DatabasePath ('{dbResolved}') must not be under a catalogued artifact root ('{artifact}'). " +
                    "Mount Mishima state on a separate directory (e.g. …/mishima/) from public artifacts (…/artifacts/, …/nugets/).");
            }

            // Rejects this root lying beneath the database directory. A root equal to dbDir is not
            // a strict child, but the check above already catches it, because the database file
            // then sits directly under that root.
            if (IsStrictChildPath(dbDir, artifact))
            {
                throw new InvalidOperationException(
                    $"A catalogued artifact root ('{artifact}') must not be under the Mishima database directory ('{dbDir}'). " +
                    "Use sibling folders such as …/artifacts and …/nugets for blobs and …/mishima for the telemetry file.");
            }
        }
    }

    private static bool IsStrictChildPath(string directory, string candidatePath)
    {
        // The appended separator stops /srv/a from matching the sibling /srv/ab: /srv/a/ matches
        // /srv/a/x but not /srv/ab, and not /srv/a itself, so the test is strict. The comparison
        // is ordinal, so paths that differ only in case count as different.
        var normalizedDir = AppendDirectorySeparator(Path.GetFullPath(directory));
        var normalizedCandidate = Path.GetFullPath(candidatePath);
        return normalizedCandidate.StartsWith(normalizedDir, StringComparison.Ordinal);
    }

    private static string AppendDirectorySeparator(string path)
    {
        // Trimming first leaves exactly one trailing separator, whether the input ended in '/',
        // '\', or neither.
        path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Concat(path, Path.DirectorySeparatorChar);
    }
}
