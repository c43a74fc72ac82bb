/*
 * Checks MergePlanner, which plans deleting partitions after C:, growing C: into the freed space
 * and recreating Recovery at the end of it. It also checks MergeRunner, which turns each planned
 * step into a guarded PowerShell script, plus MergeFileCopy and BitLockerSafety. Most tests plan
 * against the same in-memory GPT layout from Disk and inspect the steps, sizes and projected
 * layout. The runner is only run as a dry run into a temporary log folder.
 */
using CalviRa.Services;
using Xunit;

namespace CalviRa.Tests;

public class MergeTests
{
    const ulong MB = DiskService.MB, GB = DiskService.GB;

    /// <summary>EFI, MSR, C:, a 500 MB Recovery partition, D: and 10 GB free, on one GPT disk.</summary>
    static DiskInfo Disk(Action<PartInfo>? changeWindows = null)
    {
        var disk = new DiskInfo { Number = 0, UniqueId = "SSD", Size = 300 * GB, Style = "GPT" };
        disk.Parts.Add(new PartInfo { Number = 1, Offset = MB, Size = 100 * MB, Type = "System", IsSystem = true, Guid = "{efi}" });
        disk.Parts.Add(new PartInfo { Number = 2, Offset = 101 * MB, Size = 16 * MB, Type = "Reserved", Guid = "{msr}" });
        var c = new PartInfo { Number = 3, Offset = GB, Size = 100 * GB, Type = "Basic", Letter = "C", FileSystem = "NTFS", IsBoot = true, Guid = "{c}" };
        // Runs the hook on C: before it is added, so a test can change C:, for example its file
        // system.
        changeWindows?.Invoke(c);
        disk.Parts.Add(c);
        disk.Parts.Add(new PartInfo { Number = 4, Offset = 101 * GB, Size = 500 * MB, Type = "Recovery", Guid = "{re}" });
        disk.Parts.Add(new PartInfo { Number = 5, Offset = 101 * GB + 500 * MB, Size = 50 * GB, Type = "Basic", Letter = "D", FileSystem = "NTFS", Used = 3 * GB, Guid = "{d}" });
        // C: runs from 1 GB to 101 GB, Recovery to 101.5 GB and D: to 151.5 GB. This 10 GB gap,
        // marked by Number -1 and IsFree, ends at 161.5 GB.
        disk.Parts.Add(new PartInfo { Number = -1, Offset = 151 * GB + 500 * MB, Size = 10 * GB, IsFree = true });
        return disk;
    }

    static PartInfo Part(DiskInfo disk, string letterOrType) =>
        disk.Parts.First(p => p.Letter == letterOrType || p.Type == letterOrType);

    [Fact]
    public void Plan_merges_D_after_C_and_moves_Recovery_to_the_end()
    {
        var disk = Disk();
        var d = Part(disk, "D");
        // Candidates offers only D:, not Recovery or the free gap.
        Assert.Equal([d], MergePlanner.Candidates(disk, "C:"));

        // D: is passed twice but deleted once, so duplicate targets collapse.
        var plan = MergePlanner.Plan(disk, "C", [d, d], bitLockerOn: false);

        Assert.True(plan.Ok, string.Join(" ", plan.Blockers));
        Assert.Equal(
            [MergeOpKind.DisableWinRE, MergeOpKind.DeletePartition, MergeOpKind.DeletePartition, MergeOpKind.ExtendWindows,
             MergeOpKind.CreateRecovery, MergeOpKind.EnableWinRE, MergeOpKind.Verify],
            plan.Ops.Select(o => o.Kind));
        Assert.Equal("Recovery", plan.Ops[1].Part!.Type);
        Assert.Same(d, plan.Ops[2].Part);
        // Worked through: the region ends with the free gap at 161.5 GB. Recovery is recreated at
        // 1 GB in the last GB, from 160.5 GB. C:, which starts at 1 GB, grows to 159.5 GB, a gain
        // of 59.5 GB.
        var regionEnd = 161 * GB + 500 * MB;
        Assert.Equal((regionEnd, GB, regionEnd - GB), (plan.RegionEnd, plan.RecoveryBytes, plan.RecoveryOffset));
        Assert.Equal(regionEnd - GB - GB, plan.NewSize);
        Assert.Equal((plan.NewSize, plan.RecoveryOffset, plan.RecoveryBytes), (plan.Ops[3].Bytes, plan.Ops[4].Offset, plan.Ops[4].Bytes));
        Assert.Equal(plan.NewSize - 100 * GB, plan.Gain);
        // DataBytes is the Used figure of D:, the data that deleting it loses.
        Assert.Equal(3 * GB, plan.DataBytes);

        // After projects the result with the free gap absorbed, and leaves the scanned parts
        // unchanged.
        var after = MergePlanner.After(plan);
        Assert.Equal(["EFI", "MSR", "C:", "Recovery"], after.Select(p => p.Short));
        Assert.Equal(plan.NewSize, after[2].Size);
        Assert.Equal((plan.RecoveryOffset, GB), (after[3].Offset, after[3].Size));
        Assert.Equal(100 * GB, Part(disk, "C").Size);
    }

