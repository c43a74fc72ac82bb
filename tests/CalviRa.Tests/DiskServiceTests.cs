/*
 * Checks the static helpers of DiskService: Parse turns JSON about disks, partitions and volumes
 * into sorted DiskInfo objects with the free gaps filled in. CreateBytes and ResizeBytes turn a
 * typed GB figure into a byte count that is aligned and kept within bounds. The remaining helpers
 * judge size ranges, labels, file system limits and health strings. Each test builds its own input
 * and shares no state with the others.
 */
using CalviRa.Services;
using Xunit;

namespace CalviRa.Tests;

public class DiskServiceTests
{
    const ulong MB = DiskService.MB, GB = DiskService.GB;

    [Fact]
    public void Parse_lays_out_partitions_and_free_space_by_offset()
    {
        // C: starts at 117 MB, right after the 100 MB EFI and the 16 MB MSR, and ends half a MB
        // past a whole MB. The GPT disk is 300000 bytes past a whole GB, so both bounds of the
        // free gap after C: have to round.
        ulong cSize = 60 * GB + MB / 2, cOffset = 117 * MB, gptSize = 100 * GB + 300000;
        // E: runs from 1 MB to 8 GB + 1 MB and the 16 GB extended partition follows it. The
        // logical drive starts 1 MB inside the extended one and takes 4 GB, which leaves 12 GB - 1
        // MB free inside it and 8 GB - 1 MB free after it, up to 32 GB.
        ulong extOffset = MB + 8 * GB, extSize = 16 * GB, logicalOffset = extOffset + MB, logicalSize = 4 * GB;
        // ConvertTo-Json may be preceded by other output, and prints a lone volume without brackets.
        var json = "WARNING: ignored\r\n{\"Disks\":[" +
            $"{{\"Number\":1,\"UniqueId\":\"MBR-1\",\"Name\":\"USB\",\"Size\":{32 * GB},\"Style\":\"MBR\",\"Bus\":\"USB\",\"Health\":\"Healthy\"}}," +
            $"{{\"Number\":0,\"UniqueId\":\"GPT-0\",\"Name\":\"SSD\",\"Size\":{gptSize},\"Style\":\"GPT\",\"IsBoot\":true,\"Media\":\"SSD\"}}," +
            $"{{\"Number\":2,\"UniqueId\":\"BAD-2\",\"Size\":{10 * GB},\"Style\":\"GPT\"}}]," +
            "\"Parts\":[" +
            $"{{\"Disk\":0,\"Number\":1,\"Offset\":{MB},\"Size\":{100 * MB},\"Type\":\"System\",\"IsSystem\":true}}," +
            $"{{\"Disk\":0,\"Number\":2,\"Offset\":{101 * MB},\"Size\":{16 * MB},\"Type\":\"Reserved\"}}," +
            $"{{\"Disk\":0,\"Number\":3,\"Offset\":{cOffset},\"Size\":{cSize},\"Type\":\"Basic\",\"Letter\":\"C\",\"IsBoot\":true,\"Guid\":\"{{c}}\"}}," +
            $"{{\"Disk\":1,\"Number\":1,\"Offset\":{MB},\"Size\":{8 * GB},\"Type\":\"IFS\",\"Letter\":\"E\"}}," +
            $"{{\"Disk\":1,\"Number\":2,\"Offset\":{extOffset},\"Size\":{extSize},\"Type\":\"Extended\"}}," +
            $"{{\"Disk\":1,\"Number\":5,\"Offset\":{logicalOffset},\"Size\":{logicalSize},\"Type\":\"Logical\",\"Letter\":\"F\"}}," +
            $"{{\"Disk\":2,\"Number\":1,\"Offset\":{MB},\"Size\":{4 * GB},\"Type\":\"Basic\"}}," +
            $"{{\"Disk\":2,\"Number\":2,\"Offset\":{2 * GB},\"Size\":{4 * GB},\"Type\":\"Basic\"}}]," +
            $"\"Vols\":{{\"Letter\":\"C\",\"Label\":\"Windows\",\"FS\":\"NTFS\",\"Size\":{cSize},\"Free\":{20 * GB}}}}}";

        var disks = DiskService.Parse(json);

        // Disks come out sorted by Number even though the JSON lists disk 1 first.
        Assert.Equal([0, 1, 2], disks.Select(d => d.Number));
        var gpt = disks[0];
        Assert.Equal(["EFI", "MSR", "C:", "Free"], gpt.Parts.Select(p => p.Short));
        var c = gpt.Parts[2];
        // Label and file system come from the volume with the same letter, and Used is its Size
        // minus Free: 60 GB + 0.5 MB - 20 GB.
        Assert.Equal(("Windows", "NTFS", cSize - 20 * GB), (c.Label, c.FileSystem, c.Used));
        // Free space starts on the next whole MB after C: and stops a MB before the end of a GPT disk.
        var free = gpt.Parts[3];
        // Worked through: C: ends at 60 GB + 117.5 MB, which rounds up to 60 GB + 118 MB. The size
        // is then floored to whole MBs, so the 300000 spare bytes are left out.
        var freeStart = (cOffset + cSize + MB - 1) / MB * MB;
        Assert.Equal((freeStart, (gptSize - MB - freeStart) / MB * MB), (free.Offset, free.Size));
        Assert.Equal(0UL, free.Offset % MB);

        var mbr = disks[1];
        // Free space inside the extended partition is listed as Logical, apart from the Free gap
        // after it. On MBR that gap runs right to the disk end.
        Assert.Equal(["E:", "Ext", "F:", "Logical", "Free"], mbr.Parts.Select(p => p.Short));
        Assert.False(mbr.Parts[1].ShowInBar);
        Assert.True(mbr.Parts.Where(p => p.ShowInBar).All(p => p.Type != "Extended"));
        var inside = mbr.Parts[3];
        Assert.True(inside.IsFree && inside.InExtended);
        Assert.Equal((logicalOffset + logicalSize, extOffset + extSize - logicalOffset - logicalSize), (inside.Offset, inside.Size));
        var after = mbr.Parts[4];
        Assert.False(after.InExtended);
        Assert.Equal((extOffset + extSize, 32 * GB - extOffset - extSize), (after.Offset, after.Size));

        // The second partition starts at 2 GB, inside the first one (1 MB to 4 GB + 1 MB). Parse
        // therefore gives this disk no parts and an error, while the other disks still parse.
        Assert.Empty(disks[2].Parts);
        Assert.Contains("overlapping", disks[2].LayoutError);
    }

