/*
 * Builds small disk images in memory (GPT with primary and backup tables, MBR with an extended
 * chain, and boot sectors in free space) and checks PartitionRecords.Parse,
 * PartitionRecords.Script and LostPartitionFinder.Search against them. Parse and Search read only
 * through a callback that takes an offset and a count and returns bytes or null, so each test
 * passes Image.Read or a wrapper over a temporary file. A search stopped by its token can be
 * resumed from the offset it reached.
 */
using System.Buffers.Binary;
using System.Text;
using CalviRa.Services;
using Xunit;

namespace CalviRa.Tests;

public class RecoverTests
{
    const ulong MB = DiskService.MB;
    static readonly Guid BasicData = new("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");

    /// <summary>A disk image that holds only the sectors written to it; everything else reads as zeros.</summary>
    sealed class Image(ulong size)
    {
        /// <summary>
        /// Blocks are kept whole, keyed by start offset, so a second write at the same offset
        /// replaces the first.
        /// </summary>
        readonly Dictionary<ulong, byte[]> _blocks = [];
        public ulong Size => size;

        public void Write(ulong offset, byte[] data) => _blocks[offset] = data;

        public void Save(FileStream stream)
        {
            stream.SetLength((long)size);
            foreach (var (at, data) in _blocks)
            {
                stream.Position = (long)at;
                stream.Write(data);
            }
        }

        public byte[]? Read(ulong offset, int count)
        {
            // A read past the image end returns null. Otherwise each stored block is clipped to
            // the window, and anything unwritten stays zero.
            if (offset + (ulong)count > size) return null;
            var buffer = new byte[count];
            foreach (var (at, data) in _blocks)
            {
                var from = Math.Max(at, offset);
                var to = Math.Min(at + (ulong)data.Length, offset + (ulong)count);
                if (from < to) data.AsSpan((int)(from - at), (int)(to - from)).CopyTo(buffer.AsSpan((int)(from - offset)));
            }
            return buffer;
        }
    }

    static byte[] Boot()
    {
        var sector = new byte[512];
        // 0x55 0xAA in the last two bytes is the standard boot-sector signature.
        sector[510] = 0x55;
        sector[511] = 0xAA;
        return sector;
    }

