/*
 * Searches a physical disk for NTFS, exFAT, FAT32 and FAT boot sectors that lie outside the listed
 * partitions, and returns each one as a candidate partition record. The disk-opening Search parses
 * the current table, then hands a clamped reader to the callback-based Search. That Search either
 * probes likely offsets (sector 63, every 1 MiB multiple and every cylinder multiple) or, in deep
 * mode, walks every 512-byte sector of the unlisted gaps. Each hit passes Detect, Measure and
 * Label inside Evaluate, which trims its size to the disk end and the next listed partition.
 * Reached and Completed let a cancelled search resume later.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CalviRa.Services;

public static class LostPartitionFinder
{
    private const ulong Mib = DiskService.MB;
    private const int Probe = 8192;
    private const int DeepChunk = 4 << 20;
    /// <summary>
    /// One cylinder of 255 heads × 63 sectors × 512 bytes, which is 8,225,280 bytes.
    /// </summary>
    private const ulong CylinderBytes = 255UL * 63 * 512;
    private const string BasicDataGuid = "{EBD0A0A2-B9E5-4433-87C0-68B6B72699C7}";

    public static LostSearchResult Search(DiskInfo disk, bool deep, ulong resumeFrom, IProgress<double>? progress, System.Threading.CancellationToken ct)
    {
        if (disk.Number < 0 || disk.Size == 0 || string.IsNullOrWhiteSpace(disk.UniqueId))
            throw new InvalidOperationException("Disk identity is unavailable. Refresh and try again.");
        if (disk.IsOffline)
            throw new InvalidOperationException("This disk is offline, so it was not searched.");
        try
        {
            using var stream = new FileStream(
                @"\\.\PhysicalDrive" + disk.Number, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only records with a nonzero size become the allocated ranges and gaps used below.
            var listed = PartitionRecords.Parse(disk, (offset, count) => PartitionRecords.Read(stream, disk.Size, offset, count))
                .Where(r => r.Size > 0).ToList();

            return Search(disk, listed, deep, resumeFrom,
                (offset, count) => ReadClamped(stream, disk.Size, offset, count), progress, ct);
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so it must be caught ahead of the
            // general handler to get its own message.
            throw new InvalidOperationException("That disk is no longer available. Refresh and try again.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Windows denied read access to the disk. Nothing was searched.");
        }
        catch (IOException e)
        {
            throw new InvalidOperationException("The disk could not be read. " + e.Message);
        }
    }

    /// <summary>
    /// The search itself, reading through a callback so corruption can be simulated without a disk.
    /// </summary>
    public static LostSearchResult Search(DiskInfo disk, IReadOnlyList<PartitionRecord> listed, bool deep, ulong resumeFrom, Func<ulong, int, byte[]?> readAt, IProgress<double>? progress, System.Threading.CancellationToken ct)
    {
        // Reached starts at resumeFrom so that a search cancelled before its first read still
        // gives a resume point, and Completed stays false until the end.
        var result = new LostSearchResult { Reached = resumeFrom };
        var size = disk.Size;
        // At 1 MiB or less nothing can be accepted, because Evaluate needs at least 1 MiB after
        // trimming.
        if (size <= Mib)
        {
            result.Completed = true;
            return result;
        }

        var ranges = listed.Select(r => (r.Offset, End: r.Offset + r.Size)).OrderBy(r => r.Offset).ToList();

        // Never report a partition that the list already shows. Detection after it is from leftover
        // bytes, so accepting them would offer a second recovery of the same area.
        bool Allocated(ulong at) => ranges.Any(r => at >= r.Offset && at < r.End);

        // Offsets inside a volume that was already accepted are not examined again.
        var skipUntil = 0UL;

        // For example, a boot sector at 100 MiB that claims 50 MiB, with the next listed partition
        // at 120 MiB, is recorded as 20 MiB.
        void Evaluate(ulong offset, byte[] probe)
        {
            if (probe.Length < 2048) return;
            var kind = Detect(probe);
            if (kind == Kind.None) return;
            var claimed = Measure(probe, kind);
            // An overrun of up to 1 MiB past the disk end is tolerated and trimmed on the next
            // line. A larger one rejects the candidate.
            if (claimed < Mib || offset + claimed > size + Mib) return;
            claimed = Math.Min(claimed, size - offset);
            var next = ranges.Where(r => r.Offset > offset).Select(r => r.Offset).DefaultIfEmpty(size).Min();
            claimed = Math.Min(claimed, next - offset);
            if (claimed < Mib) return;

            var fs = kind == Kind.Ntfs ? "NTFS" : kind == Kind.ExFat ? "exFAT" : kind == Kind.Fat32 ? "FAT32" : "FAT";
            var label = Label(probe, kind);
            // MBR types are 7 for NTFS and exFAT, 12 for FAT32, and for FAT 14 at 32 MiB or more,
            // else 4. Restorable also needs a GPT or MBR disk with no layout error.
            result.Found.Add(new PartitionRecord
            {
                Offset = offset,
                Size = claimed,
                Source = "Lost partition search",
                TypeName = fs + (label.Length > 0 ? " · " + label : ""),
                MbrType = kind is Kind.Ntfs or Kind.ExFat ? 7 : kind == Kind.Fat32 ? 12 : claimed >= 32 * Mib ? 14 : 4,
                GptType = BasicDataGuid,
                Restorable = disk.LayoutError.Length == 0 && !disk.IsOffline && disk.Style is "GPT" or "MBR",
                Note = Loc.T("Found by its boot sector. It is not in the partition table; restoring writes the table entry only.")
            });
            // In both modes, later candidates inside this accepted volume are skipped.
            skipUntil = offset + claimed;
        }

        if (deep)
        {
            foreach (var (gap, gapEnd) in Gaps(ranges, size))
            {
                if (gapEnd <= resumeFrom) continue;
                // A resume point is rounded down to a sector, so resumeFrom 1000 restarts at 512.
                var start = Math.Max(gap, resumeFrom / 512 * 512);
                for (var at = start; at < gapEnd; at += DeepChunk)
                {
                    // Reached holds this chunk's start, so a resumed search reads the chunk again.
                    if (ct.IsCancellationRequested) return result;
                    progress?.Report((double)at / size);
                    result.Reached = at;
                    // The extra Probe minus one sector gives a start in the chunk's last sector a
                    // full 8192-byte probe. Near the disk end the read is shortened.
                    var chunk = readAt(at, (int)Math.Min((ulong)(DeepChunk + Probe - 512), size - at));
                    if (chunk is null) continue;
                    // Only starts within the first DeepChunk bytes are tested. The overlap is
                    // scanned again as part of the next chunk.
                    for (var i = 0; i + 512 <= Math.Min(DeepChunk, chunk.Length); i += 512)
                    {
                        var truePos = at + (ulong)i;
                        if (truePos >= gapEnd) break;
                        if (truePos < skipUntil || !LooksLikeVolumeStart(chunk, i)) continue;
                        // Near the disk end the probe can be shorter than Probe, and Evaluate
                        // drops probes under 2048 bytes.
                        Evaluate(truePos, chunk.AsSpan(i, Math.Min(Probe, chunk.Length - i)).ToArray());
                    }
                }
            }
        }
        else
        {
            // A volume normally begins on a 1 MiB or cylinder boundary. Together with the
            // classic 63-sector track this covers what Windows lists as lost, without hunting.
            var candidates = new SortedSet<ulong> { 63UL * 512 };
            // A candidate is kept only if more than 4096 bytes remain after it. The SortedSet
            // merges offsets that are both MiB and cylinder multiples.
            for (var at = Mib; at + 4096 < size; at += Mib) candidates.Add(at);
            for (var at = CylinderBytes; at + 4096 < size; at += CylinderBytes) candidates.Add(at);
            var read = 0;
            foreach (var at in candidates)
            {
                // Cancellation and progress are checked once per 256 candidates, counting skipped
                // ones too.
                if ((read++ & 0xff) == 0)
                {
                    if (ct.IsCancellationRequested) return result;
                    progress?.Report((double)at / size);
                }
                // Candidates are visited in ascending order, so everything below the resume point
                // was handled by the earlier run.
                if (at < resumeFrom) continue;
                result.Reached = at;
                if (at < skipUntil || Allocated(at)) continue;
                var probe = readAt(at, Probe);
                if (probe is not null) Evaluate(at, probe);
            }
        }

        result.Reached = size;
        result.Completed = true;
        progress?.Report(1);
        return result;
    }

    /// <summary>
    /// Returns null at or past the disk end, and otherwise shortens the request to the bytes that
    /// remain.
    /// </summary>
    private static byte[]? ReadClamped(FileStream stream, ulong diskSize, ulong offset, int count)
    {
        if (offset >= diskSize) return null;
        return PartitionRecords.Read(stream, diskSize, offset, (int)Math.Min((ulong)count, diskSize - offset));
    }

    /// <summary>
    /// Ranges arrive sorted by offset. The cursor keeps the furthest end seen, so a nested or
    /// overlapping range produces no gap: after (1 MiB, 100 MiB) and (50 MiB, 80 MiB), the next gap
    /// starts at 100 MiB.
    /// </summary>
    private static IEnumerable<(ulong Offset, ulong End)> Gaps(List<(ulong Offset, ulong End)> ranges, ulong size)
    {
        var cursor = 0UL;
        foreach (var r in ranges)
        {
            if (r.Offset > cursor) yield return (cursor, Math.Min(r.Offset, size));
            cursor = Math.Max(cursor, r.End);
        }
        if (cursor < size) yield return (cursor, size);
    }

    /// <summary>
    /// Compares each byte with the character code, so only ASCII text matches. Text running past
    /// the buffer never matches.
    /// </summary>
    private static bool Text(byte[] b, int at, string s)
    {
        if (at + s.Length > b.Length) return false;
        for (var i = 0; i < s.Length; i++)
            if (b[at + i] != s[i]) return false;
        return true;
    }

    /// <summary>
    /// A cheap filter for the deep scan; Detect repeats the checks with the sector-size and cluster
    /// tests.
    /// </summary>
    internal static bool LooksLikeVolumeStart(byte[] b, int at)
    {
        if (at + 512 > b.Length) return false;
        // Resident and reserved space is typically zeroed, which this test skips quickly.
        if (b[at + 510] != 0x55 || b[at + 511] != 0xAA) return false;
        var sector = b.AsSpan(at);
        return sector.Slice(3, 8).SequenceEqual("NTFS    "u8) || sector.Slice(3, 8).SequenceEqual("EXFAT   "u8) ||
            sector.Slice(82, 8).SequenceEqual("FAT32   "u8) || sector.Slice(54, 3).SequenceEqual("FAT"u8);
    }

    /// <summary>Looks at a small probe to confirm a real file system and how to size it.</summary>
    private static Kind Detect(byte[] p)
    {
        if (p[510] != 0x55 || p[511] != 0xaa) return Kind.None;
        // The bytes-per-sector field of the boot sector. Sector counts in Measure are multiplied
        // by it.
        var sector = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(11));
        if (Text(p, 3, "NTFS    "))
        {
            if (sector is not (512 or 1024 or 2048 or 4096) || p[13] == 0) return Kind.None;
            return Kind.Ntfs;
        }
        if (Text(p, 3, "EXFAT   "))
        {
            // The exFAT sector-size shift; 9 to 12 means 512 to 4096 bytes.
            var shift = p[108];
            return shift >= 9 && shift <= 12 ? Kind.ExFat : Kind.None;
        }
        if (sector is 512 or 1024 or 2048 or 4096 && p[13] != 0)
        {
            if (Text(p, 82, "FAT32   ")) return Kind.Fat32;
            if (Text(p, 54, "FAT")) return Kind.Fat;
        }
        return Kind.None;
    }

    /// <summary>
    /// For example, an exFAT volume length of 2,097,152 sectors with shift 9 gives 1 GiB.
    /// </summary>
    private static ulong Measure(byte[] p, Kind kind)
    {
        var sector = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(11));
        switch (kind)
        {
            case Kind.Ntfs: return BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(40)) * sector;
            case Kind.ExFat: return BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(72)) << p[108];
            default:
                // FAT16 stores its sector count at 19 and leaves the 32-bit field at zero.
                ulong small = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(19));
                return (small != 0 ? small : BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(32))) * sector;
        }
    }

    /// <summary>
    /// Only FAT32 and FAT carry a label here. A blank label or "NO NAME" yields an empty string.
    /// </summary>
    private static string Label(byte[] p, Kind kind)
    {
        var raw = kind == Kind.Fat32 ? Encoding.ASCII.GetString(p, 71, 11)
            : kind == Kind.Fat ? Encoding.ASCII.GetString(p, 43, 11) : "";
        var name = raw.TrimEnd('\0', ' ');
        return name == "NO NAME" ? "" : name;
    }

    private enum Kind { None, Ntfs, ExFat, Fat32, Fat }
}
