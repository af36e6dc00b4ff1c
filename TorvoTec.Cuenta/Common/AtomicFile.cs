/*
 * Replaces a file's contents by writing to a uniquely named temporary beside it, forcing the bytes
 * to disk, then moving it over the target with overwrite. The async and sync writers share
 * Prepare, which resolves the full path, creates the directory and sweeps old temporaries first.
 * On any failure after Prepare the temporary is deleted and the exception rethrown, so the target
 * keeps its previous contents.
 */
namespace TorvoTec.Cuenta.Common;

internal static class AtomicFile
{
    // Anything older than ten minutes cannot belong to a healthy write; after a
    // process crash the orphan would otherwise leak forever.
    internal static readonly TimeSpan StaleTemporaryAge = TimeSpan.FromMinutes(10);

    public static async Task WriteAllBytesAsync(
        string path,
        ReadOnlyMemory<byte> bytes,
        CancellationToken cancellationToken = default)
    {
        var (fullPath, temporaryPath) = Prepare(path);
        try
        {
            // CreateNew with a fresh GUID name gives each concurrent writer its own temporary, and
            // the end of this block closes the handle before the move.
            await using (var stream = new FileStream(
                             temporaryPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 4096,
                             FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellationToken);
                stream.Flush(flushToDisk: true);
            }

            // The move comes only after the flush, so the target is only ever replaced by fully
            // flushed bytes; the temporary sits in the same directory, keeping the move on one
            // volume.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }
    }

    public static void WriteAllBytes(string path, ReadOnlySpan<byte> bytes)
    {
        var (fullPath, temporaryPath) = Prepare(path);
        try
        {
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }
    }

    private static (string FullPath, string TemporaryPath) Prepare(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        DeleteStaleTemporaries(directory, Path.GetFileName(fullPath));
        var temporaryPath = Path.Combine(
            directory,
            $"{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        return (fullPath, temporaryPath);
    }

    private static void DeleteStaleTemporaries(string directory, string fileName)
    {
        try
        {
            var threshold = DateTime.UtcNow - StaleTemporaryAge;
            // Matches this file's GUID temporaries older than the threshold, leaving recent ones
            // that may belong to a write in progress, plus the plain name.tmp, which is deleted
            // whatever its age.
            foreach (var candidate in Directory
                         .EnumerateFiles(directory, fileName + ".*.tmp")
                         .Where(candidate =>
                             File.GetLastWriteTimeUtc(candidate) < threshold)
                         .Append(Path.Combine(directory, fileName + ".tmp")))
            {
                TryDelete(candidate);
            }
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException)
        {
            // Cleanup is opportunistic; never let it make the write fail.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or
                                          UnauthorizedAccessException)
        {
            // The original operation error is the actionable failure.
        }
    }
}