    [Fact]
    public void Parse_shows_raw_and_offline_disks_as_one_block_and_refuses_no_json()
    {
        // An empty Style reads as RAW, and a RAW or offline disk is shown as one part covering the
        // whole disk.
        var disks = DiskService.Parse("{\"Disks\":[{\"Number\":0,\"UniqueId\":\"a\",\"Size\":1000,\"Style\":\"\"}," +
            "{\"Number\":1,\"UniqueId\":\"b\",\"Size\":2000,\"Style\":\"GPT\",\"IsOffline\":true}],\"Parts\":[]}");
        Assert.Equal(("RAW", "RAW", 1000UL), (disks[0].Style, disks[0].Parts.Single().Type, disks[0].Parts[0].Size));
        Assert.Equal("Offline", disks[1].Parts.Single().Type);
        Assert.Throws<InvalidOperationException>(() => DiskService.Parse("Access denied."));
    }

    [Fact]
    public void CreateBytes_snaps_to_the_whole_block_aligns_and_refuses_bad_sizes()
    {
        // The block is 123 bytes past 10 GB, so asking for all of it, or for 99 GB, gives the
        // block aligned down to 10 GB.
        var free = 10 * GB + 123;
        Assert.Equal(10 * GB, DiskService.CreateBytes(DiskService.BytesToGb(10 * GB), free));
        Assert.Equal(10 * GB, DiskService.CreateBytes(99, free));
        Assert.Equal(1536 * MB, DiskService.CreateBytes(1.5004, free));
        Assert.Throws<InvalidOperationException>(() => DiskService.CreateBytes(double.NaN, free));
        Assert.Throws<InvalidOperationException>(() => DiskService.CreateBytes(-1, free));
        // Both 0.01 GB and a 63 MB block are refused, so an accepted size lies above 63 MB.
        Assert.Throws<InvalidOperationException>(() => DiskService.CreateBytes(0.01, free));
        Assert.Throws<InvalidOperationException>(() => DiskService.CreateBytes(1, 63 * MB));
    }

