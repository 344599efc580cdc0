/*
 * Names the writable Brief sections and the BriefCode errors a Brief command can fail with. Both
 * enums number their members implicitly from zero in declaration order. So default(BriefCode) is
 * Unknown, and inserting a member shifts the value of every member after it. The lower part of
 * BriefCode adds alias names that share a value with an earlier member. An alias and its target
 * are one value, so they cannot both be case labels in one switch, and formatting such a value may
 * print either name.
 */
namespace Welsabex.SharedApi;

/// <summary>One writable Brief section.</summary>
public enum BriefSectionName
{
    /// <summary>
    /// Decisions is zero and therefore also the default of the type; the order here fixes each
    /// section's number.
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
    ProposalEmpty,

    // Codes the shell names that no wire spelling maps to yet.
    AgentRunActive,
    AlreadyLanded,
    TooManyIds,
    WriteFailed,
    ProductTaskNotFound,
    WelsabexTaskReadOnly,

    // The shell's own names for the codes above.
    NotMember = BriefOwnerRequired,
    ConflictingSections = BriefRevisionConflict,
    BadRequest = InvalidBriefDocument,
    BadSections = InvalidBriefSettings,
    StaleRevision = UnknownBriefId,
    MachineNameTaken = DuplicateMachineName,
    NotWorkingInSprints = SprintsOff,
    /// <summary>
    /// Two aliases can share one target, as here with NotWorkingInSprints; both compare equal to
    /// SprintsOff and to each other.
    /// </summary>
    ProjectWithoutSprintCycle = SprintsOff,
    SprintRunning = SprintsStillOpen,
    RunningWork = SprintHasRunningWork,
    SprintEnded = SprintNotOpen,
    SprintClosed = SprintNotOpen,
    NoSprint = UnknownSprint,
    SprintNotFound = UnknownSprint,
    BadTimeZone = InvalidTimeZone,
    TooManyDays = InvalidSprintDates,
    InClosedSprint = TaskInClosedSprint,
    TaskSprintEnded = TaskInClosedSprint,
    WithAnAgent = TaskAttemptRunning,
    TaskDone = TaskAlreadyComplete,
    TaskIsDone = TaskAlreadyComplete,
    InTechDebt = TaskInTechDebt,
    TaskIsOnBoard = TaskInTechDebt,
    NotTheTasksOwner = TaskOwnerRequired,
    HeldByAnother = TaskClaimedUseReleaseRequest,
    TaskStillOnBoard = TaskClaimedUseReleaseRequest,
    NoTask = TaskNotFound,
    TaskNotOnBoard = AlreadyInTechDebt,
    TaskNotSent = NotInTechDebt,
    KindStale = KindConflict,
    TooLarge = CommandTooLarge,
    VersionMismatch = ProposalStale,
    ProposalsNeedEditing = ProposalStale,
    VersionChanged = ProposalNotOpen,
    NoProposal = ProposalNotFound,
    /// <summary>
    /// This alias targets a member of the group above that has no wire spelling, not one of the
    /// wire codes.
    /// </summary>
    TaskIsWithAgents = AgentRunActive
}
