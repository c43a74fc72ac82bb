/*
 * Checks whether data partitions lying after the Windows partition can be merged into it, and
 * turns the request into an ordered list of steps. MergeRunner turns each step into a PowerShell
 * script and runs it. Plan records readable blockers and picks the partitions to delete. It
 * decides whether a Recovery partition in the way must be re-created at the end and computes C:'s
 * new size; After projects the resulting layout. The layout fingerprint taken during planning is
 * stored as the plan's Signature and compared with the live disk by the first script. Each script
 * that changes partitions first finds its target again by offset, size and GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CalviRa.Services;

/// <summary>
/// Plans the merge of partitions into C: and builds the exact, ordered plan of Windows-level
/// operations.
/// </summary>
public static class MergePlanner
{
    /// <summary>
    /// Alias so sizes in this class read in the same GB unit that DiskService uses.
    /// </summary>
    public const ulong GB = DiskService.GB;

    /// <summary>Smallest size of a re-created Recovery partition.</summary>
    public const ulong MinRecoveryBytes = 1 * GB;
    /// <summary>Windows Recovery Environment partition GPT type.</summary>
    public const string RecoveryGptType = "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}";
    /// <summary>Do not let Windows autoremove the recreated Recovery partition.</summary>
    public const string RecoveryGptAttributes = "0x8000000000000001";
    /// <summary>
    /// Written with Set-Partition -MbrType when the Recovery partition is re-created on an MBR
    /// disk; GPT disks use RecoveryGptType instead.
    /// </summary>
    public const int RecoveryMbrId = 0x27;

    /// <summary>
    /// Partitions the selection logic may point to: data partitions that follow C:. EFI, MSR, OEM,
    /// Recovery, hidden data partitions, unknown layouts and shadow copies are never offered.
    /// </summary>
    public static List<PartInfo> Candidates(DiskInfo disk, string windowsLetter)
    {
        // Without a partition carrying the given letter there is nothing to grow, so no candidates
        // are offered.
        var win = Find(disk, windowsLetter);
        if (win is null) return new List<PartInfo>();
        // Only partitions that start after C: qualify, because the plan can grow C: only towards
        // the end of the disk.
        return disk.Parts
            .Where(p => !p.IsFree && p != win && p.Offset > win.Offset && IsDataPartition(p))
            .OrderBy(p => p.Offset)
            .ToList();
    }

    /// <summary>
    /// Only the type names in DataTypes count as data; the non-Recovery type guard in DeleteCommand
    /// repeats this list, so both must stay in step.
    /// </summary>
    public static bool IsDataPartition(PartInfo p) =>
        !p.IsFree && !p.IsSystem && !p.IsBoot && !p.IsActive && !p.IsHidden && !p.IsReadOnly
        && !p.IsShadowCopy && !p.InExtended && DataTypes.Contains(p.Type);

    private static readonly string[] DataTypes =
        ["Basic", "IFS", "Primary", "FAT32", "FAT16", "FAT12"];

    /// <summary>Offset:size:GPT-GUID fingerprint of the normalized layout used between scan and apply.</summary>
    public static string Fingerprint(IEnumerable<PartInfo> parts) =>
        string.Join("|", parts
            .Where(p => !p.IsFree && p.Number > 0)
            .OrderBy(p => p.Offset)
            .Select(p => $"{p.Offset}:{p.Size}:{p.Guid}"));

    /// <summary>
    /// Every problem found is added as a blocker rather than thrown, so the caller can show all of
    /// them. Some checks return early once later steps would only add noise. Operations are added
    /// only when no blocker was recorded before the point where they are built.
    /// </summary>
    public static MergePlan Plan(DiskInfo disk, string windowsLetter, IEnumerable<PartInfo> targets, bool bitLockerOn)
    {
        // The fingerprint taken here is the one the first step's script compares against, byte for
        // byte, before anything changes.
        var plan = new MergePlan { Disk = disk, Signature = Fingerprint(disk.Parts) };
        var windows = Find(disk, windowsLetter);
        plan.Windows = windows;
        // Duplicate selections collapse to one, and sorting by offset makes the later checks and
        // Max run over disk order.
        var sel = targets.Distinct().OrderBy(p => p.Offset).ToList();

        if (windows is null)
        {
            plan.Blockers.Add(Loc.F("Drive {0}: was not found on this disk.", windowsLetter));
            return plan;
        }
        plan.OldSize = windows.Size;

        // Extended containers are left out because their logical partitions sit inside them and
        // would always look like overlaps.
        var parts = disk.Parts.Where(p => !p.IsFree && p.Type != "Extended").OrderBy(p => p.Offset).ToList();
        // The offset check comes first so that disk.Size - p.Offset cannot wrap around as an
        // unsigned value. Consecutive pairs overlap when a's size reaches past b's start; for
        // example, a at 0 with size 10 and b at 8 gives 10 > 8.
        if (parts.Any(p => p.Size == 0 || p.Offset > disk.Size || p.Size > disk.Size - p.Offset)
            || parts.Zip(parts.Skip(1), (a, b) => a.Size > b.Offset - a.Offset).Any(overlaps => overlaps))
        {
            plan.Blockers.Add(Loc.T("Invalid or overlapping partition layout. Scan again."));
        }
        if (windows.IsReadOnly || windows.IsHidden || windows.IsShadowCopy)
        {
            plan.Blockers.Add(Loc.T("The Windows partition is not available for resizing."));
        }
        if (disk.LayoutError.Length > 0)
        {
            plan.Blockers.Add(Loc.T("The disk layout could not be read completely: ") + disk.LayoutError);
        }
        if (disk.Style is not ("GPT" or "MBR"))
        {
            plan.Blockers.Add(Loc.T("This disk is not a standard GPT or MBR disk (for example a dynamic disk). Merging is not supported."));
        }
        if (disk.IsOffline || disk.IsReadOnly)
        {
            plan.Blockers.Add(Loc.T("The disk is offline or read-only."));
        }
        if (!string.Equals(windows.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
        {
            plan.Blockers.Add(Loc.F("{0}: uses {1}. Only NTFS can be extended.", windowsLetter,
                windows.FileSystem.Length > 0 ? windows.FileSystem : Loc.T("an unknown file system")));
        }
        if (windows.InExtended)
        {
            plan.Blockers.Add(Loc.T("C: is a logical partition inside an extended partition. Merging is not supported."));
        }
        // BitLocker state comes from the caller; each destructive script also checks protection
        // again through BitLockerSafety.
        if (bitLockerOn)
        {
            plan.Blockers.Add(Loc.T("BitLocker is on for C:. Suspend BitLocker first (Control Panel → BitLocker → Suspend protection), then scan again."));
        }

        // An empty selection returns at once, since the Max over selected ends below would throw
        // on an empty list.
        if (sel.Count == 0)
        {
            plan.Blockers.Add(Loc.T("Choose at least one partition to merge into C:."));
            return plan;
        }
        foreach (var t in sel)
        {
            var name = t.Name;
            // The checks form an else-if chain, so each selected partition reports only its first
            // problem.
            if (t.Disk != disk.Number || !disk.Parts.Contains(t))
                plan.Blockers.Add(Loc.F("{0} is on another disk. Only partitions on the same disk as C: can be merged.", name));
            else if (t == windows)
                plan.Blockers.Add(Loc.T("C: cannot be merged into itself."));
            else if (t.InExtended)
                plan.Blockers.Add(Loc.F("{0} is a logical partition inside an extended partition. Merging it is not supported.", name));
            else if (!IsDataPartition(t))
                plan.Blockers.Add(Loc.F("{0} is a {1} partition. EFI, MSR, OEM, recovery and unknown partitions are never merged.", name, t.Type));
            else if (t.Offset < windows.Offset)
                plan.Blockers.Add(Loc.F("{0} is before C: on the disk. Windows can only grow C: towards the end of the disk.", name));
        }
        // From here on the plan needs a valid C: and a valid selection, so it stops if the checks
        // so far made it not Ok.
        if (!plan.Ok) return plan;

        var winEnd = windows.Offset + windows.Size;
        var lastEnd = sel.Max(p => p.Offset + p.Size);
        // Every entry, free space included, that starts between C:'s end and the end of the last
        // selected partition must be freed for C: to grow into it.
        var region = disk.Parts.Where(p => p.Offset >= winEnd && p.Offset < lastEnd).OrderBy(p => p.Offset).ToList();
        var blockedBy = new List<string>();
        foreach (var between in region)
        {
            if (between.IsFree) continue;
            // Only the first Recovery partition outside an extended partition is moved; a second
            // one, or any other unselected partition, blocks the merge.
            if (sel.Contains(between)) plan.Remove.Add(between);
            else if (between.Type == "Recovery" && plan.Recovery is null && !between.InExtended) plan.Recovery = between;
            else blockedBy.Add(between.Name + (IsDataPartition(between) ? "" : " (" + between.Type + ")"));
        }
        if (blockedBy.Count > 0)
        {
            plan.Blockers.Add(Loc.T("The partitions you chose are not next to C:. These partitions sit in between and must also be selected, or the merge cannot continue: ")
                + string.Join(", ", blockedBy) + ".");
            return plan;
        }

        var regionEnd = lastEnd;
        // Absorb the free space left over directly after the selected partitions (usually none).
        var trailing = disk.Parts.FirstOrDefault(p => p.IsFree && !p.InExtended && p.Offset == lastEnd);
        // Free space starting exactly where the last selected partition ends is absorbed too, so
        // C: also grows into it.
        if (trailing is not null) regionEnd = trailing.Offset + trailing.Size;
        plan.RegionEnd = regionEnd;

        if (plan.Recovery is not null)
        {
            // A Recovery partition smaller than 1 GB is re-created at 1 GB. For example, with C:
            // at 1 GB, size 100 GB, and regionEnd 200 GB, a 0.5 GB Recovery becomes 1 GB at offset
            // 199 GB.
            plan.RecoveryBytes = Math.Max(MinRecoveryBytes, plan.Recovery.Size);
            // The re-created Recovery partition must leave room for C: within the span from C:'s
            // start to regionEnd.
            if (plan.RecoveryBytes >= regionEnd - windows.Offset)
            {
                plan.Blockers.Add(Loc.T("There is not enough space to keep Windows Recovery."));
                return plan;
            }
            plan.RecoveryOffset = regionEnd - plan.RecoveryBytes;
            plan.Notes.Add(Loc.T("The Recovery partition is in the way, so it will be removed and re-created at the end of the freed space. Windows Recovery is switched off during the merge and switched back on afterwards."));
        }

        var newEnd = regionEnd - windows.Offset;
        // Continuing the example: newEnd is 199 GB and NewSize is 198 GB, since the last 1 GB is
        // kept for Recovery.
        plan.NewSize = newEnd - plan.RecoveryBytes;
        // Growth of 16 MiB (16,777,216 bytes) or less is treated as nothing to gain.
        if (plan.NewSize <= windows.Size + 16 * 1024 * 1024)
        {
            plan.Blockers.Add(Loc.T("There is no space to gain: after keeping the Recovery partition, C: would not grow."));
            return plan;
        }

        foreach (var r in plan.Remove)
        {
            // Partitions without a letter or file system cannot report used space, so they are
            // flagged as unmeasured instead of adding to DataBytes.
            if (r.Letter.Length == 0 || r.FileSystem.Length == 0) { plan.UnmeasuredData = true; continue; }
            plan.DataBytes += r.Used;
        }

        if (disk.Style == "MBR" && plan.Recovery is not null)
        {
            // Removing and re-creating the Recovery slot must not exceed the MBR primary limit.
            var primaries = disk.Parts.Count(p => !p.IsFree && !p.InExtended && p.Type is not ("Held" or "Logical"));
            // The count removes the selected partitions and the deleted Recovery partition, then
            // adds the re-created one; for example, 4 primaries with 1 removed gives 3.
            var after = primaries - plan.Remove.Count - 1 + 1;
            if (after > 4)
                plan.Blockers.Add(Loc.T("This MBR disk would need more than 4 primary partitions. Merging is not supported."));
        }

        // The Recovery steps bracket the others: recovery is switched off before its partition is
        // deleted and switched back on only after it is re-created.
        if (plan.Recovery is not null)
            plan.Ops.Add(new MergeOp(MergeOpKind.DisableWinRE, Loc.T("Switch off Windows Recovery (reagentc /disable)"), null, 0, 0));
        if (plan.Recovery is not null)
            plan.Ops.Add(new MergeOp(MergeOpKind.DeletePartition,
                Loc.F("Delete the Recovery partition ({0})", Size(plan.Recovery.Size)), plan.Recovery, 0, 0));
        // Selected partitions are deleted from the highest offset back towards C:.
        foreach (var r in plan.Remove.OrderByDescending(p => p.Offset))
            plan.Ops.Add(new MergeOp(MergeOpKind.DeletePartition,
                Loc.F("Delete {0} ({1})", r.Name, Size(r.Size)), r, 0, 0));
        // Offset and Bytes carry C:'s start and target size, and the script passes Bytes to
        // Resize-Partition.
        plan.Ops.Add(new MergeOp(MergeOpKind.ExtendWindows,
            Loc.F("Extend C: from {0} to {1}", Size(plan.OldSize), Size(plan.NewSize)), windows, windows.Offset, plan.NewSize));
        // The new Recovery partition fills the last RecoveryBytes of the freed region, which is
        // the space left beyond C:'s new end.
        if (plan.Recovery is not null)
            plan.Ops.Add(new MergeOp(MergeOpKind.CreateRecovery,
                Loc.F("Create a {0} Recovery partition at the end", Size(plan.RecoveryBytes)), null, plan.RecoveryOffset, plan.RecoveryBytes));
        if (plan.Recovery is not null)
            plan.Ops.Add(new MergeOp(MergeOpKind.EnableWinRE, Loc.T("Switch Windows Recovery back on (reagentc /enable)"), null, 0, 0));
        // Verify is always the last step; the script compares C:'s size with NewSize exactly.
        plan.Ops.Add(new MergeOp(MergeOpKind.Verify, Loc.T("Check that C: grew") + (plan.Recovery is not null ? Loc.T(" and Windows Recovery is enabled") : ""), null, 0, 0));
        return plan;
    }

    /// <summary>The layout expected once the plan completed, for rendering and address checks.</summary>
    public static List<PartInfo> After(MergePlan plan)
    {
        // A plan that cannot run projects the current layout unchanged.
        if (!plan.Ok || plan.Windows is null) return plan.Disk.Parts.ToList();
        var windows = plan.Windows;
        var remove = new HashSet<PartInfo>(plan.Remove);
        if (plan.Recovery is not null) remove.Add(plan.Recovery);
        var list = new List<PartInfo>();
        foreach (var p in plan.Disk.Parts.OrderBy(p => p.Offset))
        {
            if (remove.Contains(p)) continue;
            // Anything left inside the freed region, such as absorbed free space, is dropped
            // because C: and the new Recovery partition now cover it.
            if (p.Offset >= windows.Offset + windows.Size && p.Offset < plan.RegionEnd) continue;
            // C: is rebuilt with the new size and only the listed properties; flags not copied
            // here keep their PartInfo defaults.
            list.Add(p == windows
                ? new PartInfo { Disk = p.Disk, Number = p.Number, Letter = p.Letter, Label = p.Label,
                    FileSystem = p.FileSystem, Type = p.Type, Offset = p.Offset, Size = plan.NewSize,
                    Used = p.Used, IsBoot = p.IsBoot, Guid = p.Guid }
                : p);
        }
        // The re-created Recovery partition has no number yet, so it is shown with Number 0.
        if (plan.Recovery is not null)
            list.Add(new PartInfo { Disk = windows.Disk, Number = 0, Type = "Recovery",
                Offset = plan.RecoveryOffset, Size = plan.RecoveryBytes, IsHidden = true });
        return list.OrderBy(p => p.Offset).ToList();
    }

    /// <summary>
    /// Letters match with or without a trailing colon and in either case, so "C:" and "c" find the
    /// same partition.
    /// </summary>
    private static PartInfo? Find(DiskInfo disk, string letter) =>
        disk.Parts.FirstOrDefault(p => !p.IsFree && string.Equals(p.Letter, letter.TrimEnd(':'), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Values below 1000 MiB print in whole MB, larger ones in GB with one decimal; 1,610,612,736
    /// bytes prints as "1.5 GB".
    /// </summary>
    internal static string Size(ulong b) => b < 1000 * 1024 * 1024UL
        ? $"{b / 1048576.0:0} MB" : $"{b / 1073741824.0:0.#} GB";
}

/// <summary>
/// Executes a merge plan step by step. A step returns true only when Windows confirmed it, so a
/// failing step can never be confused with a finished C:.
/// </summary>
public sealed class MergeRunner
{
    public string LogPath { get; }

    private readonly MergePlan _plan;
    private readonly StringBuilder _log = new();
    public bool WinReDisabled { get; private set; }

    /// <summary>
    /// Only a plan without blockers that names C: and has steps can be run.
    /// </summary>
    public MergeRunner(MergePlan plan, string? logDirectory = null)
    {
        if (!plan.Ok || plan.Windows is null || plan.Ops.Count == 0)
            throw new InvalidOperationException("A valid merge plan is required.");
        _plan = plan;
        // Without a given directory, logs go under the machine-wide application data folder.
        var dir = logDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CalviRa", "Partition Manager", "logs");
        Directory.CreateDirectory(dir);
        // A timestamp plus a random GUID gives each run its own log file.
        LogPath = Path.Combine(dir, $"merge-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log");
        // CreateNew creates the empty log file at once and throws if the name already exists; the
        // stream is closed when the constructor returns.
        using var file = new FileStream(LogPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    }

    /// <summary>
    /// Lines go to the in-memory buffer and are appended to the file; file write errors are
    /// swallowed, so logging never fails a step.
    /// </summary>
    public void Log(string line)
    {
        var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}";
        _log.AppendLine(text);
        try { File.AppendAllText(LogPath, text + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// The scripts read the plan's offsets, sizes and GUIDs from the scan, so a step acts only if
    /// the live disk still matches them.
    /// </summary>
    public string Script(MergeOp op)
    {
        var disk = _plan.Disk;
        var w = _plan.Windows!;
        var script = DiskSafety.Disk(disk, false);
        // Only steps that change partitions add the BitLocker protection check.
        var needsBitLockerOff = op.Kind is MergeOpKind.DeletePartition or MergeOpKind.ExtendWindows or MergeOpKind.CreateRecovery;
        if (needsBitLockerOff) script += BitLockerSafety.RequireProtectionOff(w.Letter);

        // The first step, whichever kind it is, refuses to run if the disk's layout fingerprint no
        // longer matches the plan's Signature; the format mirrors MergePlanner.Fingerprint.
        if (op == _plan.Ops[0])
        {
            script += $"$fp=(Get-Partition -DiskNumber {disk.Number} -ErrorAction Stop | " +
                $"?{{ $_.PartitionNumber -gt 0 }} | sort Offset | " +
                $"%{{ \"$($_.Offset):$($_.Size):$($_.Guid)\" }}) -join '|';" +
                $"if($fp -cne {Ps.Q(_plan.Signature)}){{throw 'The disk layout changed since the scan. Scan again before merging.'}};";
        }
        // Guard that C: is still the partition from the scan, so a step can never act on a different partition.
        var identity = "$w=Get-Partition -DiskNumber " + disk.Number + " -ErrorAction Stop | ?{ [uint64]$_.Offset -eq " + w.Offset + " };" +
            $"if(-not $w -or [string]$w.DriveLetter -ne '{w.Letter}' {(w.Guid.Length > 0 ? "-or [string]$w.Guid -cne " + Ps.Q(w.Guid) : "")}){{throw 'C: is not where it was during the scan. Nothing more was changed.'}};";

        // Most branches prepend the shared prefix and the C: identity guard. DisableWinRE
        // re-checks the fingerprint, and EnableWinRE runs reagentc alone. A reagentc call fails
        // its step through a nonzero exit code, and the recovery state is confirmed by matching
        // 'Enabled' in the /info output.
        return op.Kind switch
        {
            MergeOpKind.DisableWinRE =>
                script + $"$fp=(Get-Partition -DiskNumber {disk.Number} | ?{{ $_.PartitionNumber -gt 0 }} | sort Offset | %{{ \"$($_.Offset):$($_.Size):$($_.Guid)\" }}) -join '|';" +
                $"if($fp -cne {Ps.Q(_plan.Signature)}){{throw 'The disk layout changed since the scan. Scan again before merging.'}};" +
                $"$o=(& \"$env:SystemRoot\\System32\\reagentc.exe\" /disable 2>&1 | Out-String);" +
                $"if($LASTEXITCODE -ne 0){{throw $o}};'Windows Recovery switched off.'",
            MergeOpKind.DeletePartition => DeleteCommand(disk, op.Part!, script + identity),
            MergeOpKind.ExtendWindows =>
                script + identity +
                $"$range=Get-PartitionSupportedSize -DiskNumber {disk.Number} -PartitionNumber $w.PartitionNumber;" +
                $"if([uint64]$range.SizeMax -lt {op.Bytes}){{throw ('Windows can only extend C: to '+[math]::Round($range.SizeMax/1GB,1)+' GB. The partitions were deleted; C: was not extended. Use Resize in My Drives.')}};" +
                $"Resize-Partition -DiskNumber {disk.Number} -PartitionNumber $w.PartitionNumber -Size {op.Bytes} -Confirm:$false -ErrorAction Stop;" +
                "'Windows volume is now '+[math]::Round((Get-Partition -DriveLetter " + w.Letter + ").Size/1GB,1)+' GB.'",
            MergeOpKind.CreateRecovery =>
                script + identity +
                (disk.Style == "GPT"
                    ? $"$r=New-Partition -DiskNumber {disk.Number} -Offset {op.Offset} -Size {op.Bytes} -GptType '{MergePlanner.RecoveryGptType}' -ErrorAction Stop;"
                    : $"$r=New-Partition -DiskNumber {disk.Number} -Offset {op.Offset} -Size {op.Bytes} -ErrorAction Stop;" +
                      $"Set-Partition -DiskNumber {disk.Number} -PartitionNumber $r.PartitionNumber -MbrType {MergePlanner.RecoveryMbrId};") +
                "Format-Volume -Partition $r -FileSystem NTFS -NewFileSystemLabel 'Recovery' -Confirm:$false -ErrorAction Stop | Out-Null;" +
                (disk.Style == "GPT"
                    ? $"$dp=\"select disk {disk.Number}`nselect partition $($r.PartitionNumber)`ngpt attributes={MergePlanner.RecoveryGptAttributes}`nexit\";" +
                      "$f=[IO.Path]::GetTempFileName();Set-Content -Path $f -Value $dp -Encoding ASCII;" +
                      "$o=(& diskpart.exe /s $f 2>&1|Out-String);Remove-Item $f -EA SilentlyContinue;" +
                      "if($LASTEXITCODE -ne 0){throw ('Recovery partition attributes: '+$o)};"
                    : "") +
                "'Recovery partition created.'",
            MergeOpKind.EnableWinRE =>
                "$o=(& \"$env:SystemRoot\\System32\\reagentc.exe\" /enable 2>&1 | Out-String);" +
                "if($LASTEXITCODE -ne 0){throw $o};" +
                "$i=(& \"$env:SystemRoot\\System32\\reagentc.exe\" /info 2>&1 | Out-String);" +
                "if($i -notmatch 'Enabled'){throw ('Windows Recovery is not enabled: '+$i)};" +
                "'Windows Recovery switched on.'",
            MergeOpKind.Verify =>
                script + identity +
                $"if([uint64]$w.Size -ne {_plan.NewSize}){{throw 'Windows did not reach the planned size.'}};" +
                (_plan.MoveRecovery
                    ? "$i=(& \"$env:SystemRoot\\System32\\reagentc.exe\" /info 2>&1 | Out-String);" +
                      "if($i -notmatch 'Enabled'){throw 'C: grew, but Windows Recovery is not enabled. Run: reagentc /enable'};"
                    : "") +
                "'Verified: C: is '+[math]::Round($w.Size/1GB,1)+' GB.'",
            _ => throw new InvalidOperationException("Unknown merge step."),
        };
    }

    /// <summary>
    /// Delete step: checks that the partition is still the one from the scan and of the expected
    /// type. For the Recovery partition it first checks that the Windows Recovery image is kept on
    /// C:, otherwise nothing is deleted.
    /// </summary>
    private string DeleteCommand(DiskInfo disk, PartInfo p, string prefix)
    {
        // A Recovery partition may be hidden, so only the data branch rejects hidden partitions;
        // its type list mirrors MergePlanner.DataTypes.
        var typeGuard = p.Type == "Recovery"
            ? "[string]$t.Type -ne 'Recovery' -or $t.IsSystem -or $t.IsBoot -or $t.IsReadOnly -or $t.IsShadowCopy -or $t.IsActive"
            : "[string]$t.Type -notin @('Basic','IFS','Primary','FAT32','FAT16','FAT12') -or $t.IsSystem -or $t.IsBoot -or $t.IsActive -or $t.IsHidden -or $t.IsReadOnly -or $t.IsShadowCopy";
        // For the Recovery partition, the check that Winre.wim exists under System32\Recovery runs
        // first, so a missing recovery image stops the step before any lookup or delete.
        return prefix +
            (p.Type == "Recovery"
                ? "if(-not (Test-Path -LiteralPath \"$env:SystemRoot\\System32\\Recovery\\Winre.wim\" -PathType Leaf)){throw 'The Windows Recovery image was not preserved. No partition was deleted. Re-enable Windows Recovery before trying again.'};"
                : "") +
            $"$t=Get-Partition -DiskNumber {disk.Number} -ErrorAction Stop | ?{{ [uint64]$_.Offset -eq {p.Offset} }};" +
            $"if(-not $t -or [uint64]$t.Size -ne {p.Size} {(p.Guid.Length > 0 ? "-or [string]$t.Guid -cne " + Ps.Q(p.Guid) : "")}){{throw 'The partition to delete is not the one from the scan. Nothing more was changed.'}};" +
            "if(" + typeGuard + "){throw 'Unexpected partition type. Nothing more was changed.'};" +
            $"Remove-Partition -DiskNumber {disk.Number} -PartitionNumber $t.PartitionNumber -Confirm:$false -ErrorAction Stop;'Deleted partition at offset {p.Offset}.'";
    }

    /// <summary>Run one step and return whether Windows confirmed it.</summary>
    public async Task<(bool ok, string error)> RunAsync(MergeOp op, bool dryRun)
    {
        // The script is built before anything is logged, so an unknown step kind throws before a
        // STEP line is written.
        var script = Script(op);
        Log("STEP " + op.Text);
        // A dry run logs the full script and reports success without running it.
        if (dryRun)
        {
            Log("DRY RUN — not executed:\n" + script);
            return (true, Loc.T("Dry run: not executed."));
        }
        var (ok, error) = await Ps.RunAsync(script);
        // WinReDisabled follows the last successful reagentc step, so RecoveryAdvice can tell
        // whether recovery was left off after a failure.
        if (op.Kind == MergeOpKind.DisableWinRE && ok) WinReDisabled = true;
        if (op.Kind == MergeOpKind.EnableWinRE && ok) WinReDisabled = false;
        Log((ok ? "OK " : "FAILED ") + error);
        return (ok, error);
    }

    /// <summary>
    /// The text adds the reagentc /enable instruction only while WinReDisabled is set, and always
    /// gives the log path.
    /// </summary>
    public string RecoveryAdvice()
    {
        return (WinReDisabled
            ? Loc.T("Windows Recovery is still switched off. Open Command Prompt as administrator and run: reagentc /enable") + "\n"
            : "")
            + Loc.F("Nothing else will be changed. The full log is saved at {0}. Contact CalviRa support with this file if you need help.", LogPath);
    }
}
