/*
 * Builds PowerShell guard fragments that re-check, when they run, that a disk, partition, volume,
 * drive letter or free range still matches the snapshot held in DiskInfo and PartInfo, and throw
 * before anything else runs if it does not. Partition, Identify and FreeSpace each begin with the
 * Disk fragment, so the disk identity check runs first and sets the $disk variable their later
 * checks read. Each fragment ends with a semicolon, so another statement can follow it. PartInfo
 * derives the protection flag, the explanation text and the display labels for a partition.
 */
namespace CalviRa.Services;

public static class DiskSafety
{
    /// <summary>
    /// A disk number alone can point to another disk after a re-scan, so the script also compares
    /// UniqueId case-sensitively (-cne) and the exact size. allowOffline leaves out only the final
    /// offline/read-only check.
    /// </summary>
    public static string Disk(DiskInfo disk, bool allowOffline = false)
    {
        if (!string.IsNullOrEmpty(disk.LayoutError))
            throw new InvalidOperationException("The disk layout is incomplete. Refresh before continuing.");
        // A negative number, zero size or blank UniqueId means the snapshot cannot identify the
        // disk, so the script would have nothing to compare against.
        if (disk.Number < 0 || disk.Size == 0 || string.IsNullOrWhiteSpace(disk.UniqueId))
            throw new InvalidOperationException(
                "Disk identity is unavailable. Refresh the drive list before continuing.");
        return "$disk=Get-Disk -Number " + disk.Number + " -ErrorAction Stop;" +
               "if([string]$disk.UniqueId -cne " + Ps.Q(disk.UniqueId) +
               " -or [uint64]$disk.Size -ne " + disk.Size +
               "){throw 'Disk identity changed. Refresh and select the disk again.'};" +
               (allowOffline ? "" : "if($disk.IsOffline -or $disk.IsReadOnly){throw 'Disk is offline or read-only. No changes were made.'};");
    }

    public static string Partition(DiskInfo disk, PartInfo part,
        bool allowWindowsVolume = false)
    {
        // Only real partitions on this same disk qualify, and partition numbers start at 1.
        if (part.IsFree || part.Disk != disk.Number || part.Number < 1 || part.Size == 0)
            throw new InvalidOperationException("Select an existing partition.");
        // allowWindowsVolume bypasses only this C# check and the system/boot/active script check
        // below. The script still rejects hidden, read-only and shadow-copy partitions and any
        // type outside its list.
        if (part.Protected && !allowWindowsVolume)
            throw new InvalidOperationException(
                "This partition is protected and cannot be changed by this operation.");
        // Offset and size are compared because partition numbers can shift after a layout change.
        string script = Disk(disk) +
                        "$part=Get-Partition -DiskNumber " + disk.Number +
                        " -PartitionNumber " + part.Number + " -ErrorAction Stop;" +
                        "if([uint64]$part.Offset -ne " + part.Offset +
                        " -or [uint64]$part.Size -ne " + part.Size +
                        "){throw 'Partition layout changed. Refresh and try again.'};" +
                        "if($part.IsReadOnly -or $part.IsHidden -or $part.IsShadowCopy)" +
                        "{throw 'Hidden, read-only or shadow-copy partitions are protected.'};" +
                        "if([string]$part.Type -notin @('Basic','IFS','FAT32','FAT16','FAT12','Logical','Primary'))" +
                        "{throw 'This partition type is not supported for modification.'};";
        // $env:SystemDrive is trimmed to its letter, e.g. "C:" becomes "C", so the Windows volume
        // is caught even when it is not flagged as system or boot.
        if (!allowWindowsVolume)
            script += "if($part.IsSystem -or $part.IsBoot -or $part.IsActive " +
                      "-or [string]$part.DriveLetter -eq " +
                      "$env:SystemDrive.TrimEnd(':')){throw 'Windows and boot partitions are protected.'};";
        // With no GUID in the snapshot, offset and size are the only identity checks.
        if (!string.IsNullOrWhiteSpace(part.Guid))
            script += "if([string]$part.Guid -cne " + Ps.Q(part.Guid) +
                      "){throw 'Partition identity changed. Refresh and try again.'};";
        return script;
    }

