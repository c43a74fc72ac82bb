/*
 * Hands a PowerShell script to Ps.RunAsync that lists disks, their partitions and lettered volumes
 * as one compressed JSON object, then parses that JSON into DiskInfo objects ordered by disk
 * number, each with its partitions attached. Each disk's layout is checked for fit and overlap,
 * then rebuilt as an offset-ordered list mixing real partitions with free-space entries (Number
 * -1, IsFree) that are MB-aligned and at least 64 MB. A disk whose layout fails the checks ends
 * with no parts and a LayoutError message. The public helpers after the parser check label, size
 * and health values and convert between GB doubles and exact byte counts for create and resize.
 */
using System.Text.Json;

namespace CalviRa.Services;

/// <summary>Physical disks and their partitions, laid out by byte offset.</summary>
public static class DiskService
{
    /// <summary>
    /// These are binary units, 2^20 and 2^30 bytes, and every gap boundary and aligned size below
    /// is a multiple of MB.
    /// </summary>
    public const ulong MB = 1048576, GB = 1073741824;
    /// <summary>
    /// 64 MiB is 67,108,864 bytes; free areas smaller than this are left out of layouts and
    /// rejected by CreateBytes.
    /// </summary>
    public const ulong MinCreateBytes = 64 * MB;

    // Media type comes from Get-PhysicalDisk, matched by UniqueId, and may be missing. The JSON parser
    // accepts sizes and offsets either as numbers or as strings.
    const string Script = "$pd=@{};Get-PhysicalDisk -EA SilentlyContinue|%{$pd[\"$($_.UniqueId)\"]=\"$($_.MediaType)\"}\r\n" +
        "$d=@(Get-Disk|%{[pscustomobject]@{Number=$_.Number;UniqueId=[string]$_.UniqueId;IsReadOnly=[bool]$_.IsReadOnly;Name=$_.FriendlyName;Size=$_.Size;Style=\"$($_.PartitionStyle)\";Bus=\"$($_.BusType)\";Health=\"$($_.HealthStatus)\";IsSystem=[bool]$_.IsSystem;IsBoot=[bool]$_.IsBoot;IsOffline=[bool]$_.IsOffline;Media=$pd[\"$($_.UniqueId)\"]}})\r\n" +
        // Offline, empty and RAW disks are skipped when partitions are read.
        "$p=@(Get-Disk|?{-not $_.IsOffline -and $_.NumberOfPartitions -gt 0 -and [string]$_.PartitionStyle -ne 'RAW'}|Get-Partition -EA Stop|%{$l='';if($_.DriveLetter -and [int][char]$_.DriveLetter -ne 0){$l=\"$($_.DriveLetter)\"};[pscustomobject]@{Disk=$_.DiskNumber;Guid=[string]$_.Guid;IsReadOnly=[bool]$_.IsReadOnly;IsHidden=[bool]$_.IsHidden;IsActive=[bool]$_.IsActive;IsShadowCopy=[bool]$_.IsShadowCopy;Number=$_.PartitionNumber;Letter=$l;Offset=$_.Offset;Size=$_.Size;IsSystem=[bool]$_.IsSystem;IsBoot=[bool]$_.IsBoot;Type=\"$($_.Type)\"}})\r\n" +
        "$v=@(Get-Volume|?{$_.DriveLetter}|%{[pscustomobject]@{Letter=\"$($_.DriveLetter)\";Label=$_.FileSystemLabel;FS=$_.FileSystem;Free=$_.SizeRemaining;Size=$_.Size}})\r\n" +
        "[pscustomobject]@{Disks=$d;Parts=$p;Vols=$v}|ConvertTo-Json -Depth 4 -Compress";

    public static async Task<List<DiskInfo>> LoadAsync()
    {
        // The script gets 45 seconds; on failure its output text becomes the exception message.
        var (ok, output) = await Ps.RunAsync(Script, TimeSpan.FromSeconds(45));
        if (!ok) throw new InvalidOperationException(output);
        return Parse(output);
    }

