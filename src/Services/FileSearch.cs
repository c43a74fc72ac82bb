using System.IO.Enumeration;
using System.Security.Cryptography;

namespace CalviRa.Services;

/// <summary>A group of files with identical bytes, and the waste of keeping the copies.</summary>
public sealed record DuplicateGroup(long Size, IReadOnlyList<FileHit> Files)
{
    /// <summary>The bytes that would be freed by keeping one copy and deleting the rest.</summary>
    public long Wasted => Size * (Files.Count - 1);
}

/// <summary>
/// File search and duplicate detection, written against plain file-system APIs: it takes a folder and
/// returns what is in it. Every loop can be cancelled, and the search reports as it goes.
/// </summary>
public static class FileSearch
{
    /// <summary>
    /// Extensions are stored with their leading dot, because Path.GetExtension returns them that
    /// way, and they are looked up without regard to case.
    /// </summary>
    static readonly Dictionary<string, FileKind> Kinds = Build();

    static Dictionary<string, FileKind> Build()
    {
        var d = new Dictionary<string, FileKind>(StringComparer.OrdinalIgnoreCase);
        // A later list that repeats an extension overwrites the earlier kind rather than throwing,
        // so the last Add call that names it wins.
        void Add(FileKind k, string list) { foreach (var e in list.Split(' ')) d["." + e] = k; }
        Add(FileKind.Video, "mp4 mkv avi mov wmv flv webm m4v mpg mpeg ts 3gp");
        Add(FileKind.Audio, "mp3 wav flac aac ogg m4a wma opus");
        Add(FileKind.Picture, "jpg jpeg png gif bmp tif tiff webp heic raw cr2 nef svg ico psd");
        Add(FileKind.Document, "doc docx xls xlsx ppt pptx pdf txt rtf odt ods csv md html htm");
        Add(FileKind.Archive, "zip rar 7z tar gz bz2 xz iso cab img vhd vhdx wim");
        Add(FileKind.Program, "exe dll msi sys bat cmd ps1 apk");
        return d;
    }

    /// <summary>
    /// What a name says about the file, judged by its extension. A name with no known suffix comes out Other.
    /// </summary>
    public static FileKind KindOf(string path) =>
        Kinds.TryGetValue(System.IO.Path.GetExtension(path), out var k) ? k : FileKind.Other;

    /// <summary>
    /// Whether a file satisfies a search. Empty criteria match everything, so the form can be driven by one
    /// function whether it holds any filters or none. Matching is case-insensitive, which is the file
    /// system's own rule and the one a user expects.
    /// </summary>
    public static bool Matches(FileHit f, SearchOptions o)
    {
        if (f.Size < o.MinSize) return false;
        // FileKind.Any in the options lets every kind through. Other keeps the files whose
        // extension is in none of the lists, which KindOf reports as Other.
        if (o.Kind != FileKind.Any && f.Kind != o.Kind) return false;
        // The cut-off is taken from o.Now rather than the clock, so one search uses one instant.
        // For example, Now minus 7 days keeps files written within the past week.
        if (o.ModifiedWithinDays > 0 && f.Modified < o.Now.AddDays(-o.ModifiedWithinDays)) return false;
        var name = o.Name.Trim();
        if (name.Length == 0) return true;
        // A query with * or ? is taken as a wildcard, anything else as a plain "contains".
        return name.IndexOfAny(['*', '?']) < 0
            ? f.Name.Contains(name, StringComparison.OrdinalIgnoreCase)
            : FileSystemName.MatchesSimpleExpression(name, f.Name);
    }

    /// <summary>
    /// Walks a tree and returns what matches, biggest first, cut to <paramref name="limit"/> entries when a
    /// limit is given. Unreadable directories are skipped rather than aborting the search.
    /// </summary>
    public static List<FileHit> Search(
        string root,
        SearchOptions options,
        int limit,
        CancellationToken ct,
        Action<long>? progress = null)
    {
        var hits = new List<FileHit>();
        long n = 0;
        foreach (var f in Walk(root, ct))
        {
            // Progress is reported every 2000 entries to keep the callback cheap. The call after
            // the loop always reports the final count, even when it is below 2000.
            if (++n % 2000 == 0) progress?.Invoke(n);
            if (Matches(f, options)) hits.Add(f);
        }
        progress?.Invoke(n);
        hits.Sort((a, b) => b.Size.CompareTo(a.Size));
        // A limit of zero or less means no limit. The cut happens after sorting, so the biggest
        // files are the ones kept.
        if (limit > 0 && hits.Count > limit) hits.RemoveRange(limit, hits.Count - limit);
        return hits;
    }

