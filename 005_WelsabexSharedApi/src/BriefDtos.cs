namespace Welsabex.SharedApi;

/// <summary>One writable Brief section.</summary>
public enum BriefSectionName
{
    /// <summary>
    /// Only writable sections are listed here. BriefSectionKey adds Sprint and TechDebt, which are
    /// read but not written through this enum.
    /// </summary>
    Decisions,
    Impact,
    About,
    HouseRules,
    Standards,
    Machines
}

/// <summary>Error codes a Brief command can fail with.</summary>
public enum BriefCode
{
    /// <summary>
    /// Unknown is the zero value, so a default BriefCode reads as Unknown.
    /// </summary>
    Unknown,
    BriefOwnerRequired,
    BriefRevisionConflict,
    InvalidBriefDocument,
    InvalidBriefSettings,
    UnknownBriefId,
    DuplicateMachineName,
    SprintsOff,
    SprintsStillOpen,
    SprintHasRunningWork,
    SprintNotOpen,
    UnknownSprint,
    InvalidTimeZone,
    InvalidSprintDates,
    TaskInClosedSprint,
    TaskAttemptRunning,
    TaskAlreadyComplete,
    TaskInTechDebt,
    TaskOwnerRequired,
    TaskClaimedUseReleaseRequest,
    TaskNotFound,
    AlreadyInTechDebt,
    NotInTechDebt,
    AlreadyEnrolled,
    KindConflict,
    IdempotencyConflict,
    CommandInvalid,
    CommandTooLarge,
    ProposalStale,
    ProposalNotOpen,
    ProposalNotFound,
    ProposalEmpty
}