    public static List<DiskInfo> Parse(string json)
    {
        // Parsing starts at the first brace, so any text printed before the JSON object is
        // skipped.
        var i = json.IndexOf('{');
        if (i < 0) throw new InvalidOperationException("Windows returned no disk information.");
        using var doc = JsonDocument.Parse(json[i..]);
        var root = doc.RootElement;

        // A disk with an empty partition style counts as RAW, which makes AddGaps show it as one
        // block.
        var disks = A(root, "Disks").Select(e => new DiskInfo
        {
            Number = (int)N(e, "Number"), Name = S(e, "Name"), UniqueId = S(e, "UniqueId"),
            IsReadOnly = B(e, "IsReadOnly"), Size = N(e, "Size"), Style = S(e, "Style") is { Length: > 0 } st ? st : "RAW",
            Bus = S(e, "Bus"), Media = S(e, "Media"), Health = S(e, "Health"),
            IsSystem = B(e, "IsSystem"), IsBoot = B(e, "IsBoot"), IsOffline = B(e, "IsOffline"),
        }).OrderBy(d => d.Number).ToList();

        // Volumes are keyed by drive letter, and a later entry with the same letter replaces an
        // earlier one.
        var vols = new Dictionary<string, JsonElement>();
        foreach (var v in A(root, "Vols")) vols[S(v, "Letter")] = v;

        foreach (var e in A(root, "Parts"))
        {
            // A partition whose disk number matches no listed disk is dropped.
            var d = disks.FirstOrDefault(x => x.Number == (int)N(e, "Disk"));
            if (d is null) continue;
            var p = new PartInfo
            {
                Disk = d.Number,
                Number = (int)N(e, "Number"), Letter = S(e, "Letter"),
                Offset = N(e, "Offset"), Size = N(e, "Size"),
                IsSystem = B(e, "IsSystem"), IsBoot = B(e, "IsBoot"), Type = S(e, "Type"),
                Guid = S(e, "Guid"), IsReadOnly = B(e, "IsReadOnly"), IsHidden = B(e, "IsHidden"),
                IsActive = B(e, "IsActive"), IsShadowCopy = B(e, "IsShadowCopy"),
            };
            // Partitions without a letter get no label, file system or usage figure.
            if (p.Letter != "" && vols.TryGetValue(p.Letter, out var v))
            {
                p.Label = S(v, "Label"); p.FileSystem = S(v, "FS");
                ulong size = N(v, "Size"), free = N(v, "Free");
                // If a volume reports more free space than its size, Used is 0 instead of a
                // wrapped ulong.
                p.Used = size > free ? size - free : 0;
            }
            d.Parts.Add(p);
        }

        foreach (var d in disks)
        {
            // One bad layout affects only its own disk: that disk loses its parts and keeps the
            // message, and the other disks are still returned.
            try { AddGaps(d); }
            catch (Exception ex) when (ex is InvalidOperationException or OverflowException)
            {
                d.Parts.Clear();
                d.LayoutError = ex.Message;
            }
        }
        return disks;
    }

