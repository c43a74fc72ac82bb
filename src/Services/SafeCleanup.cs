namespace CalviRa.Services;

/// <summary>
/// The files Clean Up may measure and remove: only those last written more than seven days ago, so
/// a file an app is still working with is left alone.
/// </summary>
public static class SafeCleanup
{
    static readonly TimeSpan MinAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Matching files under dir, into subfolders when recurse is set. Reparse points are not
    /// followed, unreadable folders are skipped and a missing folder yields nothing.
    /// </summary>
    public static IEnumerable<FileInfo> Files(string dir, string pattern, bool recurse)
    {
        if (!Directory.Exists(dir)) return [];
        var cutoff = DateTime.UtcNow - MinAge;
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recurse,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        return new DirectoryInfo(dir).EnumerateFiles(pattern, options).Where(f => f.LastWriteTimeUtc < cutoff);
    }

    /// <summary>
    /// Deletes what Files yields and returns the bytes really removed. A file in use, protected or
    /// already gone is skipped, so the page can report the difference as skipped files.
    /// </summary>
    public static long Clean(string dir, string pattern, bool recurse)
    {
        long freed = 0;
        // The list is taken first, so deleting does not disturb the enumeration.
        foreach (var file in Files(dir, pattern, recurse).ToList())
        {
            try
            {
                file.Refresh();
                if (!file.Exists) continue;
                var size = file.Length;
                file.Delete();
                freed += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return freed;
    }
}