    [Fact]
    public void Plan_merges_D_on_an_MBR_disk_with_logical_drives_after_it()
    {
        // C:, Recovery and D: are primary partitions, and the extended one holding E: and F:
        // follows D:. The plan still has the same seven steps with only two deletions.
        ulong c = MB, re = c + 100 * GB, d = re + 500 * MB, ext = d + 50 * GB;
        var json = $"{{\"Disks\":{{\"Number\":0,\"UniqueId\":\"HDD\",\"Size\":{200 * GB},\"Style\":\"MBR\"}},\"Parts\":[" +
            $"{{\"Disk\":0,\"Number\":1,\"Offset\":{c},\"Size\":{100 * GB},\"Type\":\"IFS\",\"Letter\":\"C\",\"IsBoot\":true}}," +
            $"{{\"Disk\":0,\"Number\":2,\"Offset\":{re},\"Size\":{500 * MB},\"Type\":\"Recovery\"}}," +
            $"{{\"Disk\":0,\"Number\":3,\"Offset\":{d},\"Size\":{50 * GB},\"Type\":\"IFS\",\"Letter\":\"D\"}}," +
            $"{{\"Disk\":0,\"Number\":4,\"Offset\":{ext},\"Size\":{40 * GB},\"Type\":\"Extended\"}}," +
            $"{{\"Disk\":0,\"Number\":5,\"Offset\":{ext + MB},\"Size\":{10 * GB},\"Type\":\"Logical\",\"Letter\":\"E\"}}," +
            $"{{\"Disk\":0,\"Number\":6,\"Offset\":{ext + 20 * GB},\"Size\":{10 * GB},\"Type\":\"Logical\",\"Letter\":\"F\"}}]," +
            $"\"Vols\":[{{\"Letter\":\"C\",\"FS\":\"NTFS\",\"Size\":{100 * GB},\"Free\":0}},{{\"Letter\":\"D\",\"FS\":\"NTFS\",\"Size\":{50 * GB},\"Free\":0}}]}}";
        var disk = DiskService.Parse(json).Single();

        var plan = MergePlanner.Plan(disk, "C", [Part(disk, "D")], bitLockerOn: false);

        Assert.True(plan.Ok, string.Join(" ", plan.Blockers));
        Assert.Equal(
            [MergeOpKind.DisableWinRE, MergeOpKind.DeletePartition, MergeOpKind.DeletePartition, MergeOpKind.ExtendWindows,
             MergeOpKind.CreateRecovery, MergeOpKind.EnableWinRE, MergeOpKind.Verify],
            plan.Ops.Select(o => o.Kind));
    }

    /// <summary>
    /// Each setup key is handled in the switch below, and at least one blocker must contain its
    /// paired text.
    /// </summary>
    public static TheoryData<string, string> Blocked => new()
    {
        { "fat", "Only NTFS can be extended" },
        { "bitlocker", "BitLocker is on" },
        { "before", "is before C:" },
        { "between", "sit in between" },
        { "nothing", "no space to gain" },
        { "none", "Choose at least one partition" },
    };

    [Theory]
    [MemberData(nameof(Blocked))]
    public void Plan_is_blocked_with_the_reason(string setup, string reason)
    {
        var disk = Disk(c => { if (setup == "fat") c.FileSystem = "FAT32"; });
        var targets = new List<PartInfo> { Part(disk, "D") };
        switch (setup)
        {
            case "before":
                // E: at 200 MB lies before C: at 1 GB and is made a target.
                var early = new PartInfo { Number = 6, Offset = 200 * MB, Size = 500 * MB, Type = "Basic", Letter = "E", FileSystem = "NTFS" };
                disk.Parts.Insert(2, early);
                targets.Add(early);
                break;
            case "between":
                // F: takes the free gap's place and is the only target, which leaves D: between C:
                // and F:.
                var f = new PartInfo { Number = 7, Offset = 151 * GB + 500 * MB, Size = 5 * GB, Type = "Basic", Letter = "F", FileSystem = "NTFS" };
                disk.Parts[^1] = f;
                targets = [f];
                break;
            case "nothing":
                // Keeping Recovery at its 1 GB minimum eats more than the 500 MB it frees and the 8 MB added.
                disk.Parts[4].Size = 8 * MB;
                disk.Parts.RemoveAt(5);
                break;
            case "none":
                targets.Clear();
                break;
        }

        var plan = MergePlanner.Plan(disk, "C", targets, bitLockerOn: setup == "bitlocker");

        Assert.False(plan.Ok);
        Assert.Contains(plan.Blockers, b => b.Contains(reason));
        // A blocked plan carries no steps at all.
        Assert.Empty(plan.Ops);
    }