    /// <summary>Interleaves real partitions with the free space between them. Offline and RAW disks are
    /// shown as a single block covering the whole device.</summary>
    static void AddGaps(DiskInfo d)
    {
        // An offline disk exposes no partitions; show it as one opaque block.
        if (d.IsOffline)
        {
            // A placeholder is added only when the disk has no parts and a nonzero size; parts it
            // already has are kept as they are.
            if (d.Parts.Count == 0 && d.Size > 0) d.Parts.Add(new PartInfo { Disk = d.Number, Number = -1, Offset = 0, Size = d.Size, Type = "Offline" });
            return;
        }
        if (d.Style == "RAW")
        {
            // Any partitions read for a RAW disk are discarded; a zero-size RAW disk ends with no
            // entries at all.
            d.Parts.Clear();
            if (d.Size > 0) d.Parts.Add(new PartInfo { Disk = d.Number, Number = -1, Offset = 0, Size = d.Size, Type = "RAW" });
            return;
        }

        // Every partition must have a nonzero size and lie inside the disk before any ordering is
        // done.
        foreach (var p in d.Parts) EnsureFits(d, p);
        // Containers and leaves are checked for overlap separately, because a logical leaf lies
        // inside a container by design.
        var extended = d.Parts.Where(p => p.Type == "Extended").OrderBy(p => p.Offset).ToList();
        var leaves = d.Parts.Where(p => p.Type != "Extended").OrderBy(p => p.Offset).ToList();
        EnsureNoOverlap(extended);
        EnsureNoOverlap(leaves);

        // A logical partition must be inside one extended container. Reject every other overlap.
        foreach (var leaf in leaves)
        {
            if (leaf.Type == "Logical" && !extended.Any(c => Contains(c, leaf)))
                throw new InvalidOperationException("Invalid or overlapping partition layout. No actions are available.");
            // For example, a leaf from 100 MB to 200 MB against a container from 150 MB to 400 MB
            // overlaps without being contained and throws.
            if (extended.Any(c => Overlaps(leaf, c) && !Contains(c, leaf)))
                throw new InvalidOperationException("Invalid or overlapping partition layout. No actions are available.");
        }

        // Top-level layout: partitions outside any container, plus the containers themselves, by offset.
        var order = leaves.Where(l => !extended.Any(c => Contains(c, l))).Concat(extended).OrderBy(p => p.Offset).ToList();
        var list = new List<PartInfo>();
        // Free space starts at 1 MB, so the first megabyte is never offered. On GPT disks over 2
        // MB the last megabyte is left out too, e.g. limit = Size − 1,048,576.
        ulong pos = MB, limit = d.Style == "GPT" && d.Size > 2 * MB ? d.Size - MB : d.Size;
        foreach (var p in order)
        {
            // The free gap between the end of the previous entry and the start of this one.
            Gap(d, list, pos, p.Offset);
            list.Add(p);
            // pos tracks the furthest end reached so far, and the next gap starts there.
            pos = Math.Max(pos, End(p));
        }
        Gap(d, list, pos, limit);

        foreach (var container in extended)
        {
            // The container is hidden from the bar; its logical partitions and free space inside it are shown.
            container.ShowInBar = false;
            // Free space inside a container runs from its start, between its logical partitions,
            // to its end, and is marked InExtended.
            ulong c = container.Offset;
            foreach (var l in leaves.Where(l => Contains(container, l)).OrderBy(l => l.Offset))
            {
                Hold(d, list, c, l.Offset);
                list.Add(l);
                c = End(l);
            }
            Hold(d, list, c, End(container));
        }

        // Entries are ordered by offset. At equal offsets an entry with ShowInBar true comes
        // first, since b is compared to a, so a hidden container follows the leaf or free block
        // sharing its start.
        list.Sort((a, b) =>
        {
            int c = a.Offset.CompareTo(b.Offset);
            return c != 0 ? c : b.ShowInBar.CompareTo(a.ShowInBar);
        });
        d.Parts.Clear();
        d.Parts.AddRange(list);
    }

    static void EnsureFits(DiskInfo d, PartInfo p)
    {
        // Offset is compared first so that d.Size - p.Offset cannot wrap, and size is compared
        // against the remainder so that no sum can overflow.
        if (p.Size == 0 || p.Offset > d.Size || p.Size > d.Size - p.Offset)
            throw new InvalidOperationException("Invalid or overlapping partition layout. No actions are available.");
    }

    static void EnsureNoOverlap(List<PartInfo> parts)
    {
        // The list must be sorted by offset; each part may start exactly where the previous one
        // ends, but not before.
        ulong end = 0;
        foreach (var p in parts)
        {
            if (end > p.Offset) throw new InvalidOperationException("Invalid or overlapping partition layout. No actions are available.");
            end = End(p);
        }
    }

    /// <summary>
    /// Both ends are inclusive, so a part with the same extent as outer counts as contained.
    /// </summary>
    static bool Contains(PartInfo outer, PartInfo inner) => inner.Offset >= outer.Offset && End(inner) <= End(outer);
    /// <summary>
    /// Ranges are half-open, so parts that only touch do not overlap.
    /// </summary>
    static bool Overlaps(PartInfo a, PartInfo b) => a.Offset < End(b) && b.Offset < End(a);
    static ulong End(PartInfo p)
    {
        // checked turns a wrapped end into the same layout error as the other checks.
        try { return checked(p.Offset + p.Size); }
        catch (OverflowException) { throw new InvalidOperationException("Invalid or overlapping partition layout. No actions are available."); }
    }