    [Fact]
    public void ResizeBytes_snaps_to_the_bounds_and_refuses_what_leaves_the_range()
    {
        ulong min = 10 * GB + MB / 2, max = 50 * GB + 7;
        // Asking for the GB figure shown for a bound returns that exact bound, even though neither
        // bound is a whole MB.
        Assert.Equal(max, DiskService.ResizeBytes(DiskService.BytesToGb(max), min, max));
        Assert.Equal(min, DiskService.ResizeBytes(DiskService.BytesToGb(min), min, max));
        Assert.Equal(20 * GB, DiskService.ResizeBytes(20.0000001, min, max));
        // Just above min, but aligning down to a whole MB falls below it.
        Assert.Throws<InvalidOperationException>(() => DiskService.ResizeBytes(DiskService.BytesToGb(min) + 0.0001, min, max));
        Assert.Throws<InvalidOperationException>(() => DiskService.ResizeBytes(double.NaN, min, max));
        Assert.Throws<InvalidOperationException>(() => DiskService.ResizeBytes(20, max, max));
    }

    /// <summary>
    /// Accepted forms are plain numbers, an exponent, quoted numbers and a one-element array. A
    /// negative minimum, two ranges, a missing SizeMax or a min above max are refused.
    /// </summary>
    [Theory]
    [InlineData("{\"SizeMin\":100,\"SizeMax\":200}")]
    [InlineData("{\"SizeMin\":1.0E2,\"SizeMax\":200}")]
    [InlineData("{\"SizeMin\":-1,\"SizeMax\":200}", true)]
    [InlineData("{\"SizeMin\":\"100\",\"SizeMax\":\"200\"}")]
    [InlineData("[{\"SizeMin\":100,\"SizeMax\":200}]")]
    [InlineData("[{\"SizeMin\":100,\"SizeMax\":200},{\"SizeMin\":1,\"SizeMax\":2}]", true)]
    [InlineData("{\"SizeMin\":100}", true)]
    [InlineData("{\"SizeMin\":300,\"SizeMax\":200}", true)]
    public void ReadSupportedSize_reads_numbers_strings_and_one_range(string json, bool refused = false)
    {
        if (refused)
        {
            Assert.Throws<InvalidOperationException>(() => DiskService.ReadSupportedSize(json, out _, out _));
            return;
        }
        DiskService.ReadSupportedSize(json, out var min, out var max);
        Assert.Equal((100UL, 200UL), (min, max));
    }

    [Fact]
    public void LabelError_limits_each_file_system_after_trimming()
    {
        // Spaces are trimmed first, so 11 characters fit FAT32. Twelve fail on FAT32 and exFAT,
        // NTFS takes up to 32, and a colon is refused.
        Assert.Null(DiskService.LabelError("  ELEVENCHARS  ", "FAT32"));
        Assert.NotNull(DiskService.LabelError("TWELVE CHARS", "FAT32"));
        Assert.NotNull(DiskService.LabelError("TWELVE CHARS", "exFAT"));
        Assert.Null(DiskService.LabelError(new string('x', 32), "NTFS"));
        Assert.NotNull(DiskService.LabelError(new string('x', 33), "NTFS"));
        Assert.NotNull(DiskService.LabelError("a:b", "NTFS"));
    }

    [Fact]
    public void FitsFileSystem_and_HealthIsFault()
    {
        // FAT32 fits up to exactly 32 GB. Only Unhealthy counts as a fault.
        Assert.True(DiskService.FitsFileSystem("FAT32", 32 * GB));
        Assert.False(DiskService.FitsFileSystem("FAT32", 32 * GB + 1));
        Assert.True(DiskService.FitsFileSystem("NTFS", 4000 * GB));
        Assert.True(DiskService.HealthIsFault("Unhealthy"));
        Assert.All(new[] { "Healthy", "Warning", "Unknown", "" }, h => Assert.False(DiskService.HealthIsFault(h)));
    }
}
