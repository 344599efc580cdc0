namespace Welsabex.Boundary;

/// <summary>
/// What happens to the task when a drop request is not answered. Spelled by
/// <see cref="HeadsUpDropRequestConverter"/>'s own table, so it needs no wire names.
/// </summary>
public enum HeadsUpDropRequestThen
{
    Relegate,
    Free,

    /// <summary>The shell's names: a relegated task keeps its place in the sprint; a freed one is released.</summary>
    KeepInSprint = Relegate,
    Release = Free,
}

/// <summary>Where a drop request stands, spelled by <see cref="HeadsUpDropRequestConverter"/>.</summary>
public enum HeadsUpDropRequestState
{
    Requested,
    Declined,
    HeldByPerson,
}

/// <summary>The codes <see cref="HeadsUpDropRequestReason"/> maps its wire words to.</summary>
public enum HeadsUpDropRequestReasonCode
{
    Unknown,
    OutOfTime,
    Blocked,
    LowValue,
    Cosmetic,
    Superseded,
    NeedsDecision,
    Finding,
    Other,
}
