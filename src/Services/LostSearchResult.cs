namespace CalviRa.Services;

/// <summary>
/// The result of a hidden-partition scan that has not yet decided what the regions are. Reaching the end is
/// not the same as finishing: a read that fails part way leaves everything after it unknown, and the label
/// must say that rather than imply the disk is free space.
/// </summary>
public sealed class LostSearchResult
{
    public List<PartitionRecord> Found { get; } = [];
    /// <summary>
    /// Reached records how far the scan got. When Completed is false, nothing beyond it is known.
    /// </summary>
    public ulong Reached;
    /// <summary>The scan swept the whole disk. False when it stopped early or a read failed.</summary>
    public bool Completed;
}
