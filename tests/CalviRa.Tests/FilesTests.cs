/*
 * Exercises FileSearch's search, filters and duplicate finding, and SafeCleanup's measuring and
 * deleting, on real files in a temporary folder. xUnit builds a new instance for each test, so
 * each test gets its own folder, and Dispose removes it.
 */
using CalviRa.Services;
using Xunit;

namespace CalviRa.Tests;

/// <summary>Find Files and Clean Up, on temporary folders.</summary>
public sealed class FilesTests : IDisposable
{
    readonly DirectoryInfo _root = Directory.CreateTempSubdirectory();

    public void Dispose() => _root.Delete(recursive: true);

    /// <summary>
    /// Writes size bytes of fill, creating any subfolders in name. When a time is given, it
    /// backdates the write time that the date filter and the cleanup read.
    /// </summary>
    string Write(string name, int size, byte fill = 1, DateTime? written = null)
    {
        var path = Path.Combine(_root.FullName, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[size];
        Array.Fill(data, fill);
        File.WriteAllBytes(path, data);
        if (written is { } when) File.SetLastWriteTimeUtc(path, when);
        return path;
    }

    /// <summary>
    /// Four files of distinct sizes and kinds, so the biggest-first order and each kind filter have
    /// exactly one right answer.
    /// </summary>
    void FourKinds()
    {
        Write("film.mp4", 4000);
        Write("photo.JPG", 3000);
        Write("notes.pdf", 2000);
        Write("data.xyz", 1000);
    }

    List<string> Search(FileKind kind) =>
        FileSearch.Search(_root.FullName, new SearchOptions { Kind = kind }, 0, CancellationToken.None).Select(h => h.Name).ToList();

    [Fact]
    public void Search_by_type_lists_biggest_first()
    {
        FourKinds();

        Assert.Equal(["film.mp4", "photo.JPG", "notes.pdf", "data.xyz"], Search(FileKind.Any));
        Assert.Equal(["photo.JPG"], Search(FileKind.Picture));
        Assert.Equal(["data.xyz"], Search(FileKind.Other));
    }

    [Fact]
    public void Search_filters_by_name_size_and_date()
    {
        FourKinds();
        Write("sub/old-notes.txt", 5000, written: DateTime.UtcNow.AddDays(-40));
        // A limit of 2 keeps only the two biggest matches. The name search trims, ignores case and
        // reaches sub/, and the limit cuts photo.JPG (3000 bytes, above MinSize) and the two
        // smaller recent files.
        List<string> Names(SearchOptions o) => FileSearch.Search(_root.FullName, o, 2, CancellationToken.None).Select(h => h.Name).ToList();

        Assert.Equal(["old-notes.txt", "notes.pdf"], Names(new SearchOptions { Name = " NOTES " }));
        Assert.Equal(["photo.JPG"], Names(new SearchOptions { Name = "*.jpg" }));
        Assert.Equal(["old-notes.txt", "film.mp4"], Names(new SearchOptions { MinSize = 2500 }));
        Assert.Equal(["film.mp4", "photo.JPG"], Names(new SearchOptions { ModifiedWithinDays = 30 }));
    }

    [Fact]
    public void FindDuplicates_compares_whole_files()
    {
        FourKinds();
        const int size = 100 * 1024;
        Write("copy/a.bin", size, 7);
        Write("b.bin", size, 7);
        var late = Write("c.bin", size, 7);
        // c.bin differs from the others only in its last byte, so only a comparison of whole
        // contents can tell it apart.
        using (var f = File.OpenWrite(late)) { f.Position = size - 1; f.WriteByte(8); }

        var files = FileSearch.Walk(_root.FullName, CancellationToken.None).Where(f => FileSearch.Matches(f, new SearchOptions())).ToList();
        var groups = FileSearch.FindDuplicates(files, 1024, CancellationToken.None);

        var group = Assert.Single(groups);
        Assert.Equal(["a.bin", "b.bin"], group.Files.Select(f => f.Name).Order());
        // Wasted counts the copy beyond the first one: 100 KB.
        Assert.Equal(size, group.Wasted);
    }

    [Fact]
    public void Cleanup_measures_and_removes_only_files_older_than_seven_days()
    {
        var old = DateTime.UtcNow.AddDays(-10);
        Write("old.tmp", 100, written: old);
        Write("new.tmp", 50);
        Write("deep/old.tmp", 30, written: old);
        Write("old.log", 70, written: old);

        // Without recursion only the top-level old.tmp counts. With it, 100 + 30 = 130, because
        // new.tmp is too recent and old.log misses the pattern.
        Assert.Equal(["old.tmp"], SafeCleanup.Files(_root.FullName, "*.tmp", false).Select(f => f.Name));
        Assert.Equal(130, SafeCleanup.Files(_root.FullName, "*.tmp", true).Sum(f => f.Length));

        Assert.Equal(130, SafeCleanup.Clean(_root.FullName, "*.tmp", true));

        Assert.Equal(["new.tmp", "old.log"], _root.EnumerateFiles("*", SearchOption.AllDirectories).Select(f => f.Name).Order());
        // A missing folder gives 0 and an empty list, not an exception.
        Assert.Equal(0, SafeCleanup.Clean(Path.Combine(_root.FullName, "missing"), "*", true));
        Assert.Empty(SafeCleanup.Files(Path.Combine(_root.FullName, "missing"), "*", true));
    }
}
