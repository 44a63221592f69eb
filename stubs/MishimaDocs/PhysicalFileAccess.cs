// Stand-in for the MishimaDocs document store, which no package registry serves: only what
// VelteLio calls. The file access the database reads its log through and appends to.
using System.Text;

namespace MishimaDocs.IO;

/// <summary>A file access that can append asynchronously; only such an access persists the log.</summary>
public interface IAsyncFileAccessPort
{
    Task AppendLineAsync(string path, string line, CancellationToken cancellationToken);
}

public sealed class PhysicalFileAccess : IAsyncFileAccessPort
{
    public bool Exists(string path) => File.Exists(path);

    public void Create(string path) => File.WriteAllBytes(path, []);

    public IEnumerable<string> ReadLines(string path) => File.ReadLines(path, Encoding.UTF8);

    public async Task AppendLineAsync(string path, string line, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, useAsync: true);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), cancellationToken).ConfigureAwait(false);
        // Flushed to disk so a line that was acknowledged survives a crash of the process.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
