/*
 * Holds the position, type names and restore flags of one partition.
 */
namespace CalviRa.Services;

public sealed class PartitionRecord
{
    public ulong Offset, Size;
    public int MbrType;
    public bool AlreadyPresent, InsideExtended, Restorable;
    public string Source = "", TypeName = "", GptType = "", Note = "";
}