    /// <summary>
    /// Uses the same identity checks as Partition but no protection checks, so protected partitions
    /// pass as long as they have a drive letter.
    /// </summary>
    public static string Identify(DiskInfo disk, PartInfo part)
    {
        if (part.IsFree || part.Disk != disk.Number || part.Number < 1 || part.Size == 0)
            throw new InvalidOperationException("Select an existing partition.");
        string script = Disk(disk) +
                        "$part=Get-Partition -DiskNumber " + disk.Number +
                        " -PartitionNumber " + part.Number + " -ErrorAction Stop;" +
                        "if([uint64]$part.Offset -ne " + part.Offset +
                        " -or [uint64]$part.Size -ne " + part.Size +
                        "){throw 'Partition layout changed. Refresh and try again.'};";
        if (!string.IsNullOrWhiteSpace(part.Guid))
            script += "if([string]$part.Guid -cne " + Ps.Q(part.Guid) +
                      "){throw 'Partition identity changed. Refresh and try again.'};";
        // An empty DriveLetter or a NUL character both count as no letter.
        return script + "if(-not $part.DriveLetter -or " +
               "[int][char]$part.DriveLetter -eq 0){throw 'This partition has no drive letter.'};";
    }

    /// <summary>
    /// Lower-case input is accepted and upper-cased before it goes into the script. Get-Volume with
    /// -ErrorAction Stop throws if the letter is gone.
    /// </summary>
    public static string Volume(char letter)
    {
        if (!char.IsAsciiLetter(letter)) throw new InvalidOperationException("Choose a drive letter.");
        letter = char.ToUpperInvariant(letter);
        return "$vol=Get-Volume -DriveLetter " + letter + " -ErrorAction Stop;" +
               "if([string]$vol.DriveLetter -ne '" + letter +
               "'){throw 'That drive is no longer available. Refresh and try again.'};";
    }

    public static string UnusedLetter(char letter)
    {
        // The letter is not upper-cased here, so a lower-case 'd' is rejected because it is
        // greater than 'Z'.
        if (letter is < 'D' or > 'Z')
            throw new InvalidOperationException("Choose a drive letter from D through Z.");
        // Partitions on every disk are searched. @() makes Count valid when there are zero or one
        // matches.
        return "$wanted='" + letter + "';" +
               "if(@(Get-Partition -ErrorAction SilentlyContinue | " +
               "Where-Object { [string]$_.DriveLetter -eq $wanted }).Count -gt 0)" +
               "{throw 'That drive letter is now in use. Refresh and choose another.'};";
    }

    public static string FreeSpace(DiskInfo disk, PartInfo part, ulong bytes)
    {
        // Offset is checked against disk size before the subtraction so the unsigned value cannot
        // wrap. Example: size 100, offset 40, bytes 70 gives 70 > 60, so it is rejected.
        if (!part.IsFree || part.Disk != disk.Number || bytes == 0 ||
            bytes > part.Size || part.Offset > disk.Size || bytes > disk.Size - part.Offset)
            throw new InvalidOperationException("Requested partition does not fit in the selected free space.");
        // The C# flag is written into the script as a literal $true or $false.
        string extended = part.InExtended ? "$true" : "$false";
        // Ranges overlap when $o < $end and $e > $start, so touching ranges do not count. Example:
        // start 100, end 200 and an existing 0–100 gives $e = 100, which is not greater than 100.
        // The only overlap allowed is an Extended partition that fully contains the range, and
        // only for a logical request. Exactly one such container must exist. Get-Partition runs
        // only when the disk reports partitions, so an empty disk gives an empty loop.
        return Disk(disk) +
               "if([string]$disk.PartitionStyle -notin @('GPT','MBR'))" +
               "{throw 'Initialize the disk before creating a partition.'};" +
               "$start=[uint64]" + part.Offset + ";$end=$start+[uint64]" + bytes + ";" +
               "$inside=0;" +
               "foreach($existing in @(if($disk.NumberOfPartitions -ne 0){Get-Partition -DiskNumber " + disk.Number +
               " -ErrorAction Stop})){" +
               "$o=[uint64]$existing.Offset;$e=$o+[uint64]$existing.Size;" +
               "if(-not ($o -lt $end -and $e -gt $start)){continue};" +
               "if([string]$existing.Type -eq 'Extended' -and $o -le $start -and $e -ge $end)" +
               "{$inside++;if(" + extended + "){continue}};" +
               "throw 'The selected space is no longer free. Refresh and try again.'};" +
               "if(" + extended + " -and $inside -ne 1)" +
               "{throw 'This free space is no longer inside one extended partition. Refresh and try again.'};" +
               "if(" + extended + " -and [string]$disk.PartitionStyle -ne 'MBR')" +
               "{throw 'Logical partitions require an MBR disk. Refresh and try again.'};";
    }
}

