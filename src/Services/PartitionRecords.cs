/*
 * Reads a physical disk's raw GPT and MBR partition structures, turns each entry into a
 * PartitionRecord, and decides whether that record could be written back as a new partition. Scan
 * opens the drive read-only and hands Parse a read callback, so Parse and everything below it
 * reach the disk only through that callback. Parse first works out the sector size. It then reads
 * the primary and backup GPT headers and the MBR with its extended chain, and merges duplicates.
 * Classify compares each record with disk.Parts to set Restorable and a Note, and Script later
 * turns one restorable record into a PowerShell command.
 */
namespace CalviRa.Services;

using System.Buffers.Binary;
using System.IO;

public static class PartitionRecords
{
    /// <summary>
    /// Bitwise CRC-32 with the reflected polynomial, starting from all ones and inverted at the
    /// end; ReadHeader compares it with the checksums stored in GPT headers and entry arrays.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = uint.MaxValue;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                // Each of the eight steps shifts one bit out, and when that bit was 1 the
                // polynomial is folded in.
                crc = (crc & 1) == 0 ? (crc >> 1) : 0xEDB88320 ^ (crc >> 1);
            }
        }
        return ~crc;
    }

    /// <summary>
    /// Refuses disks without a usable number, size or unique id, and offline disks, before opening
    /// anything, then maps open and read failures to InvalidOperationException with a message for
    /// the user.
    /// </summary>
    public static List<PartitionRecord> Scan(DiskInfo disk)
    {
        if (disk.Number < 0 || disk.Size == 0 || string.IsNullOrWhiteSpace(disk.UniqueId))
        {
            throw new InvalidOperationException("Disk identity is unavailable. Refresh and try again.");
        }
        if (disk.IsOffline)
        {
            throw new InvalidOperationException("This disk is offline, so its partition records were not read.");
        }

        var path = @"\\.\PhysicalDrive" + disk.Number;
        try
        {
            // FileShare.ReadWrite lets the open succeed while other handles keep the disk open for
            // writing; this handle itself only reads.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Every read goes through Read, which limits requests to disk.Size; the stream must
            // stay open until Parse returns because the lambda uses it.
            return Parse(disk, (offset, count) => Read(stream, disk.Size, offset, count));
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so this handler has to come before
            // the general IOException one or its message would never be used.
            throw new InvalidOperationException("That disk is no longer available. Refresh and try again.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new InvalidOperationException("Windows denied read access to the disk. Partition records were not read.");
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("The disk could not be read. " + ex.Message);
        }
    }

    public static List<PartitionRecord> Parse(DiskInfo disk, Func<ulong, int, byte[]?> readAt)
    {
        var found = new List<PartitionRecord>();
        // An unreadable start of disk gives a single Info record and no further reads.
        var sector0 = readAt(0, 512);
        if (sector0 == null)
        {
            found.Add(Info("Disk", "The start of the disk could not be read. No partition records were listed."));
            return found;
        }
        var sectorSize = 512;
        // A 4096-byte sector size is chosen only when no GPT signature sits at byte 512 but one is
        // found at byte 4096 or in the last 4096 bytes, where a backup header would lie; the end
        // probe needs at least 8192 bytes. Otherwise 512 is kept, including for disks with no GPT
        // at all.
        if (!IsGpt(readAt(512, 8)) && (IsGpt(readAt(4096, 8)) || (disk.Size >= 8192 && IsGpt(readAt(disk.Size - 4096, 8)))))
        {
            sectorSize = 4096;
        }
        var header = readAt((ulong)sectorSize, sectorSize);
        // A header without a signature still goes to ReadHeader when Windows reports the disk as
        // GPT, so the user sees why no entries were listed; a null read becomes an empty array for
        // the same reason.
        if (IsGpt(header) || disk.Style == "GPT")
        {
            found.AddRange(ReadHeader(disk, header ?? [], 1, sectorSize, "GPT primary", readAt, out var backup, out var trusted));
            var sectors = disk.Size / (ulong)sectorSize;
            if (sectors > 2)
            {
                // The backup location claimed by a verified primary is used only if it lies
                // strictly between LBA 1 and the sector count; otherwise the last sector is
                // assumed. For a 1 GiB disk with 512-byte sectors, sectors is 2097152 and the
                // fallback LBA is 2097151.
                var backupLba = trusted && backup > 1 && backup < sectors ? backup : sectors - 1;
                var backupHeader = readAt(backupLba * (ulong)sectorSize, sectorSize);
                if (!IsGpt(backupHeader))
                {
                    found.Add(Info("GPT backup", Loc.T("The backup GPT header could not be read.")));
                }
                else
                {
                    // The backup header must name backupLba as its own location, or ReadHeader
                    // rejects it.
                    found.AddRange(ReadHeader(disk, backupHeader, backupLba, sectorSize, "GPT backup", readAt, out _, out _));
                }
            }
        }
        // With 4096-byte sectors the whole first sector is read again, since sector0 holds only
        // 512 bytes; the signature and the four slots still sit in its first 512 bytes, and their
        // LBAs are scaled by 4096.
        var protective = sectorSize == 512 ? sector0 : readAt(0, sectorSize);
        if (protective is { } && HasMbr(protective))
        {
            found.AddRange(ReadMbr(disk, protective, sectorSize, readAt));
        }
        // Merging comes first so each distinct record carries one Note and one Restorable flag.
        var merged = Merge(found);
        // A layout error from Windows makes every real record list-only, overriding what Classify
        // decided; Info records, which have Size zero, keep their own notes.
        if (disk.LayoutError.Length > 0)
        {
            foreach (var record in merged.Where(r => r.Size != 0))
            {
                record.Restorable = false;
                record.Note = Loc.T("The current layout could not be verified, so this record is listed only. Nothing was changed.");
            }
        }
        return merged;
    }

    /// <summary>
    /// Throws unless the record is restorable, the disk is GPT or MBR, the type suits that style
    /// (one of the listed FAT or NTFS codes on MBR, basic data on GPT) and the range lies inside
    /// disk.Size.
    /// </summary>
    public static string Script(DiskInfo disk, PartitionRecord record)
    {
        if (!record.Restorable)
        {
            throw new InvalidOperationException(record.Note.Length > 0 ? record.Note : "This partition record cannot be restored.");
        }
        if (disk.Style is not ("GPT" or "MBR"))
        {
            throw new InvalidOperationException("Restore needs a GPT or MBR disk. Nothing was changed.");
        }
        if (disk.Style == "MBR" && record.MbrType is not (0x01 or 0x04 or 0x06 or 0x07 or 0x0B or 0x0C or 0x0E))
        {
            throw new InvalidOperationException("This MBR partition type is listed but not restored.");
        }
        if (disk.Style == "GPT" && !record.GptType.Equals(BasicData.ToString("B"), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only a basic-data GPT record can be restored.");
        }
        // Offset is checked first so disk.Size - record.Offset cannot wrap around, and comparing
        // against that difference avoids computing Offset + Size.
        if (record.Size == 0 || record.Offset > disk.Size || record.Size > disk.Size - record.Offset)
        {
            throw new InvalidOperationException("That partition record does not fit on the disk.");
        }

        // The record's range is passed to DiskSafety.FreeSpace as a free PartInfo, and the script
        // text it returns runs before New-Partition.
        var free = new PartInfo { Disk = disk.Number, IsFree = true, Offset = record.Offset, Size = record.Size, InExtended = record.InsideExtended };
        // The MBR type prints in decimal, so 0x0C becomes " -MbrType 12"; the GPT type string is
        // quoted with Ps.Q.
        var type = disk.Style == "GPT" ? " -GptType " + Ps.Q(record.GptType) : " -MbrType " + record.MbrType;
        return DiskSafety.FreeSpace(disk, free, record.Size) +
            $"New-Partition -DiskNumber {disk.Number} -Offset {record.Offset} -Size {record.Size}" + type + " -ErrorAction Stop | Out-Null;" +
            "'Partition entry written. The volume was not formatted. This does not guarantee that the original files are readable.';";
    }

    internal static byte[]? Read(FileStream stream, ulong diskSize, ulong offset, int count)
    {
        // Requests over 8 MiB, of zero length, past the end of the disk, or beyond a signed stream
        // position return null rather than throwing.
        if (count <= 0 || count > 8 * 1024 * 1024 || offset > diskSize ||
            (ulong)count > diskSize - offset || offset > long.MaxValue)
        {
            return null;
        }
        try
        {
            // The loop keeps reading because Stream.Read may return fewer bytes than asked; a zero
            // return before the count is reached fails the whole request.
            stream.Position = (long)offset;
            var data = new byte[count];
            var done = 0;
            while (done < count)
            {
                var read = stream.Read(data, done, count - done);
                if (read <= 0)
                {
                    return null;
                }
                done += read;
            }
            return data;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Validates a GPT header in a fixed order: signature and length, declared size, header CRC,
    /// self-location, entry table shape, table position, then entries CRC. The first failure yields
    /// one Info record. trusted becomes true once self-location passes, so the caller may use
    /// backupLba even if the entry table fails later.
    /// </summary>
    private static List<PartitionRecord> ReadHeader(DiskInfo disk, byte[] header, ulong expectedLba, int sector, string source, Func<ulong, int, byte[]?> readAt, out ulong backupLba, out bool trusted)
    {
        backupLba = 0;
        trusted = false;
        var found = new List<PartitionRecord>();
        if (header.Length < 92 || !IsGpt(header))
        {
            found.Add(Info(source, "The GPT header could not be read."));
            return found;
        }
        var headerSize = U32(header, 12);
        // The declared size must be at least 92 bytes and fit in the bytes read, since the CRC
        // covers exactly that many bytes.
        if (headerSize < 92 || headerSize > (uint)header.Length)
        {
            found.Add(Info(source, "The GPT header size is not usable, so its entries were not used."));
            return found;
        }
        var values = header.AsSpan(0, (int)headerSize).ToArray();
        var headerCrc = U32(values, 16);
        // The CRC is taken over a copy of the declared length with bytes 16 to 19 zeroed, the form
        // in which the stored checksum is defined, leaving header itself unchanged.
        values[16] = values[17] = values[18] = values[19] = 0;
        if (Crc32(values) != headerCrc)
        {
            found.Add(Info(source, Loc.T("A GPT header signature was found but the checksum does not match, so its entries were not used.")));
            return found;
        }
        // A header must name its own LBA, 1 for the primary and backupLba for the backup, which
        // rejects a signature found at the wrong place.
        if (U64(header, 24) != expectedLba)
        {
            found.Add(Info(source, "The GPT header is not at the location it claims, so its entries were not used."));
            return found;
        }
        backupLba = U64(header, 32);
        trusted = true;
        var count = U32(header, 80);
        var entrySize = U32(header, 84);
        var entriesCrc = U32(header, 88);
        var tableStart = U64(header, 72);
        // Only 128-byte entries and at most 128 of them are accepted, which bounds the table read
        // at 16384 bytes.
        if (entrySize != 128 || count == 0 || count > 128)
        {
            found.Add(Info(source, "The GPT entry table size is not usable, so entries were not used."));
            return found;
        }
        // tableStart is compared in sectors, so with 512-byte sectors on a 1 GiB disk anything
        // from 2097152 up is refused; readAt still rejects a table that starts inside but runs
        // past the end.
        if (tableStart >= disk.Size / (ulong)sector)
        {
            found.Add(Info(source, "The GPT entry table is outside the disk, so entries were not used."));
            return found;
        }
        var entries = readAt(tableStart * (ulong)sector, (int)(count * entrySize));
        if (entries == null)
        {
            found.Add(Info(source, "The GPT partition entries could not be read."));
            return found;
        }
        if (Crc32(entries) != entriesCrc)
        {
            found.Add(Info(source, Loc.T("The GPT partition entries do not match their checksum, so they were not used.")));
            return found;
        }
        for (var slot = 0; slot < (int)count; slot++)
        {
            var entry = slot * 128;
            // An all-zero type GUID marks an unused slot.
            var type = new Guid(entries.AsSpan(entry, 16));
            if (type == Guid.Empty)
            {
                continue;
            }
            var first = U64(entries, entry + 32);
            var last = U64(entries, entry + 40);
            if (last < first)
            {
                continue;
            }
            ulong offset;
            ulong size;
            try
            {
                offset = checked(first * (ulong)sector);
                // Both LBAs are inclusive, hence the +1: first 2048 and last 206847 with 512-byte
                // sectors give offset 1048576 and size 104857600.
                size = checked((last - first + 1) * (ulong)sector);
            }
            catch (OverflowException)
            {
                continue;
            }
            var record = new PartitionRecord { Offset = offset, Size = size, Source = source, GptType = type.ToString("B"), TypeName = GptName(type) };
            Classify(disk, record);
            found.Add(record);
        }
        return found;
    }

    /// <summary>
    /// Lists each used primary slot except type 0xEE; an extended container (0x05 or 0x0F) is
    /// listed itself and then its chain of logical records is followed.
    /// </summary>
    private static List<PartitionRecord> ReadMbr(DiskInfo disk, byte[] sector, int sectorSize, Func<ulong, int, byte[]?> readAt)
    {
        var found = new List<PartitionRecord>();
        foreach (var (type, lba, count) in Slots(sector))
        {
            if (type == 0xEE || !TryScale(lba, sectorSize, out var offset) || !TryScale(count, sectorSize, out var size))
            {
                continue;
            }
            if (type is 0x05 or 0x0F)
            {
                var container = MbrRecord(offset, size, type, "MBR");
                Classify(disk, container);
                found.Add(container);
                WalkExtended(disk, offset, offset + size, sectorSize, readAt, found);
                continue;
            }
            var record = MbrRecord(offset, size, type, "MBR");
            Classify(disk, record);
            found.Add(record);
        }
        return found;
    }

    /// <summary>
    /// Follows the extended boot record chain from the container. In each EBR the first
    /// non-extended slot is a logical partition whose LBA is relative to that EBR, and the first
    /// extended slot links to the next EBR relative to the container start. The walk stops after 24
    /// EBRs, on a repeated address, on a link that does not move forward or leaves the container,
    /// or on an unreadable EBR, which adds an Info record.
    /// </summary>
    private static void WalkExtended(DiskInfo disk, ulong container, ulong containerEnd, int sectorSize, Func<ulong, int, byte[]?> readAt, List<PartitionRecord> found)
    {
        var ebr = container;
        var seen = new HashSet<ulong>();
        for (var depth = 0; depth < 24 && seen.Add(ebr); depth++)
        {
            var sector = readAt(ebr, sectorSize);
            if (sector == null || !HasMbr(sector))
            {
                found.Add(Info("MBR extended", "An extended boot record could not be read. Logical partitions after that point are not listed."));
                return;
            }
            Slot? logical = null;
            Slot? next = null;
            foreach (var slot in Slots(sector))
            {
                if (slot.Type is 0x05 or 0x0F)
                {
                    next ??= slot;
                }
                else
                {
                    logical ??= slot;
                }
            }
            if (logical is { } local && TryScale(local.Lba, sectorSize, out var logicalOffset) && TryScale(local.Sectors, sectorSize, out var logicalSize))
            {
                var record = MbrRecord(ebr + logicalOffset, logicalSize, local.Type, "MBR logical record");
                Classify(disk, record);
                found.Add(record);
            }
            if (next is not { } link || !TryScale(link.Lba, sectorSize, out var nextOffset))
            {
                return;
            }
            // Example: a container at 1048576 with 512-byte sectors and link LBA 4096 puts the
            // next EBR at 1048576 + 2097152 = 3145728.
            var nextEbr = container + nextOffset;
            if (nextEbr <= ebr || nextEbr >= containerEnd)
            {
                return;
            }
            ebr = nextEbr;
        }
    }

    /// <summary>
    /// Sets Note on every record and Restorable only when every check passes in turn: inside the
    /// disk, not identical to a current partition (then AlreadyPresent), not overlapping one, not
    /// crossing an extended boundary, a data type, a non-RAW disk, and exactly one covering free
    /// region that suits its position. The first failing check decides the note.
    /// </summary>
    private static void Classify(DiskInfo disk, PartitionRecord record)
    {
        if (record.Size == 0 || record.Offset > disk.Size || record.Size > disk.Size - record.Offset)
        {
            record.Note = Loc.T("This record extends past the disk, so it will not be restored.");
            return;
        }
        // Extended containers and free, RAW, Offline and Held entries do not count as current
        // partitions, so a record inside an extended partition is not rejected as overlapping its
        // container.
        var current = disk.Parts.Where(p => !p.IsFree && p.Size != 0 && p.Type is not "Extended" and not "RAW" and not "Offline" and not "Held").ToList();
        if (current.Any(p => p.Offset == record.Offset && p.Size == record.Size))
        {
            record.AlreadyPresent = true;
            record.Note = Loc.T("This record matches a partition that is already on the disk.");
            return;
        }
        if (current.Any(p => Hits(p, record.Offset, record.Size)))
        {
            record.Note = Loc.T("This record overlaps a current partition, so it will not be restored.");
            return;
        }
        var extended = disk.Parts.Where(p => p.Type == "Extended").ToList();
        var inside = extended.Any(p => Hits(p, record.Offset, record.Size));
        // wholly holds when exactly one extended partition contains the whole range; touching one
        // without lying wholly inside it counts as crossing.
        var wholly = extended.Count(p => Covers(p, record.Offset, record.Size)) == 1;
        if (inside && !wholly)
        {
            record.Note = Loc.T("This record crosses an extended partition boundary, so it will not be restored.");
            return;
        }
        if (!DataType(record))
        {
            record.Note = Loc.F("{0} is listed and is not restored.", record.TypeName);
            return;
        }
        var free = disk.Parts.Where(p => p.IsFree && Covers(p, record.Offset, record.Size)).ToList();
        if (disk.Style == "RAW" || disk.Parts.Any(p => p.Type == "RAW"))
        {
            record.Note = Loc.T("Windows reports no partition table. The record is listed. Restore stays off so this scan does not write a new partition table.");
            return;
        }
        // A record inside an extended partition needs a free region marked InExtended, and one
        // outside needs a region not so marked; two or more covering regions are also refused.
        if (free.Count != 1 || free[0].InExtended != wholly)
        {
            record.Note = Loc.T("This record does not sit in free space this app can use. Nothing was changed.");
            return;
        }
        record.InsideExtended = free[0].InExtended;
        record.Restorable = true;
        record.Note = record.InsideExtended
            ? Loc.T("Unused record inside the extended partition. Restoring writes the partition entry and does not format it. The original files may still be unreadable.")
            : Loc.T("Unused record in free space. Restoring writes the partition entry and does not format it. The original files may still be unreadable.");
    }

    /// <summary>
    /// The MBR codes here are the same set Script accepts.
    /// </summary>
    private static bool DataType(PartitionRecord record) => record.MbrType is 0x01 or 0x04 or 0x06 or 0x07 or 0x0B or 0x0C or 0x0E || record.GptType.Equals(BasicData.ToString("B"), StringComparison.OrdinalIgnoreCase);

    private static string GptName(Guid type) => type switch
    {
        var value when value == BasicData => "Basic data",
        var value when value == EfiSystem => "EFI system",
        var value when value == Reserved => "Microsoft reserved",
        var value when value == Recovery => "Windows recovery",
        _ => "Other GPT type",
    };

    private static PartitionRecord MbrRecord(ulong offset, ulong size, int type, string source) => new()
    {
        Offset = offset,
        Size = size,
        MbrType = type,
        Source = source,
        TypeName = type switch
        {
            0x01 => "FAT12",
            0x04 or 0x06 or 0x0E => "FAT16",
            0x0B or 0x0C => "FAT32",
            0x07 => "NTFS or exFAT",
            0x05 or 0x0F => "Extended",
            _ => "MBR type " + type.ToString("X2"),
        },
    };

    /// <summary>
    /// Joins records with equal offset, size and type fields, keeping the first and appending the
    /// other sources, so a partition in both GPT copies shows as "GPT primary and GPT backup".
    /// Records of size zero are never joined.
    /// </summary>
    private static List<PartitionRecord> Merge(List<PartitionRecord> items)
    {
        var merged = new List<PartitionRecord>();
        foreach (var item in items)
        {
            if (item.Size == 0)
            {
                merged.Add(item);
                continue;
            }
            var existing = merged.FirstOrDefault(r => r.Size == item.Size && r.Offset == item.Offset &&
                r.TypeName == item.TypeName && r.GptType == item.GptType && r.MbrType == item.MbrType);
            if (existing == null)
            {
                merged.Add(item);
                continue;
            }
            if (!existing.Source.Contains(item.Source, StringComparison.Ordinal))
            {
                existing.Source += " and " + item.Source;
            }
        }
        return merged;
    }

    /// <summary>
    /// Info records have Size zero, which is how Parse and Merge tell them from real entries.
    /// </summary>
    private static PartitionRecord Info(string source, string note) => new PartitionRecord { Source = source, Note = note, TypeName = "Unreadable" };

    /// <summary>
    /// Null and arrays shorter than eight bytes are not GPT.
    /// </summary>
    private static bool IsGpt(byte[]? data) => data is { Length: >= 8 } && data.AsSpan(0, 8).SequenceEqual("EFI PART"u8);

    /// <summary>
    /// Checks the 0x55 0xAA signature at bytes 510 and 511, which needs at least 512 bytes.
    /// </summary>
    private static bool HasMbr(byte[] data) => data.Length >= 512 && data[510] == 0x55 && data[511] == 0xAA;

    private readonly record struct Slot(int Type, uint Lba, uint Sectors);

    /// <summary>
    /// The four 16-byte slots start at 446 + 16 × i, so slot 2 starts at 478; the type byte is at
    /// +4, the start LBA at +8 and the sector count at +12. Slots with a zero type, LBA or count
    /// are left out.
    /// </summary>
    private static IEnumerable<Slot> Slots(byte[] sector)
    {
        for (var i = 0; i < 4; i++)
        {
            var offset = 446 + i * 16;
            var type = sector[offset + 4];
            var lba = BitConverter.ToUInt32(sector, offset + 8);
            var count = BitConverter.ToUInt32(sector, offset + 12);
            if (type != 0 && lba != 0 && count != 0)
            {
                yield return new Slot(type, lba, count);
            }
        }
    }

    /// <summary>
    /// Converts a sector number or count to bytes, reporting overflow as false instead of throwing.
    /// </summary>
    private static bool TryScale(uint value, int sector, out ulong bytes)
    {
        try
        {
            bytes = checked(value * (ulong)sector);
            return true;
        }
        catch (OverflowException)
        {
            bytes = 0;
            return false;
        }
    }

    /// <summary>
    /// Covers needs the range wholly inside outer; both Covers and Hits are false for empty ranges
    /// or for sums that overflow.
    /// </summary>
    private static bool Covers(PartInfo outer, ulong offset, ulong size) => size > 0 && outer.Size > 0 && offset >= outer.Offset && Fits(offset, size) && Fits(outer.Offset, outer.Size) && offset + size <= outer.Offset + outer.Size;

    /// <summary>
    /// Hits tests overlap of half-open ranges, so outer at 100 with size 50 and a range at 150 with
    /// size 10 do not hit.
    /// </summary>
    private static bool Hits(PartInfo outer, ulong offset, ulong size) => size > 0 && outer.Size > 0 && Fits(offset, size) && Fits(outer.Offset, outer.Size) && offset < outer.Offset + outer.Size && outer.Offset < offset + size;

    private static bool Fits(ulong offset, ulong size)
    {
        try { _ = checked(offset + size); return true; } catch (OverflowException) { return false; }
    }

    /// <summary>
    /// BitConverter reads in the machine's byte order.
    /// </summary>
    private static uint U32(byte[] bytes, int offset) => BitConverter.ToUInt32(bytes, offset);

    private static ulong U64(byte[] bytes, int offset) => BitConverter.ToUInt64(bytes, offset);

    /// <summary>
    /// BasicData is also the only GPT type DataType and Script accept.
    /// </summary>
    private static readonly Guid BasicData = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    private static readonly Guid EfiSystem = new("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
    private static readonly Guid Reserved = new("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
    private static readonly Guid Recovery = new("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");
}