    static void Gap(DiskInfo d, List<PartInfo> list, ulong from, ulong to)
    {
        if (to <= from) return;
        // The start rounds up to a whole MB and the length down. For example, from 1,048,577 to
        // 200,000,000 gives a = 2,097,152 and b = 188 MB = 197,132,288, which is kept because it
        // is at least 64 MB.
        ulong a = (from + MB - 1) / MB * MB;
        if (to <= a) return;
        ulong b = (to - a) / MB * MB;
        if (b >= MinCreateBytes) list.Add(new PartInfo { Disk = d.Number, Number = -1, Offset = a, Size = b, IsFree = true });
    }

    static void Hold(DiskInfo d, List<PartInfo> list, ulong from, ulong to)
    {
        if (to <= from) return;
        // Same alignment and 64 MB minimum as Gap, but the entry is marked as free space inside a
        // container.
        ulong a = (from + MB - 1) / MB * MB;
        if (to <= a) return;
        ulong b = (to - a) / MB * MB;
        if (b >= MinCreateBytes) list.Add(new PartInfo { Disk = d.Number, Number = -1, Offset = a, Size = b, IsFree = true, InExtended = true });
    }

    // -- JSON helpers ------------------------------------------------------------------------

    static IEnumerable<JsonElement> A(JsonElement r, string n)
    {
        // A missing property gives an empty list, a lone object is treated as a one-element list,
        // and any other kind gives nothing.
        if (!r.TryGetProperty(n, out var v)) return new List<JsonElement>();
        return v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList()
            : v.ValueKind == JsonValueKind.Object ? new List<JsonElement> { v } : new List<JsonElement>();
    }
    /// <summary>
    /// Numbers, booleans and nulls all read as an empty string here.
    /// </summary>
    static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A missing property reads as 0; a present but unusable value throws through FlexibleNumber.
    /// </summary>
    static ulong N(JsonElement e, string n) => e.TryGetProperty(n, out var v) ? FlexibleNumber(v, n) : 0UL;