    /// <summary>
    /// Every file under a directory, without reparse points, so it cannot follow a junction out of the tree
    /// and back. Streaming, so the caller decides what to keep.
    /// </summary>
    public static IEnumerable<FileHit> Walk(string root, CancellationToken ct)
    {
        if (!Directory.Exists(root)) yield break;
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        // The transform returns null for directories. The predicate below already drops them, and
        // the null check in the loop is a second guard.
        var e = new FileSystemEnumerable<FileHit>(
            root,
            static (ref FileSystemEntry x) => x.IsDirectory ? null : new FileHit(
                x.ToFullPath(),
                x.Length,
                x.LastWriteTimeUtc.LocalDateTime,
                KindOf(x.FileName.ToString())),
            opts)
        {
            ShouldIncludePredicate = static (ref FileSystemEntry x) => !x.IsDirectory,
        };
        foreach (var f in e)
        {
            // Cancellation is checked once per file yielded, so a long stretch of skipped entries
            // inside the enumerator is not interrupted.
            ct.ThrowIfCancellationRequested();
            if (f is not null) yield return f;
        }
    }

    /// <summary>
    /// Groups of files with identical bytes, in three passes so the full hashing, which is the slow part,
    /// only ever runs on files that already agree on size and on their first 64 KB.
    /// </summary>
    public static List<DuplicateGroup> FindDuplicates(IEnumerable<FileHit> files, long minSize, CancellationToken ct)
    {
        var groups = new List<DuplicateGroup>();

        // Pass 1 groups by size. Empty files are left out, and so is any size held by only one
        // file, because it cannot have a duplicate.
        foreach (var bySize in files
            .Where(f => f.Size > 0 && f.Size >= minSize)
            .GroupBy(f => f.Size)
            .Where(g => g.Count() > 1))
        {
            // Pass 2: hash the first 64 KB. Almost every false positive of size alone is gone by here,
            // at a fraction of the cost of reading whole files.
            var byHead = new Dictionary<string, List<FileHit>>();
            foreach (var f in bySize)
            {
                ct.ThrowIfCancellationRequested();
                var h = Hash(f.Path, 64 * 1024, ct);
                // A file that could not be read is dropped from its group. It is not treated as
                // matching anything.
                if (h is null) continue;
                if (!byHead.TryGetValue(h, out var l)) byHead[h] = l = [];
                l.Add(f);
            }
            foreach (var byPrefix in byHead.Values.Where(l => l.Count > 1))
            {
                // Pass 3: full hash. A file that fits entirely in the head hash already has one.
                var byFull = new Dictionary<string, List<FileHit>>();
                foreach (var f in byPrefix)
                {
                    ct.ThrowIfCancellationRequested();
                    // A file of 64 KB or less was hashed whole in pass 2, so every member of the
                    // prefix group matched completely. The shared constant "head" stands in for a
                    // full hash, because all files in the group have one size.
                    var h = byPrefix.Count > 1 && f.Size <= 64 * 1024 ? "head" : Hash(f.Path, long.MaxValue, ct);
                    if (h is null) continue;
                    if (!byFull.TryGetValue(h, out var l)) byFull[h] = l = [];
                    l.Add(f);
                }
                foreach (var same in byFull.Values.Where(l => l.Count > 1))
                {
                    // The paths are sorted so that a group always lists its files in a stable
                    // order.
                    groups.Add(new DuplicateGroup(bySize.Key, same.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList()));
                }
            }
        }
        // Groups that free the most space come first. For example, three copies of 10 MB waste 20
        // MB.
        return groups.OrderByDescending(g => g.Wasted).ToList();
    }

    static string? Hash(string path, long maxBytes, CancellationToken ct)
    {
        try
        {
            // FileShare includes Write and Delete, so a file another program has open for writing
            // can still be read instead of failing.
            using var s = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 80 * 1024, FileOptions.SequentialScan);
            using var sha = SHA256.Create();
            var buf = new byte[80 * 1024];
            var left = maxBytes;
            while (left > 0)
            {
                // The read is capped at whatever is left of maxBytes. With long.MaxValue the loop
                // ends only at end of file.
                var read = s.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (read <= 0) break;
                ct.ThrowIfCancellationRequested();
                sha.TransformBlock(buf, 0, read, null, 0);
                left -= read;
            }
            sha.TransformFinalBlock([], 0, 0);
            return Convert.ToHexString(sha.Hash!);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; } // a file that cannot be read cannot be hashed; it is left out, not fatal
    }
}
