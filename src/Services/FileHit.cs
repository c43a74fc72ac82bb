/*
 * Defines a search hit, the file-kind categories and the filters a search applies.
 */
namespace CalviRa.Services;

/// <summary>
/// Any means no filter on kind.
/// </summary>
public enum FileKind { Any, Picture, Video, Audio, Document, Archive, Program, Other }

/// <summary>One search hit.</summary>
public sealed record FileHit(string Path, long Size, DateTime Modified, FileKind Kind)
{
    public string Name => System.IO.Path.GetFileName(Path);
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
}

/// <summary>Filters for a file search.</summary>
public sealed class SearchOptions
{
    public string Name { get; init; } = "";
    public FileKind Kind { get; init; }
    public long MinSize { get; init; }
    public int ModifiedWithinDays { get; init; }
    /// <summary>
    /// Captured when the options are built; ModifiedWithinDays counts back from this moment.
    /// </summary>
    public DateTime Now { get; init; } = DateTime.Now;
}
