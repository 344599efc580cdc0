/*
 * Defines the shared vocabulary for messages crossing the host boundary. It has enums whose
 * members each carry a camelCase wire name through WireName and are read and written by
 * WireEnumConverter, request payload records with fixed JSON property names, and helpers that
 * build workspace commands. Every converted enum starts with Unknown, so its zero and default
 * value is Unknown rather than a real state. Some enums add alias members that share a value with
 * a wire-named member, so other code can use its own names without a second wire string. The two
 * defect enums and the failure-treatment enum carry no converter attribute and no Unknown member.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Error categories reported across the boundary. Unknown has value 0 and no wire name, so an error
/// kind left unset reads as Unknown, and each real category has its own string such as
/// "preconditionUnmet".
/// </summary>
[JsonConverter( typeof(WireEnumConverter<HostErrorKind>) )]
public enum HostErrorKind
{
    Unknown,
    [WireName( "malformedRequest" )] MalformedRequest,
    [WireName( "missingCommand" )] MissingCommand,
    [WireName( "missingField" )] MissingField,
    [WireName( "unsupportedOperation" )] UnsupportedOperation,
    [WireName( "preconditionUnmet" )] PreconditionUnmet,
    [WireName( "commandRejected" )] CommandRejected,
    [WireName( "internalError" )] InternalError,
    [WireName( "writeFailed" )] WriteFailed,
    [WireName( "loadFailed" )] LoadFailed,
    [WireName( "alreadyRunning" )] AlreadyRunning,
    [WireName( "authorizationRejected" )] AuthorizationRejected,
    [WireName( "alreadySyncing" )] AlreadySyncing,
    [WireName( "reconcileRequired" )] ReconcileRequired,
    [WireName( "refused" )] Refused,
}

/// <summary>
/// The lanes are Unknown 0, Backlog 1, InProgress 2 and Done 3. The helpers in WorkLaneCommands
/// refuse Unknown.
/// </summary>
[JsonConverter( typeof(WireEnumConverter<WorkLane>) )]
public enum WorkLane
{
    Unknown,
    [WireName( "backlog" )] Backlog,
    [WireName( "inProgress" )] InProgress,
    [WireName( "done" )] Done,
    /// <summary>The shell's name for the done lane.</summary>
    Completed = Done,
}

/// <summary>
/// The finished state is written "complete" here but "done" in WorkLane, so a status string and a
/// lane string cannot be swapped for each other.
/// </summary>
[JsonConverter( typeof(WireEnumConverter<WorkStatus>) )]
public enum WorkStatus
{
    Unknown,
    [WireName( "backlog" )] Backlog,
    [WireName( "inMotion" )] InMotion,
    [WireName( "waiting" )] Waiting,
    [WireName( "blocked" )] Blocked,
    [WireName( "needsDecision" )] NeedsDecision,
    [WireName( "meetingRequired" )] MeetingRequired,
    [WireName( "recentlyUnblocked" )] RecentlyUnblocked,
    [WireName( "complete" )] Complete,
    [WireName( "techDebt" )] TechDebt,
    /// <summary>The shell's name for a complete item.</summary>
    Done = Complete,
}

/// <summary>
/// Shares the strings "moving", "stalled" and "complete" with MomentumTerminalState but not the
/// numbers. Here Moving is 2 because NotStarted is 1, while MomentumTerminalState.Moving is 1, so
/// casting one enum to the other by integer shifts the state.
/// </summary>
[JsonConverter( typeof(WireEnumConverter<TaskFlowDayState>) )]
public enum TaskFlowDayState
{
    Unknown,
    [WireName( "notStarted" )] NotStarted,
    [WireName( "moving" )] Moving,
    [WireName( "stalled" )] Stalled,
    [WireName( "complete" )] Complete,
}

/// <summary>
/// Holds the same strings as the day state except notStarted. Convert between the two by name or
/// wire string, not by casting.
/// </summary>
[JsonConverter( typeof(WireEnumConverter<MomentumTerminalState>) )]
public enum MomentumTerminalState
{
    Unknown,
    [WireName( "moving" )] Moving,
    [WireName( "stalled" )] Stalled,
    [WireName( "complete" )] Complete,
}

[JsonConverter( typeof(WireEnumConverter<MomentumTimeRange>) )]
public enum MomentumTimeRange
{
    Unknown,
    [WireName( "sevenDays" )] SevenDays,
    [WireName( "oneMonth" )] OneMonth,
    /// <summary>The projection's own names for the two ranges: the week is the seven-day range.</summary>
    ThisWeek = SevenDays,
    Month = OneMonth,
}

[JsonConverter( typeof(WireEnumConverter<HeadsUpItemKind>) )]
public enum HeadsUpItemKind
{
    Unknown,
    [WireName( "assumption" )] Assumption,
    [WireName( "blocker" )] Blocker,
    [WireName( "task" )] Task,
    [WireName( "proposalApproval" )] ProposalApproval,
}

/// <summary>
/// None, written "none", is a tone that is actually sent. It is distinct from Unknown, which has no
/// wire name and is the default value 0.
/// </summary>
[JsonConverter( typeof(WireEnumConverter<SignalTone>) )]
public enum SignalTone
{
    Unknown,
    [WireName( "neutral" )] Neutral,
    [WireName( "positive" )] Positive,
    [WireName( "warning" )] Warning,
    [WireName( "critical" )] Critical,
    [WireName( "info" )] Info,
    [WireName( "quiet" )] Quiet,
    [WireName( "none" )] None,
    [WireName( "waiting" )] Waiting,
    [WireName( "basis" )] Basis,
    [WireName( "stale" )] Stale,
    [WireName( "regression" )] Regression,
    [WireName( "blocked" )] Blocked,
}

[JsonConverter( typeof(WireEnumConverter<AssumptionEffect>) )]
public enum AssumptionEffect
{
    Unknown,
    [WireName( "neutral" )] Neutral,
    [WireName( "clear" )] Clear,
    [WireName( "blocking" )] Blocking,
}

[JsonConverter( typeof(WireEnumConverter<BlockerKind>) )]
public enum BlockerKind
{
    Unknown,
    [WireName( "dependency" )] Dependency,
    [WireName( "decision" )] Decision,
    [WireName( "meeting" )] Meeting,
    [WireName( "review" )] Review,
}

[JsonConverter( typeof(WireEnumConverter<CardSignalKind>) )]
public enum CardSignalKind
{
    Unknown,
    [WireName( "blocker" )] Blocker,
    [WireName( "meeting" )] Meeting,
    [WireName( "assumption" )] Assumption,
    [WireName( "stalledPeople" )] StalledPeople,
    [WireName( "downstream" )] Downstream,
    [WireName( "unblocking" )] Unblocking,
}

/// <summary>
/// Names the operation a request asks for. Unknown is the zero value, so an operation that was
/// never set stays distinguishable from every named one.
/// </summary>
[JsonConverter( typeof(WireEnumConverter<HostOperation>) )]
public enum HostOperation
{
    Unknown,
    [WireName( "dispatch" )] Dispatch,
    [WireName( "board" )] Board,
    [WireName( "quit" )] Quit,
    [WireName( "momentum" )] Momentum,
    [WireName( "momentumPressure" )] MomentumPressure,
    [WireName( "seedIntroduction" )] SeedIntroduction,
    [WireName( "catalog" )] Catalog,
    [WireName( "createProject" )] CreateProject,
    [WireName( "renameProject" )] RenameProject,
    [WireName( "setContextTracking" )] SetContextTracking,
    [WireName( "markProjectOpened" )] MarkProjectOpened,
    [WireName( "graduateIntroduction" )] GraduateIntroduction,
    [WireName( "createIntroduction" )] CreateIntroduction,
    [WireName( "syncStatus" )] SyncStatus,
    [WireName( "syncReconcile" )] SyncReconcile,
    [WireName( "syncBind" )] SyncBind,
    [WireName( "syncRoster" )] SyncRoster,
    [WireName( "syncOpen" )] SyncOpen,
    [WireName( "syncPoll" )] SyncPoll,
    [WireName( "syncDispatch" )] SyncDispatch,
    [WireName( "syncAgentBoard" )] SyncAgentBoard,
    [WireName( "syncAgentStop" )] SyncAgentStop,
    [WireName( "syncAgentReopen" )] SyncAgentReopen,
    [WireName( "syncAgentRoute" )] SyncAgentRoute,
    [WireName( "syncAgentScope" )] SyncAgentScope,
    [WireName( "syncAgentEnroll" )] SyncAgentEnroll,
    [WireName( "syncAgentRelease" )] SyncAgentRelease,
    [WireName( "syncClosedSprintTasks" )] SyncClosedSprintTasks,
}

[JsonConverter( typeof(WireEnumConverter<NavigationSectionWire>) )]
public enum NavigationSectionWire
{
    Unknown,
    [WireName( "headsUp" )] HeadsUp,
    [WireName( "meetings" )] Meetings,
    [WireName( "momentum" )] Momentum,
    [WireName( "settings" )] Settings,
    [WireName( "work" )] Work,
}

[JsonConverter( typeof(WireEnumConverter<ProjectBoardMode>) )]
public enum ProjectBoardMode
{
    Unknown,
    [WireName( "personal" )] Personal,
    [WireName( "collective" )] Collective,
    [WireName( "inspected" )] Inspected,
    /// <summary>The shell's name for a binding's explicit personal board.</summary>
    LocalPersonal = Personal,
}

[JsonConverter( typeof(WireEnumConverter<SharedWorkspaceRole>) )]
public enum SharedWorkspaceRole
{
    Unknown,
    [WireName( "owner" )] Owner,
    [WireName( "member" )] Member,
}

[JsonConverter( typeof(WireEnumConverter<CollectiveCardAction>) )]
public enum CollectiveCardAction
{
    Unknown,
    [WireName( "take" )] Take,
    [WireName( "release" )] Release,
}

/// <summary>
/// Has no converter attribute and no Unknown member, so MalformedPayload is value 0 and is what
/// default(CollectiveCardDefect) yields. An unset field therefore cannot be told apart from a real
/// MalformedPayload.
/// </summary>
public enum CollectiveCardDefect
{
    MalformedPayload,
    IllegalCombination,
    UnknownVocabulary,
}

/// <summary>
/// As with the card defects, the first member is value 0 and the default. Here UnknownPhase is a
/// real defect, not the placeholder Unknown member the converted enums use.
/// </summary>
public enum SyncFreshnessDefect
{
    UnknownPhase,
    MalformedPayload,
}

[JsonConverter( typeof(WireEnumConverter<IntroductionCoachRun>) )]
public enum IntroductionCoachRun
{
    Unknown,
    [WireName( "headsUp" )] HeadsUp,
    [WireName( "opening" )] Opening,
    [WireName( "taskCreation" )] TaskCreation,
    [WireName( "recommendation" )] Recommendation,
    [WireName( "marking" )] Marking,
}

[JsonConverter( typeof(WireEnumConverter<ViewerResolution>) )]
public enum ViewerResolution
{
    Unknown,
    [WireName( "accountMember" )] AccountMember,
    [WireName( "accountEmailPerson" )] AccountEmailPerson,
    [WireName( "accountNamePerson" )] AccountNamePerson,
    [WireName( "sampleFallbackPerson" )] SampleFallbackPerson,
    [WireName( "firstWorkspacePerson" )] FirstWorkspacePerson,
    /// <summary>The shell's names for the sample stand-in.</summary>
    SampleFallback = SampleFallbackPerson,
    Sample = SampleFallbackPerson,
    JustSampleData = SampleFallbackPerson,
}

[JsonConverter( typeof(WireEnumConverter<MomentumPressureSource>) )]
public enum MomentumPressureSource
{
    Unknown,
    [WireName( "visibleOnly" )] VisibleOnly,
    [WireName( "projectMismatch" )] ProjectMismatch,
    [WireName( "workspaceSignals" )] WorkspaceSignals,
    [WireName( "workspaceSignalsPartial" )] WorkspaceSignalsPartial,
}

/// <summary>
/// The JSON names end in a capital "ID" (commandID, personID). These attributes fix them regardless
/// of any naming policy in the serializer options.
/// </summary>
public sealed record UpsertPersonPayload
{
    [JsonPropertyName( "commandID" )] public required string CommandId { get; init; }
    [JsonPropertyName( "name" )] public required string Name { get; init; }
    /// <summary>
    /// PersonId is the only optional member. When it is null the property is left out of written
    /// JSON rather than written as null, while the other three are required and must be set in
    /// every initializer.
    /// </summary>
    [JsonPropertyName( "personID" ), JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull )] public string? PersonId { get; init; }
    [JsonPropertyName( "role" )] public required string Role { get; init; }
}

/// <summary>
/// Unlike the upsert payload, PersonId is required here, so a rename always names the person it
/// changes.
/// </summary>
public sealed record RenamePersonPayload
{
    [JsonPropertyName( "commandID" )] public required string CommandId { get; init; }
    [JsonPropertyName( "name" )] public required string Name { get; init; }
    [JsonPropertyName( "personID" )] public required string PersonId { get; init; }
}

/// <summary>
/// Title and Summary are both required, so a caller must supply both even to change one of them.
/// </summary>
public sealed record UpdateWorkItemTextPayload
{
    [JsonPropertyName( "commandID" )] public required string CommandId { get; init; }
    [JsonPropertyName( "itemID" )] public required string ItemId { get; init; }
    [JsonPropertyName( "summary" )] public required string Summary { get; init; }
    [JsonPropertyName( "title" )] public required string Title { get; init; }
}

/// <summary>
/// Guards in front of WorkspaceCommand's factory methods. Each returns null instead of a command
/// when a required enum is Unknown, and otherwise passes its arguments through unchanged.
/// </summary>
public static class WorkLaneCommands
{
    /// <summary>
    /// For example, Move("c1", "i1", WorkLane.Unknown) gives null. Move with WorkLane.Completed
    /// passes the value 3, the same as Done, so the command receives one lane whichever name was
    /// used.
    /// </summary>
    public static WorkspaceCommand? Move( string commandId, string itemId, WorkLane lane ) => lane switch
    {
        WorkLane.Unknown => null,
        _ => WorkspaceCommand.ForMoveItemToLane( commandId, itemId, lane ),
    };

    public static WorkspaceCommand? Create( string commandId, WorkLane lane, string title, string summary, string suggestedRecovery ) => lane switch
    {
        WorkLane.Unknown => null,
        _ => WorkspaceCommand.ForCreateWorkItemInLane( commandId, lane, title, summary, suggestedRecovery ),
    };

    /// <summary>
    /// Returns null when either the lane or the blocker kind is Unknown; blockerWho and blockerWhat
    /// are not checked here. For instance, (Backlog, Decision) builds a command while (Backlog,
    /// Unknown) gives null.
    /// </summary>
    public static WorkspaceCommand? CreateWithBlocker( string commandId, WorkLane lane, string title, string summary, string suggestedRecovery, BlockerKind blockerKind, BlockerWho blockerWho, string blockerWhat ) => (lane, blockerKind) switch
    {
        ( WorkLane.Unknown, _ ) or ( _, BlockerKind.Unknown ) => null,
        _ => WorkspaceCommand.ForCreateWorkItemInLaneWithBlocker( commandId, lane, title, summary, suggestedRecovery, blockerKind, blockerWho, blockerWhat ),
    };
}

/// <summary>
/// Tells the shell how to respond to a boundary failure. ShowMessage is value 0 and so also the
/// default, with no Unknown member to mark an unset treatment.
/// </summary>
public enum BoundaryFailureTreatment
{
    ShowMessage,
    AlreadyOpen,
    AlreadySyncingElsewhere,
    RefreshCredential,
    ReconcileFirst,
    ReportBug,
    RetrySave,
    WorkspaceUnreadable,
    HostUnavailable,
    VersionCheckRefused,
    PreserveLocalStart,
    ModalFailure,
    FatalFailure,

    // The shell's names for the same treatments.
    Definite = ShowMessage,
    Refusal = ShowMessage,
    ReturnToWork = AlreadyOpen,
    HandOff = AlreadySyncingElsewhere,
    /// <summary>
    /// EarnAccess and SignInRequired are both RefreshCredential, just as Definite and Refusal are
    /// both ShowMessage. A switch over this enum can therefore list only one name from each group,
    /// because a second case for the same value does not compile.
    /// </summary>
    EarnAccess = RefreshCredential,
    SignInRequired = RefreshCredential,
    Resync = ReconcileFirst,
    ShowEnvironment = ReportBug,
    RetryThisLaunch = RetrySave,
    InspectableFailure = WorkspaceUnreadable,
    WaitAndRetry = HostUnavailable,
    StopStarting = VersionCheckRefused,
}

/// <summary>
/// A cancellable asynchronous check that yields a SpawnClearance. Any method that takes a
/// CancellationToken and returns Task&lt;SpawnClearance&gt; can be assigned to it.
/// </summary>
public delegate System.Threading.Tasks.Task<SpawnClearance> HostSpawnCheck( System.Threading.CancellationToken cancellationToken );