    [Fact]
    public async Task Runner_guards_each_step_and_a_dry_run_only_logs_the_script()
    {
        var disk = Disk();
        var plan = MergePlanner.Plan(disk, "C", [Part(disk, "D")], false);
        var logs = Directory.CreateTempSubdirectory();
        try
        {
            var runner = new MergeRunner(plan, logs.FullName);
            var scripts = plan.Ops.Select(runner.Script).ToList();

            // The fingerprint of the scanned layout is checked before the first step only.
            const string changed = "The disk layout changed since the scan";
            Assert.Contains(changed, scripts[0]);
            Assert.Contains(MergePlanner.Fingerprint(disk.Parts), scripts[0]);
            Assert.All(scripts.Skip(1), s => Assert.DoesNotContain(changed, s));
            // Steps that delete, extend or create need BitLocker off and C: where it was.
            for (var i = 0; i < scripts.Count; i++)
            {
                var changes = plan.Ops[i].Kind is MergeOpKind.DeletePartition or MergeOpKind.ExtendWindows or MergeOpKind.CreateRecovery;
                Assert.Equal(changes, scripts[i].Contains("BitLocker is on for C:"));
            }
            // The two deletes, the extend and the recreate each first find C: by its scanned 1 GB
            // offset.
            Assert.All(scripts.Skip(1).SkipLast(2), s => Assert.Contains("[uint64]$_.Offset -eq " + GB + " };", s));
            Assert.Contains("Remove-Partition -DiskNumber 0", scripts[2]);
            Assert.Contains("-Size " + plan.NewSize, scripts[3]);

            // A dry run reports success and writes the script to the log instead of running it.
            var (ok, message) = await runner.RunAsync(plan.Ops[2], dryRun: true);
            Assert.True(ok);
            Assert.Equal("Dry run: not executed.", message);
            var log = File.ReadAllText(runner.LogPath);
            Assert.Contains("DRY RUN — not executed:", log);
            Assert.Contains(scripts[2], log);
            Assert.Contains(runner.LogPath, runner.RecoveryAdvice());
        }
        finally { logs.Delete(recursive: true); }
    }

    [Fact]
    public void Runner_refuses_a_blocked_plan_and_the_copy_refuses_one_volume_twice()
    {
        var disk = Disk();
        // A plan blocked for having no targets cannot be given to a runner.
        Assert.Throws<InvalidOperationException>(() => new MergeRunner(MergePlanner.Plan(disk, "C", [], false)));
        var c = Part(disk, "C");
        // Copying C: onto itself is refused. Copying D: uses robocopy with /E for all subfolders,
        // /COPY:DAT for data, attributes and time stamps, and /XJ to skip junctions.
        Assert.Throws<InvalidOperationException>(() => MergeFileCopy.Script(disk, c, c, @"C:\Files from C"));
        var script = MergeFileCopy.Script(disk, Part(disk, "D"), c, @"C:\Files from D");
        Assert.Contains("'D:\\.' $destination /E /COPY:DAT /XJ", script);
        Assert.Contains("$destination='C:\\Files from D'", script);
    }

    [Fact]
    public void BitLocker_status_is_off_only_when_the_query_said_so()
    {
        Assert.Contains("DriveLetter='C:'", BitLockerSafety.Query("c"));
        // Protection counts as off only when the query succeeded and its trimmed output is Off.
        // Empty output, On or a failed query all count as on.
        Assert.True(BitLockerSafety.IsProtectionOff(true, "Off\r\n"));
        Assert.False(BitLockerSafety.IsProtectionOff(true, "On"));
        Assert.False(BitLockerSafety.IsProtectionOff(true, ""));
        Assert.False(BitLockerSafety.IsProtectionOff(false, "Off"));
        var guard = BitLockerSafety.RequireProtectionOff("D");
        Assert.StartsWith(BitLockerSafety.Query("D"), guard);
        Assert.Contains("-ne 'Off'){throw", guard);
        // Query takes a bare letter in either case; it refuses C: with a colon and a digit.
        Assert.Throws<InvalidOperationException>(() => BitLockerSafety.Query("C:"));
        Assert.Throws<InvalidOperationException>(() => BitLockerSafety.Query("1"));
    }
}