    static void Slot(byte[] sector, int slot, byte type, uint lba, uint count)
    {
        // MBR entries are 16 bytes from byte 446: type at +4, first sector at +8 and sector count
        // at +12, all little-endian.
        var at = 446 + slot * 16;
        sector[at + 4] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(at + 8), lba);
        BinaryPrimitives.WriteUInt32LittleEndian(sector.AsSpan(at + 12), count);
    }

    /// <summary>64 MiB GPT disk: a listed 16 MiB partition at 1 MiB and an unlisted 8 MiB one at 24 MiB.</summary>
    static (DiskInfo, Image) Gpt(bool damagePrimary = false)
    {
        var image = new Image(64 * MB);
        var protective = Boot();
        // The protective 0xEE entry that a GPT disk keeps in its MBR.
        Slot(protective, 0, 0xEE, 1, uint.MaxValue);
        image.Write(0, protective);

        // 128 entries of 128 bytes each: the type GUID at 0, the first sector at 32 and the last
        // sector at 40.
        var entries = new byte[128 * 128];
        void Entry(int slot, ulong first, ulong last)
        {
            BasicData.TryWriteBytes(entries.AsSpan(slot * 128));
            BinaryPrimitives.WriteUInt64LittleEndian(entries.AsSpan(slot * 128 + 32), first);
            BinaryPrimitives.WriteUInt64LittleEndian(entries.AsSpan(slot * 128 + 40), last);
        }
        // Sector 2048 is 1 MiB and 32768 sectors are 16 MiB, the listed partition. Sector 49152 is
        // 24 MiB and 16384 sectors are 8 MiB, the unlisted one.
        Entry(0, 2048, 2048 + 32768 - 1);
        Entry(1, 49152, 49152 + 16384 - 1);
        // The last sector, 131071, holds the backup header, and its table sits 32 sectors (16 KiB)
        // before it.
        ulong last = 64 * MB / 512 - 1;
        void Header(ulong lba, ulong backup, ulong table)
        {
            var h = new byte[512];
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(12), 92);
            BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(24), lba);
            BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(32), backup);
            BinaryPrimitives.WriteUInt64LittleEndian(h.AsSpan(72), table);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(80), 128);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(84), 128);
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(88), PartitionRecords.Crc32(entries));
            // The header checksum is taken last, over the first 92 bytes, while its own field at
            // 16 is still zero.
            BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), PartitionRecords.Crc32(h.AsSpan(0, 92)));
            image.Write(lba * 512, h);
            image.Write(table * 512, entries);
        }
        Header(1, last, 2);
        Header(last, 1, last - 32);
        if (damagePrimary)
        {
            var h = image.Read(512, 512)!;
            h[16] ^= 0xFF;
            image.Write(512, h);
        }

        var disk = new DiskInfo { Number = 2, UniqueId = "GPT-2", Size = 64 * MB, Style = "GPT" };
        disk.Parts.Add(new PartInfo { Disk = 2, Number = 1, Offset = MB, Size = 16 * MB, Type = "Basic" });
        // The gap from 17 MiB stops at 63 MiB, a MB before the end, and it holds the unlisted
        // partition.
        disk.Parts.Add(new PartInfo { Disk = 2, Number = -1, Offset = 17 * MB, Size = 46 * MB, IsFree = true });
        return (disk, image);
    }

    [Fact]
    public void Parse_merges_both_GPT_tables_and_offers_the_unlisted_entry()
    {
        var (disk, image) = Gpt();

        var records = PartitionRecords.Parse(disk, image.Read);

        Assert.Equal(2, records.Count);
        Assert.All(records, r => Assert.Equal("GPT primary and GPT backup", r.Source));
        Assert.True(records[0].AlreadyPresent);
        // The 1 MiB record matches the listed partition, so it is not offered for restore.
        Assert.False(records[0].Restorable);
        Assert.Equal((24 * MB, 8 * MB, "Basic data"), (records[1].Offset, records[1].Size, records[1].TypeName));
        Assert.True(records[1].Restorable);

        var script = PartitionRecords.Script(disk, records[1]);
        // The script first checks that exactly the 8 MiB span is still free.
        Assert.StartsWith(DiskSafety.FreeSpace(disk, new PartInfo { Disk = 2, IsFree = true, Offset = 24 * MB, Size = 8 * MB }, 8 * MB), script);
        Assert.Contains($"New-Partition -DiskNumber 2 -Offset {24 * MB} -Size {8 * MB} -GptType '{{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}}'", script);
        Assert.DoesNotContain("Format-Volume", script);
    }

    [Fact]
    public void Parse_reports_a_damaged_primary_header_and_reads_the_backup()
    {
        var (disk, image) = Gpt(damagePrimary: true);

        var records = PartitionRecords.Parse(disk, image.Read);

        // The damaged header becomes one zero-size note, and both entries come from the backup
        // alone.
        var info = Assert.Single(records, r => r.Size == 0);
        Assert.Equal("GPT primary", info.Source);
        Assert.Contains("checksum does not match", info.Note);
        Assert.Equal(["GPT backup", "GPT backup"], records.Where(r => r.Size > 0).Select(r => r.Source));
    }

    [Fact]
    public void Parse_walks_the_extended_chain_of_an_MBR_disk()
    {
        var image = new Image(128 * MB);
        var mbr = Boot();
        // Worked through: the extended partition starts at sector 20480, 10 MiB. Its first EBR
        // lists a drive 2048 sectors past itself, at 11 MiB, and links the next EBR 16384 sectors
        // past the extended start, at 18 MiB. That EBR's drive starts at 19 MiB and spans 8192
        // sectors, 4 MiB.
        Slot(mbr, 0, 0x07, 2048, 16384);
        Slot(mbr, 1, 0x0F, 20480, 81920);
        image.Write(0, mbr);
        var first = Boot();
        Slot(first, 0, 0x07, 2048, 8192);
        Slot(first, 1, 0x05, 16384, 10240);
        image.Write(10 * MB, first);
        var second = Boot();
        Slot(second, 0, 0x0B, 2048, 8192);
        image.Write(18 * MB, second);
        var disk = new DiskInfo { Number = 1, UniqueId = "MBR-1", Size = 128 * MB, Style = "MBR" };

        var records = PartitionRecords.Parse(disk, image.Read);

        Assert.Equal(
            [("MBR", MB, "NTFS or exFAT"), ("MBR", 10 * MB, "Extended"), ("MBR logical record", 11 * MB, "NTFS or exFAT"), ("MBR logical record", 19 * MB, "FAT32")],
            records.Select(r => (r.Source, r.Offset, r.TypeName)));
        Assert.Equal(4 * MB, records[3].Size);
    }

    [Fact]
    public void Script_refuses_records_it_cannot_restore()
    {
        var (disk, _) = Gpt();
        var listed = new PartitionRecord { Offset = MB, Size = 16 * MB, Note = "This record matches a partition that is already on the disk." };
        // A record not marked restorable is refused, with its note as the message.
        Assert.Equal(listed.Note, Assert.Throws<InvalidOperationException>(() => PartitionRecords.Script(disk, listed)).Message);
        var efi = new PartitionRecord { Offset = 24 * MB, Size = 8 * MB, Restorable = true, GptType = "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}" };
        // An EFI type record, a record ending at 68 MiB on a 64 MiB disk, and any record on a RAW
        // disk are refused.
        Assert.Throws<InvalidOperationException>(() => PartitionRecords.Script(disk, efi));
        var past = new PartitionRecord { Offset = 60 * MB, Size = 8 * MB, Restorable = true, GptType = BasicData.ToString("B") };
        Assert.Throws<InvalidOperationException>(() => PartitionRecords.Script(disk, past));
        var raw = new DiskInfo { Number = 2, UniqueId = "GPT-2", Size = 64 * MB, Style = "RAW" };
        Assert.Throws<InvalidOperationException>(() => PartitionRecords.Script(raw, past));
    }

    /// <summary>256 MiB disk: an NTFS boot sector inside the listed partition at 1 MiB, and in free space
    /// an NTFS volume of 32 MiB at 64 MiB and a FAT32 one of 16 MiB at 128 MiB.</summary>
    static (DiskInfo, List<PartitionRecord>, Image) Lost()
    {
        var image = new Image(256 * MB);
        static byte[] Ntfs(ulong bytes)
        {
            var b = Boot();
            // NTFS fields: name at 3, bytes per sector at 11, sectors per cluster at 13 and total
            // sectors at 40. FAT32 keeps its total at 32, its label at 71 and its type name at 82.
            Encoding.ASCII.GetBytes("NTFS    ").CopyTo(b, 3);
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(11), 512);
            b[13] = 8;
            BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(40), bytes / 512);
            return b;
        }
        // This sector lies inside the listed partition, so the search must skip it.
        image.Write(MB, Ntfs(32 * MB));
        image.Write(64 * MB, Ntfs(32 * MB));
        var fat = Boot();
        BinaryPrimitives.WriteUInt16LittleEndian(fat.AsSpan(11), 512);
        fat[13] = 8;
        BinaryPrimitives.WriteUInt32LittleEndian(fat.AsSpan(32), (uint)(16 * MB / 512));
        Encoding.ASCII.GetBytes("DATA       ").CopyTo(fat, 71);
        Encoding.ASCII.GetBytes("FAT32   ").CopyTo(fat, 82);
        image.Write(128 * MB, fat);
        var disk = new DiskInfo { Number = 1, UniqueId = "HDD", Size = 256 * MB, Style = "MBR" };
        return (disk, [new PartitionRecord { Offset = MB, Size = 32 * MB }], image);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Search_finds_boot_sectors_in_free_space_only(bool deep)
    {
        var (disk, listed, image) = Lost();
        // Read as the app reads a drive: PartitionRecords.Read on a FileStream, clamped to the disk
        // size as LostPartitionFinder.ReadClamped is.
        using var stream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        image.Save(stream);
        byte[]? ReadClamped(ulong offset, int count) => offset >= disk.Size ? null :
            PartitionRecords.Read(stream, disk.Size, offset, (int)Math.Min((ulong)count, disk.Size - offset));

        var result = LostPartitionFinder.Search(disk, listed, deep, 0, ReadClamped, null, CancellationToken.None);

        Assert.True(result.Completed);
        // Deep or not, the search reaches the disk end and finds only the two volumes in free
        // space. It takes their sizes from the boot sectors and shows the FAT32 label.
        Assert.Equal(disk.Size, result.Reached);
        Assert.Equal([(64 * MB, 32 * MB, "NTFS", 7), (128 * MB, 16 * MB, "FAT32 · DATA", 12)],
            result.Found.Select(r => (r.Offset, r.Size, r.TypeName, r.MbrType)));
        Assert.All(result.Found, r => Assert.True(r.Restorable));
    }

    [Fact]
    public void A_stopped_full_search_resumes_where_it_reached()
    {
        var (disk, listed, image) = Lost();
        using var stop = new CancellationTokenSource();
        byte[]? StopAfter96(ulong offset, int count)
        {
            // Cancelling once a read reaches 96 MiB stops the search after the 64 MiB volume and
            // before the 128 MiB one.
            if (offset >= 96 * MB) stop.Cancel();
            return image.Read(offset, count);
        }

        var first = LostPartitionFinder.Search(disk, listed, true, 0, StopAfter96, null, stop.Token);

        Assert.False(first.Completed);
        Assert.InRange(first.Reached, 96 * MB, 128 * MB - 1);
        Assert.Equal([64 * MB], first.Found.Select(r => r.Offset));

        // Resuming from Reached finds the FAT32 volume without repeating the NTFS one.
        var rest = LostPartitionFinder.Search(disk, listed, true, first.Reached, image.Read, null, CancellationToken.None);

        Assert.True(rest.Completed);
        Assert.Equal([128 * MB], rest.Found.Select(r => r.Offset));
    }
}
