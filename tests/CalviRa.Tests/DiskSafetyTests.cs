/*
 * Tests that DiskSafety's guard builders put the listed disk and partition identity into their
 * PowerShell text, and that they throw InvalidOperationException before returning any script for
 * bad input. The refused inputs include free space, a partition on another disk, protected or boot
 * partitions, bad letters, and requests that do not fit. The third test covers PartInfo's
 * protection reasons and its UsedShare clamp. Disk and Data build disk 3 (64 GB, MBR) and its
 * partition 2, which is 8 GB at a 1 MB offset with letter E.
 */
using CalviRa.Services;
using Xunit;

namespace CalviRa.Tests;

public class DiskSafetyTests
{
    const ulong MB = DiskService.MB, GB = DiskService.GB;

    /// <summary>
    /// The apostrophe in UniqueId checks quoting: the script must carry it doubled inside single
    /// quotes, which is PowerShell's escape.
    /// </summary>
    static DiskInfo Disk(int number = 3) => new() { Number = number, UniqueId = "USB'ID", Size = 64 * GB, Style = "MBR" };

    static PartInfo Data(int disk = 3) => new()
    {
        Disk = disk, Number = 2, Offset = MB, Size = 8 * GB, Type = "IFS", Letter = "E", Guid = "{g-1}",
    };

    [Fact]
    public void Each_guard_writes_the_listed_identity_into_its_script()
    {
        var disk = Disk();
        var script = DiskSafety.Partition(disk, Data());
        Assert.Contains("Get-Disk -Number 3 ", script);
        // -cne compares the unique id case-sensitively.
        Assert.Contains("-cne 'USB''ID'", script);
        Assert.Contains("-ne " + 64 * GB + ")", script);
        Assert.Contains("-PartitionNumber 2 ", script);
        Assert.Contains("-ne " + MB + " -or [uint64]$part.Size -ne " + 8 * GB, script);
        Assert.Contains("-cne '{g-1}'", script);
        Assert.Contains("Windows and boot partitions are protected", script);
        Assert.Contains("$disk.IsOffline", script);
        // allowOffline leaves out the offline check.
        Assert.DoesNotContain("$disk.IsOffline", DiskSafety.Disk(disk, allowOffline: true));
        Assert.Contains("no drive letter", DiskSafety.Identify(disk, Data()));
        // A lower-case letter is written into the script in upper case.
        Assert.StartsWith("$vol=Get-Volume -DriveLetter E ", DiskSafety.Volume('e'));

        var free = new PartInfo { Disk = 3, Number = -1, IsFree = true, InExtended = true, Offset = 9 * GB, Size = 2 * GB };
        var create = DiskSafety.FreeSpace(disk, free, GB);
        // The window starts at the free area's offset (9 GB) and ends one requested GB later.
        Assert.Contains("$start=[uint64]" + 9 * GB + ";$end=$start+[uint64]" + GB + ";", create);
        // Because the free area is marked InExtended, the test on $inside is written with $true.
        Assert.Contains("if($true -and $inside -ne 1)", create);
    }

    [Fact]
    public void Guards_refuse_before_writing_any_script()
    {
        var disk = Disk();
        void Refused(Func<string> guard) => Assert.Throws<InvalidOperationException>(guard);

        // A disk without a UniqueId is refused, and so is one with a LayoutError.
        Refused(() => DiskSafety.Disk(new DiskInfo { Number = 3, Size = 64 * GB }));
        Refused(() => DiskSafety.Disk(new DiskInfo { Number = 3, UniqueId = "x", Size = 64 * GB, LayoutError = "bad" }));
        // Free space, a partition of another disk, a protected one.
        Refused(() => DiskSafety.Partition(disk, new PartInfo { Disk = 3, Number = -1, IsFree = true, Size = GB }));
        Refused(() => DiskSafety.Partition(disk, Data(disk: 4)));
        var recovery = Data();
        recovery.Type = "Recovery";
        Refused(() => DiskSafety.Partition(disk, recovery));
        var windows = Data();
        windows.IsBoot = true;
        Refused(() => DiskSafety.Partition(disk, windows));
        // With allowWindowsVolume the boot partition passes and its protection check is left out.
        Assert.DoesNotContain("Windows and boot partitions are protected", DiskSafety.Partition(disk, windows, allowWindowsVolume: true));
        // Letters: only D through Z, upper-case.
        Refused(() => DiskSafety.UnusedLetter('e'));
        Refused(() => DiskSafety.UnusedLetter('C'));
        Assert.Contains("$wanted='E'", DiskSafety.UnusedLetter('E'));
        Refused(() => DiskSafety.Volume('1'));
        // A request that does not fit the free space, or space that is not free.
        var free = new PartInfo { Disk = 3, Number = -1, IsFree = true, Offset = 60 * GB, Size = 4 * GB };
        // The request is one byte larger than the 4 GB free area.
        Refused(() => DiskSafety.FreeSpace(disk, free, 4 * GB + 1));
        // 62 GB + 4 GB ends at 66 GB, past the 64 GB disk, so even a 3 GB request is refused.
        Refused(() => DiskSafety.FreeSpace(disk, new PartInfo { Disk = 3, IsFree = true, Offset = 62 * GB, Size = 4 * GB }, 3 * GB));
        Refused(() => DiskSafety.FreeSpace(disk, Data(), GB));
    }

    [Fact]
    public void Protection_reasons_and_used_share_of_a_partition()
    {
        var data = Data();
        Assert.False(data.Protected);
        // A plain data partition has no reason unless it is the Windows volume.
        Assert.Equal("", data.ProtectionReason(windowsVolume: false));
        Assert.Contains("Windows needs this partition", data.ProtectionReason(windowsVolume: true));

        var extended = new PartInfo { Type = "Extended", Size = GB };
        Assert.True(extended.Protected);
        Assert.Contains("extended partition container", extended.ProtectionReason(false));
        var hidden = Data();
        hidden.IsHidden = true;
        Assert.Contains("Hidden, read-only", hidden.ProtectionReason(false));
        Assert.Contains("Recovery partitions", new PartInfo { Type = "Recovery", Size = GB }.ProtectionReason(false));
        // Free space is never protected, even with a Recovery type.
        Assert.False(new PartInfo { IsFree = true, Type = "Recovery" }.Protected);

        data.Used = 2 * GB;
        // 2 GB of 8 GB gives 0.25, and 9 GB used is clamped to 1.
        Assert.Equal(0.25, data.UsedShare);
        data.Used = 9 * GB;
        Assert.Equal(1, data.UsedShare);
        // A Basic partition with Used left at zero still reports a full share, while free space
        // and the extended container report zero.
        Assert.Equal(1, new PartInfo { Type = "Basic", Size = GB }.UsedShare);
        Assert.Equal(0, new PartInfo { IsFree = true, Size = GB }.UsedShare);
        Assert.Equal(0, extended.UsedShare);
    }
}
