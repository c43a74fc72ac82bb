/*
 * Checks VolumeMigration.Plan. It builds a PowerShell script that checks the source and the target
 * gap, creates and formats a new partition in that gap and copies one volume's files onto it with
 * robocopy, plus a summary for the user. The source disk is only read.
 */
using CalviRa.Services;
using Xunit;

namespace CalviRa.Tests;

public class MigrationTests
{
    const ulong MB = DiskService.MB, GB = DiskService.GB;

    static readonly DiskInfo Source = new() { Number = 0, UniqueId = "SSD", Size = 200 * GB, Style = "GPT" };
    static readonly DiskInfo Target = new() { Number = 1, UniqueId = "USB", Size = 64 * GB, Style = "MBR", Name = "Stick" };

    static PartInfo Windows() => new()
    {
        Disk = 0, Number = 3, Offset = GB, Size = 100 * GB, Used = 20 * GB, Type = "Basic", Letter = "C", Label = "Windows",
        FileSystem = "NTFS", IsBoot = true,
    };

    static PartInfo Free(ulong size) => new() { Disk = 1, Number = -1, IsFree = true, Offset = MB, Size = size };

    [Fact]
    public void Plan_copies_the_volume_onto_a_new_partition_filling_the_free_space()
    {
        // 300 KB past 40 GB is less than a MB, so the new partition is aligned down to exactly 40
        // GB.
        var free = Free(40 * GB + 300 * 1024);

        var plan = VolumeMigration.Plan(Source, Windows(), Target, free, "exFAT", " Backup ");

        // Copying C: is allowed: the source is only read.
        Assert.StartsWith(DiskSafety.Partition(Source, Windows(), allowWindowsVolume: true), plan.Script);
        Assert.Contains("if([string]$part.DriveLetter -ne 'C')", plan.Script);
        Assert.Contains(DiskSafety.FreeSpace(Target, free, 40 * GB), plan.Script);
        Assert.Contains($"New-Partition -DiskNumber 1 -Offset {MB} -Size {40 * GB} -AssignDriveLetter", plan.Script);
        Assert.Contains("-FileSystem exFAT -NewFileSystemLabel 'Backup'", plan.Script);
        // A typographic apostrophe also ends a PowerShell literal, so it is doubled as ' is.
        Assert.Contains("-NewFileSystemLabel 'Bob’’s'", VolumeMigration.Plan(Source, Windows(), Target, free, "NTFS", "Bob’s").Script);
        // The copy skips junctions, System Volume Information and the recycle bin, and retries a
        // failed file once after one second.
        Assert.Contains("robocopy.exe\" 'C:\\.' ($target+':\\.') /E /COPY:DAT /XJ /XD 'System Volume Information' '$RECYCLE.BIN' /R:1 /W:1", plan.Script);
        // Only a fatal robocopy code fails the copy; bit 8 alone (files in use skipped) still finishes.
        Assert.Contains("$code -ge 16){throw", plan.Script);
        Assert.Contains("if($code -band 8){' Files in use or not readable were skipped (robocopy code '+$code+').'}", plan.Script);
        Assert.EndsWith("The source was kept. The copy is not bootable.'", plan.Script);

        Assert.Contains("C: Windows, 20 GB used", plan.Summary);
        Assert.Contains("a new 40 GB exFAT partition labelled “Backup”", plan.Summary);
        Assert.Contains("Disk 1 Stick", plan.Summary);
        Assert.Contains("not changed", plan.Summary);
        Assert.Contains("not bootable", plan.Summary);
    }

    [Fact]
    public void Plan_refuses_what_cannot_be_copied()
    {
        void Refused(PartInfo source, DiskInfo disk, PartInfo free, string fileSystem = "NTFS", string label = "Copy") =>
            Assert.Throws<InvalidOperationException>(() => VolumeMigration.Plan(Source, source, disk, free, fileSystem, label));
        var noLetter = Windows();
        noLetter.Letter = "";

        // Refused in turn: a source with no letter, a gap that is not free, a RAW target, a gap
        // smaller than the 20 GB used, FAT32 over 32 GB, and a FAT32 label over 11 characters.
        // FAT32 with a short label on 30 GB passes.
        Refused(noLetter, Target, Free(40 * GB));
        Refused(Windows(), Target, Windows());
        Refused(Windows(), new DiskInfo { Number = 1, UniqueId = "USB", Size = 64 * GB, Style = "RAW" }, Free(40 * GB));
        Refused(Windows(), Target, Free(20 * GB - MB));
        Refused(Windows(), Target, Free(33 * GB), "FAT32");
        Refused(Windows(), Target, Free(30 * GB), "FAT32", "LONGER THAN 11");
        Assert.NotNull(VolumeMigration.Plan(Source, Windows(), Target, Free(30 * GB), "FAT32", "SHORT"));
    }
}