    /// <summary>
    /// Accepts either an object or an array holding exactly one object, and both SizeMin and
    /// SizeMax must be present.
    /// </summary>
    public static void ReadSupportedSize(string json, out ulong min, out ulong max)
    {
        // An array of one range starts with a bracket, so parsing starts there when it comes first.
        var i = json.IndexOfAny(['{', '[']);
        if (i < 0) throw new InvalidOperationException("Windows returned no size range.");
        using var doc = JsonDocument.Parse(json[i..]);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array)
        {
            // An empty array or one with several ranges is rejected rather than picking one.
            if (root.GetArrayLength() != 1) throw new InvalidOperationException("Windows returned no size range.");
            root = root[0];
        }
        if (!root.TryGetProperty("SizeMin", out var lo) || !root.TryGetProperty("SizeMax", out var hi))
            throw new InvalidOperationException("Windows returned no size range.");
        min = FlexibleNumber(lo, "SizeMin");
        max = FlexibleNumber(hi, "SizeMax");
        // Equal bounds pass here; HasResizeRoom rejects them later.
        if (max < min) throw new InvalidOperationException("Windows returned no size range.");
    }

    static ulong FlexibleNumber(JsonElement v, string name)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Number:
                if (v.TryGetUInt64(out ulong exact)) return exact;
                // Numbers written with a fraction, such as 500.0, are accepted through decimal
                // only when whole and within ulong range.
                if (v.TryGetDecimal(out decimal d) && d >= 0 && d <= ulong.MaxValue && decimal.Truncate(d) == d)
                    return (ulong)d;
                break;
            case JsonValueKind.String:
                // A string must parse as an unsigned integer.
                if (ulong.TryParse(v.GetString(), out ulong converted)) return converted;
                break;
            // Null counts as 0, while booleans, objects and arrays fall through to the error.
            case JsonValueKind.Undefined or JsonValueKind.Null:
                return 0;
        }
        throw new InvalidOperationException($"Windows returned an invalid size for {name}.");
    }
    /// <summary>
    /// Only a JSON true counts; missing, false, strings and numbers all give false.
    /// </summary>
    static bool B(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Null, empty, "Healthy", "Warning" and "Unknown" are not faults; any other text, such as
    /// "Unhealthy", is.
    /// </summary>
    public static bool HealthIsFault(string health) => health is not null and not "" and not "Healthy" and not "Warning" and not "Unknown";

    public static string? LabelError(string label, string fileSystem)
    {
        // A null label is treated as empty, which passes every check.
        label = (label ?? "").Trim();
        if (label.Any(c => char.IsControl(c) || @"\/:*?""<>|".Contains(c)))
            return "Volume labels cannot contain \\ / : * ? \" < > | or control characters.";
        // Limit is 11 for FAT variants and exFAT and 32 otherwise, counted after trimming.
        int max = fileSystem switch { "FAT32" or "FAT" or "FAT16" or "FAT12" or "exFAT" => 11, _ => 32 };
        // null means the label is acceptable; otherwise the message is shown.
        return label.Length <= max ? null : $"{fileSystem} labels can be at most {max} characters.";
    }

    /// <summary>
    /// Only FAT32 is limited, to 32 GB (34,359,738,368 bytes) inclusive; every other file system
    /// fits.
    /// </summary>
    public static bool FitsFileSystem(string fileSystem, ulong bytes)
        => fileSystem != "FAT32" || bytes <= 32UL * GB;

    /// <summary>
    /// Dividing in decimal keeps the quotient exact before it is narrowed to double.
    /// </summary>
    public static double BytesToGb(ulong bytes) => (double)((decimal)bytes / GB);
    public static bool HasResizeRoom(ulong min, ulong max) => max > min;

    /// <summary>Exact aligned create size. A value at or above the whole free block (within a ten-millionth
    /// of a GB) takes the exact aligned free size; anything else aligns down to a megabyte and must fit.
    /// Malformed values are rejected by GbToBytes.</summary>
    public static ulong CreateBytes(double gb, ulong freeBytes)
    {
        // For example, 10 GB plus 500 KB free aligns down to 10,737,418,240 bytes, and entering 10
        // then takes the whole block.
        ulong alignedFree = freeBytes / MB * MB;
        if (alignedFree < MinCreateBytes) throw new InvalidOperationException("This free area is too small for a partition.");
        if (!double.IsFinite(gb)) throw new InvalidOperationException("Enter a valid partition size.");
        // The tolerance of 1e-7 GB is about 107 bytes, enough to absorb display rounding of the
        // free size.
        if (gb >= BytesToGb(alignedFree) - 0.0000001) return alignedFree;
        // Other sizes round down to whole megabytes; for example, 1.5 GB gives 1,610,612,736
        // bytes.
        ulong bytes = GbToBytes(gb) / MB * MB;
        if (bytes < MinCreateBytes || bytes > alignedFree)
            throw new InvalidOperationException("That size does not fit in the free space.");
        return bytes;
    }

    /// <summary>Resize doubles are display values and do not round-trip exactly. Values within a
    /// ten-millionth of a GB of either bound snap to the exact bound before aligning, so a round trip
    /// cannot become unsupported merely because the partition is a few bytes off.</summary>
    public static ulong ResizeBytes(double gb, ulong min, ulong max)
    {
        if (!HasResizeRoom(min, max)) throw new InvalidOperationException("No room to resize.");
        if (!double.IsFinite(gb)) throw new InvalidOperationException("Enter a valid partition size.");
        ulong bytes = gb >= BytesToGb(max) - 0.0000001 ? max
            : gb <= BytesToGb(min) + 0.0000001 ? min
            : GbToBytes(gb) / MB * MB;
        // Aligning down can fall below a min that is not MB-aligned, and that case throws here.
        if (bytes < min || bytes > max) throw new InvalidOperationException("The aligned size is outside the supported range. Refresh and try again.");
        return bytes;
    }

    static ulong GbToBytes(double gb)
    {
        if (!double.IsFinite(gb) || gb <= 0) throw new InvalidOperationException("Enter a valid partition size.");
        decimal bytes;
        // A double beyond decimal's range throws OverflowException, which is reported as invalid
        // input.
        try { bytes = (decimal)gb * GB; }
        catch (OverflowException) { throw new InvalidOperationException("Enter a valid partition size."); }
        if (bytes <= 0 || bytes > ulong.MaxValue) throw new InvalidOperationException("Enter a valid partition size.");
        // Rounds to the nearest byte, with halves going away from zero.
        return (ulong)decimal.Round(bytes, 0, MidpointRounding.AwayFromZero);
    }
}
