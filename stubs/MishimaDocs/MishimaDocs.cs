// Stand-in for the MishimaDocs document store, which no package registry serves: only what
// VelteLio calls. Documents live in memory; the database file is a JSONL log that every insert,
// replace and delete appends one line to, and that is replayed when the file is opened.
using System.Collections.Concurrent;
using System.Text.Json;
using MishimaDocs.IO;

namespace MishimaDocs;

public interface IMishimaDatabase
{
}

public interface IMishimaAsyncDatabase : IMishimaDatabase
{
    bool HasAsyncPersistence { get; }

    IMishimaAsyncCollection GetAsyncCollection(string name);
}

public interface IMishimaAsyncCollection
{
    JsonElement? TryGetById(string id);

    Task InsertAsync(string id, JsonElement doc, CancellationToken cancellationToken);

    Task ReplaceAsync(string id, JsonElement doc, CancellationToken cancellationToken);

    /// <summary>Inserts under an id the store makes, and returns that id.</summary>
    Task<string> InsertNewAsync(JsonElement doc, CancellationToken cancellationToken);

    Task DeleteAsync(string id, CancellationToken cancellationToken);

    /// <summary>A snapshot, so callers may replace and delete while they iterate.</summary>
    IEnumerable<string> EnumerateDocumentIds();
}

public sealed class MishimaOpenOptions
{
    public string DatabaseFilePath { get; set; } = string.Empty;

    public bool CreateIfNotExists { get; set; }
}

public static class MishimaDatabaseFactory
{
    public static IMishimaAsyncDatabase OpenOrCreate(MishimaOpenOptions options, PhysicalFileAccess fileAccess)
    {
        string path = options.DatabaseFilePath;
        if (!fileAccess.Exists(path))
        {
            if (!options.CreateIfNotExists)
            {
                throw new FileNotFoundException("MishimaDocs database file not found.", path);
            }

            fileAccess.Create(path);
        }

        var db = new MishimaDatabase(path, fileAccess);
        foreach (string line in fileAccess.ReadLines(path))
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                db.Replay(line);
            }
        }

        return db;
    }
}

internal sealed class MishimaDatabase : IMishimaAsyncDatabase
{
    private readonly string _path;
    private readonly PhysicalFileAccess _files;
    private readonly ConcurrentDictionary<string, MishimaCollection> _collections = new(StringComparer.Ordinal);
    // Keeps the check, the log line and the in-memory change of one write together, and the log
    // lines in the order the changes were made.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    internal MishimaDatabase(string path, PhysicalFileAccess files)
    {
        _path = path;
        _files = files;
    }

    public bool HasAsyncPersistence => _files is IAsyncFileAccessPort;

    public IMishimaAsyncCollection GetAsyncCollection(string name) =>
        _collections.GetOrAdd(name, n => new MishimaCollection(this, n));

    internal void Replay(string line)
    {
        using JsonDocument entry = JsonDocument.Parse(line);
        JsonElement root = entry.RootElement;
        var col = (MishimaCollection)GetAsyncCollection(root.GetProperty("c").GetString()!);
        col.Apply(root.GetProperty("id").GetString()!, root.TryGetProperty("doc", out JsonElement doc) ? doc : null);
    }

    /// <summary>Runs the check, appends the log line (no doc: a delete), then applies the change.</summary>
    internal async Task WriteAsync(MishimaCollection col, string id, JsonElement? doc, Action check, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            check();
            string line = doc is { } d
                ? JsonSerializer.Serialize(new { c = col.Name, id, doc = d })
                : JsonSerializer.Serialize(new { c = col.Name, id });
            await _files.AppendLineAsync(_path, line, cancellationToken).ConfigureAwait(false);
            col.Apply(id, doc);
        }
        finally
        {
            _ = _writeLock.Release();
        }
    }
}

internal sealed class MishimaCollection : IMishimaAsyncCollection
{
    private readonly MishimaDatabase _db;

    internal MishimaCollection(MishimaDatabase db, string name)
    {
        _db = db;
        Name = name;
    }

    internal string Name { get; }

    internal ConcurrentDictionary<string, JsonElement> Docs { get; } = new(StringComparer.Ordinal);

    public JsonElement? TryGetById(string id) => Docs.TryGetValue(id, out JsonElement doc) ? doc : null;

    public Task InsertAsync(string id, JsonElement doc, CancellationToken cancellationToken) =>
        _db.WriteAsync(this, id, doc, () =>
        {
            if (Docs.ContainsKey(id))
            {
                throw new InvalidOperationException($"Document '{id}' already exists in '{Name}'.");
            }
        }, cancellationToken);

    public Task ReplaceAsync(string id, JsonElement doc, CancellationToken cancellationToken) =>
        _db.WriteAsync(this, id, doc, () => RequireExisting(id), cancellationToken);

    public async Task<string> InsertNewAsync(JsonElement doc, CancellationToken cancellationToken)
    {
        string id = Guid.NewGuid().ToString("N");
        await InsertAsync(id, doc, cancellationToken).ConfigureAwait(false);
        return id;
    }

    public Task DeleteAsync(string id, CancellationToken cancellationToken) =>
        _db.WriteAsync(this, id, null, () => RequireExisting(id), cancellationToken);

    public IEnumerable<string> EnumerateDocumentIds() => Docs.Keys.ToArray();

    /// <summary>Puts the document in memory, or removes the id where there is none (a delete).</summary>
    internal void Apply(string id, JsonElement? doc)
    {
        if (doc is { } put)
        {
            Docs[id] = put.Clone();
        }
        else
        {
            _ = Docs.TryRemove(id, out _);
        }
    }

    private void RequireExisting(string id)
    {
        if (!Docs.ContainsKey(id))
        {
            throw new KeyNotFoundException($"Document '{id}' does not exist in '{Name}'.");
        }
    }
}
