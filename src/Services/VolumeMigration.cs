namespace CalviRa.Services;

/// <summary>What Clone &amp; Migrate will do: the text the user confirms, and the script that does it.</summary>
public sealed class MigrationPlan
{
    public string Summary { get; init; } = "";
    public string Script { get; init; } = "";
}

/// <summary>
/// Copies the files of a volume onto a new partition made in free space. The source is only read,
/// and the copy is not made bootable.
/// </summary>
public static class VolumeMigration
{
    public static MigrationPlan Plan(DiskInfo sourceDisk, PartInfo source, DiskInfo destinationDisk, PartInfo free,
        string fileSystem, string label)
    {
        if (source.IsFree || source.Letter.Length != 1 || !char.IsAsciiLetter(source.Letter[0]))
            throw new InvalidOperationException(Loc.T("Choose a source volume with one drive letter."));
        if (!free.IsFree || destinationDisk.Style is not ("GPT" or "MBR"))
            throw new InvalidOperationException(Loc.T("Choose unallocated space on a GPT or MBR disk as the destination."));
        // The new partition takes the whole free area, aligned down to whole MB as DiskService
        // lists it.
        var bytes = free.Size / DiskService.MB * DiskService.MB;
        if (bytes < source.Used)
            throw new InvalidOperationException(Loc.F("The free space ({0}) is smaller than the data used on {1}: ({2}).",
                MergePlanner.Size(bytes), source.Letter, MergePlanner.Size(source.Used)));
        if (!DiskService.FitsFileSystem(fileSystem, bytes))
            throw new InvalidOperationException(Loc.T("Windows formats FAT32 only up to 32 GB. Pick NTFS or exFAT instead."));
        if (DiskService.LabelError(label, fileSystem) is { } error) throw new InvalidOperationException(error);
        label = (label ?? "").Trim();

        // The source guard allows the Windows volume, since copying C: only reads it. FreeSpace
        // then re-reads $disk as the destination disk, after the source letter was checked.
        var script = DiskSafety.Partition(sourceDisk, source, allowWindowsVolume: true) +
            "if([string]$part.DriveLetter -ne " + Ps.Q(source.Letter) + "){throw 'Source drive letter changed. Refresh and try again.'};" +
            DiskSafety.FreeSpace(destinationDisk, free, bytes) +
            $"$new=New-Partition -DiskNumber {destinationDisk.Number} -Offset {free.Offset} -Size {bytes} -AssignDriveLetter -ErrorAction Stop;" +
            $"Format-Volume -Partition $new -FileSystem {fileSystem} -NewFileSystemLabel {Ps.Q(label)} -Force -Confirm:$false -ErrorAction Stop | Out-Null;" +
            $"$target=[string](Get-Partition -DiskNumber {destinationDisk.Number} -PartitionNumber $new.PartitionNumber -ErrorAction Stop).DriveLetter;" +
            "if(-not $target -or [int][char]$target -eq 0){throw 'The new partition got no drive letter. The source was kept.'};" +
            "& \"$env:SystemRoot\\System32\\robocopy.exe\" " + Ps.Q(source.Letter + ":\\.") + " ($target+':\\.') /E /COPY:DAT /XJ /XD 'System Volume Information' '$RECYCLE.BIN' /R:1 /W:1 /NP /NFL /NDL;" +
            "$code=$LASTEXITCODE;if($code -lt 0 -or $code -ge 16){throw ('Some files were not copied (robocopy code '+$code+'). The source was kept.')};" +
            // Bit 8 alone means some files (in use on a running Windows volume, or unreadable) were
            // skipped after their retries; the rest was copied.
            "$skipped=if($code -band 8){' Files in use or not readable were skipped (robocopy code '+$code+').'}else{''};" +
            "'Copy finished on '+$target+':.'+$skipped+' The source was kept. The copy is not bootable.'";

        var summary = string.Join("\n",
            Loc.F("Source: {0}: {1}, {2} used. It is only read and is not changed.", source.Letter,
                source.Label.Length > 0 ? source.Label : Loc.T("Local Disk"), MergePlanner.Size(source.Used)),
            Loc.F("Destination: a new {0} {1} partition labelled “{2}” in the unallocated space of Disk {3} {4}.",
                MergePlanner.Size(bytes), fileSystem, label, destinationDisk.Number, destinationDisk.Name),
            Loc.T("The files are copied; the new partition is not bootable."));
        return new MigrationPlan { Summary = summary, Script = script };
    }
}