public sealed class DiskInfo
{
    public int Number { get; init; }
    public string Name { get; init; } = "";
    public string UniqueId { get; init; } = "";
    public string Style { get; init; } = "";
    public string Bus { get; init; } = "";
    public bool IsReadOnly { get; init; }
    public bool IsSystem { get; init; }
    public bool IsBoot { get; init; }
    public bool IsOffline { get; init; }
    public string Media { get; init; } = "";
    public string Health { get; init; } = "";
    /// <summary>
    /// The only settable snapshot field. A non-empty value makes DiskSafety.Disk refuse the disk.
    /// </summary>
    public string LayoutError { get; set; } = "";
    public ulong Size { get; init; }
    public List<PartInfo> Parts { get; } = [];
}

public sealed class PartInfo
{
    /// <summary>
    /// Disk holds the disk number that the guards compare with DiskInfo.Number.
    /// </summary>
    public int Disk, Number;
    public string Letter = "", FileSystem = "", Label = "", Type = "";
    public ulong Offset, Size, Used;
    public bool IsSystem, IsBoot, IsFree, ShowInBar = true, IsHidden, IsReadOnly,
        IsActive, IsShadowCopy, InExtended;
    public string Guid = "";

    /// <summary>
    /// Free space is never protected. The type list matches the -notin list in the Partition
    /// script, so types such as Extended, Held, Recovery, System and Reserved count as protected.
    /// </summary>
    public bool Protected => !IsFree &&
        (IsSystem || IsBoot || IsHidden || IsReadOnly || IsActive || IsShadowCopy ||
        Type is not ("Basic" or "FAT32" or "FAT16" or "FAT12" or "IFS" or "Logical" or "Primary"));

    /// <summary>
    /// Returns "" when nothing is protected. windowsVolume, boot and system are tested before type,
    /// so their message wins over a type-specific one.
    /// </summary>
    public string ProtectionReason(bool windowsVolume)
    {
        if (!Protected && !windowsVolume) return "";
        if (windowsVolume || IsBoot || IsSystem)
            return Loc.T("Windows needs this partition to start, so format and delete are turned off.");
        if (Type == "Extended")
            return Loc.T("This is the extended partition container. Format and delete are turned off. Unused space inside it is listed on its own and can become a logical partition.");
        if (Type == "Held")
            return Loc.T("This space belongs to an extended partition. Format and delete are turned off.");
        if (Type == "Recovery")
            return Loc.T("Recovery partitions are protected, so format and delete are turned off.");
        if (IsHidden || IsReadOnly || IsShadowCopy || IsActive)
            return Loc.T("Hidden, read-only, shadow-copy, and active partitions are protected, so format and delete are turned off.");
        return Loc.T("This partition type is not supported, so format and delete are turned off.");
    }

    /// <summary>
    /// Free space and non-data types show 0. A partition with no letter or zero size shows as full,
    /// because its usage is not measured. Example: Used 30 and Size 120 gives 0.25. The clamp caps
    /// the share at 1 when Used exceeds Size.
    /// </summary>
    public double UsedShare => IsFree || Type is "Extended" or "RAW" or "Offline" or "Held"
        ? 0
        : Letter == "" || Size == 0
            ? 1
            : Math.Clamp((double)Used / Size, 0, 1);
    /// <summary>
    /// A drive letter takes priority over the type label. Unknown types fall back to "#" plus the
    /// partition number.
    /// </summary>
    public string Short => IsFree ? (InExtended ? Loc.T("Logical") : Loc.T("Free"))
        : Letter != "" ? Letter + ":" : Type switch
    {
        "System" => "EFI",
        "Reserved" => "MSR",
        "Recovery" => "Recovery",
        "Extended" => "Ext",
        "Held" => "Held",
        "RAW" => "RAW",
        "Offline" => "Offline",
        _ => "#" + Number
    };

    /// <summary>
    /// Except for RAW, Offline and Extended, the letter prefix is followed by the label when one is
    /// set, and otherwise by a name based on the type.
    /// </summary>
    public string Name => IsFree ? (InExtended ? Loc.T("Unallocated logical") : Loc.T("Unallocated")) : Type switch
    {
        "RAW" => Loc.T("Unrecognized disk"),
        "Offline" => Loc.T("Offline disk"),
        "Extended" => Loc.T("Extended partition"),
        _ => (Letter != "" ? Letter + ": " : "") + (Label != "" ? Label : Type switch
        {
            "System" => "EFI " + Loc.T("System"),
            "Reserved" => Loc.T("Microsoft Reserved"),
            "Recovery" => Loc.T("Recovery"),
            _ when Letter != "" => Loc.T("Local Disk"),
            _ => Loc.F("Partition {0}", Number)
        })
    };
}
