/*
 * Measures sequential write and then read speed of a temporary file of 1 to 256 MiB in a chosen
 * directory, on a thread-pool task. One random 1 MiB aligned buffer is written repeatedly with
 * caching bypassed, then read back into the same buffer, and each speed is MiB divided by elapsed
 * seconds. Failures come back as a false result with a message instead of an exception, and the
 * file is deleted in finally once it has been created.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CalviRa.Services;

/// <summary>Measures sequential file-system throughput on a user-chosen directory. Data is random and
/// the Windows cache is bypassed, so the figures are not inflated by cached writes or reads.</summary>
public static class DriveBenchmark
{
    // FILE_FLAG_NO_BUFFERING has no FileOptions member.
    const FileOptions NoBuffering = (FileOptions)0x20000000;

    /// <summary>Writes with write-through and no buffering, reads back unbuffered, and always deletes
    /// the temporary file.</summary>
    public static Task<(bool, string)> RunAsync(string directory, int count = 256)
    {
        return Task.Run(() =>
        {
            // The count is checked inside the task so that a bad value returns a message instead
            // of throwing.
            if (count is < 1 or > 256) return (false, "Test size must be between 1 and 256 MiB.");
            // A GUID name avoids clashes, and CreateNew below refuses to overwrite any existing
            // file.
            string path = Path.Combine(directory, $"calvira-speedtest-{Guid.NewGuid():N}.tmp");
            bool created = false;
            try
            {
                long block = 1024 * 1024, total = block * count;
                // Free space is read on the root of the resolved path, and RequiredBytes equals
                // the test size.
                if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace < RequiredBytes(count))
                    return (false, $"Not enough free space. The test needs {count} MB free.");
                unsafe
                {
                    // Unbuffered I/O needs a sector-aligned buffer.
                    var blockPointer = NativeMemory.AlignedAlloc((nuint)block, (nuint)4096);
                    if (blockPointer == null) return (false, "Could not allocate the test buffer.");
                    try
                    {
                        // 1 MiB fits in an int, so the span covers the whole native block.
                        var buffer = new Span<byte>(blockPointer, (int)block);
                        Random.Shared.NextBytes(buffer);
                        var timer = System.Diagnostics.Stopwatch.StartNew();
                        const FileOptions direct = FileOptions.WriteThrough | NoBuffering;
                        double writeSpeed;
                        // The file is preallocated to the full test size, and the write timing
                        // includes opening, writing and flushing.
                        using (var write = File.OpenHandle(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, direct, total))
                        {
                            // This is set only after the open succeeds, so finally deletes only a
                            // file that this run made.
                            created = true;
                            for (long offset = 0; offset < total; offset += block) RandomAccess.Write(write, buffer, offset);
                            RandomAccess.FlushToDisk(write);
                        }
                        // For example, 256 MiB written in 0.5 s reports 512 MiB/s.
                        writeSpeed = count / timer.Elapsed.TotalSeconds;
                        timer.Restart();
                        // A short read throws, and the outer catch turns it into a false result
                        // with the message.
                        using (var read = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.None, NoBuffering, 0))
                            for (long offset = 0; offset < total; offset += block)
                                if (RandomAccess.Read(read, buffer, offset) != block)
                                    throw new IOException("Incomplete read during speed test.");
                        double readSpeed = count / timer.Elapsed.TotalSeconds;
                        return (true, $"Sequential read: {readSpeed:0} MiB/s{Environment.NewLine}" +
                            $"Sequential write: {writeSpeed:0} MiB/s{Environment.NewLine}" +
                            $"{count} MiB test file, Windows cache bypassed.");
                    }
                    finally { NativeMemory.AlignedFree(blockPointer); }
                }
            }
            catch (Exception ex) { return (false, ex.Message); }
            finally
            {
                // A failed delete is ignored, so cleanup never replaces the result.
                if (created) { try { File.Delete(path); } catch { } }
            }
        });
    }

    /// <summary>
    /// Unlike RunAsync, an out-of-range count throws here instead of returning a message.
    /// </summary>
    public static long RequiredBytes(int count) => count is >= 1 and <= 256 ? 1024L * 1024L * count : throw new ArgumentOutOfRangeException(nameof(count));
}
