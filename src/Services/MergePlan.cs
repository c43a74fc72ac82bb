/*
 * Describes a guided merge: the kinds of step, one shown step, and the plan that collects the
 * volumes, sizes, blockers and ordered steps.
 */
using System.Collections.Generic;

namespace CalviRa.Services;

public enum MergeOpKind { DisableWinRE, DeletePartition, ExtendWindows, CreateRecovery, EnableWinRE, Verify }

/// <summary>One step of the guided operation, simple enough to show before asking for permission.</summary>
public sealed record MergeOp(
    MergeOpKind Kind,
    string Text,
    PartInfo? Part = null,
    ulong Offset = 0,
    ulong Bytes = 0);

public sealed class MergePlan
{
    public DiskInfo? Disk;
    public PartInfo? Windows, Recovery;
    public ulong OldSize, NewSize, RecoveryBytes, RecoveryOffset, RegionEnd;
    public readonly List<string> Blockers = [], Notes = [];
    public readonly List<PartInfo> Remove = [];
    public readonly List<MergeOp> Ops = [];
    public ulong DataBytes;
    public bool UnmeasuredData;
    public string Signature = "";

    public bool MoveRecovery => Recovery is not null;
    public bool Ok => Blockers.Count == 0;
    /// <summary>
    /// Returns zero instead of wrapping the unsigned subtraction when the new size is not larger.
    /// </summary>
    public ulong Gain => NewSize > OldSize ? NewSize - OldSize : 0;
}
