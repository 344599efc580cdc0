/*
 * Gathers the shell's state into one sealed record whose properties are all init-only. After
 * construction a value changes only by building a new record, for example with a `with`
 * expression. That copy is shallow, so collections and nested objects are shared between the old
 * and new record. Most properties start from a named default: a type's Instance or Empty value,
 * Loading, true for the two reachability flags, or 1 for the done page. The rest start at their
 * type's default, which is null for the nullable references and the two uninitialized lists, and
 * zero or false for numbers and flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Welsabex.App.Shell;

/// <summary>
/// THE SHELL'S CURRENT STATE, IN ONE RECORD.
/// </summary>
public sealed partial record ShellState
{
    public AgentOpState Agent { get; init; } = AgentOpState.Idle.Instance;

    public AgentActionNotice? AgentNotice { get; init; }

    public AgentReopenDrafts AgentReopenDrafts { get; init; }

    /// <summary>
    /// Has no initializer, so it is 0 until a state sets it.
    /// </summary>
    public long AgentQueryDailyCap { get; init; }

    public TaskSurface? TaskReadPrev { get; init; }

    public string? ProposedTitle { get; init; }

    public string? PulseAgentPresenting { get; init; }

    public Welsabex.Boundary.AgentProvider? AgentProvider { get; init; }

    public AgentTaskSelection AgentTaskSelection { get; init; } = AgentTaskSelection.Empty;

    public Welsabex.Boundary.AgentDoneWindow? AgentDoneWindow { get; init; }

    /// <summary>
    /// Starts at 1 rather than 0, so a freshly built state already names the first page. Every
    /// other non-nullable long in this record starts at 0.
    /// </summary>
    public long AgentDonePage { get; init; } = 1;

    public AppliedAgentBoard? AppliedAgentBoard { get; init; }

    /// <summary>
    /// With no initializer this is default(DateTimeOffset), which is DateTimeOffset.MinValue with a
    /// zero offset, until a state sets it.
    /// </summary>
    public DateTimeOffset FirstTickMonotonic { get; init; }

    public AgentQueryEnvironment? AgentQueryEnvironment { get; init; }

    public BriefPageState BriefPage { get; init; }

    public SprintsSettingsState SprintsSettings { get; init; } = SprintsSettingsState.Default.Instance;

    public ProposalAnswers ProposalAnswers { get; init; } = ProposalAnswers.Empty;

    public ConnectionsState Connections { get; init; } = ConnectionsState.Empty;

    /// <summary>
    /// Like CatalogCondition and Navigation below, starts from the Current.Instance value of its
    /// own type.
    /// </summary>
    public ConsentFlow BackendConsent { get; init; } = ConsentFlow.Current.Instance;

    public SharedProjectCreationState SharedProjectCreation { get; init; } = SharedProjectCreationState.Empty;

    public HostCondition? HostCondition { get; init; }

    public CatalogCondition CatalogCondition { get; init; } = CatalogCondition.Current.Instance;

    public NavigationSection Navigation { get; init; } = NavigationSection.Current.Instance;

    public WriteCondition WriteCondition { get; init; } = WriteCondition.Open.Instance;

    public string? BlockedAction { get; init; }

    /// <summary>
    /// Defaults to true, so a fresh state reads as reachable until something sets it false.
    /// HostReachable uses the same default.
    /// </summary>
    public bool Reachable { get; init; } = true;

    public bool EditMode { get; init; }

    public string? PendingProjectName { get; init; }

    public TaskEditorDraft? TaskEditorDraft { get; init; }

    public Welsabex.Boundary.MomentumProjection? PlanProjection { get; init; }

    public Welsabex.Boundary.MomentumGovernedProjection MomentumProjection { get; init; } = Welsabex.Boundary.MomentumGovernedProjection.Absent.Instance;

    public bool MomentumEntryFlag { get; init; }

    public Welsabex.Boundary.MomentumTimeRange MomentumRange { get; init; }

    public MomentumTab MomentumTab { get; init; } = MomentumTab.Plan.Instance;

    public AvailabilityState Availability { get; init; } = AvailabilityState.None.Instance;

    public MomentumSignals MomentumSignals { get; init; } = MomentumSignals.Empty;

    public int MomentumDayTotalMinutes { get; init; }

    public Welsabex.Boundary.MomentumPressureProjection? MomentumPressureProjection { get; init; }

    /// <summary>
    /// Both this and PulseBaselineChangeIndex start at 0, so the two are equal in a freshly built
    /// state.
    /// </summary>
    public int MomentumProjectionChangeIndex { get; init; }

    public UnblockConfirmation? UnblockConfirmation { get; init; }

    public bool TaskDestructiveReadMintingInFlight { get; init; }

    public bool SharedProjectDeleteOpEligibleNow { get; init; }

    public IntroductionTourState? IntroductionTour { get; init; }

    public TaskCreatorDraft? TaskCreatorDraft { get; init; }

    public UnblockingTaskLink? UnblockingTaskLink { get; init; }

    public CreatedTaskWatch? CreatedTaskWatch { get; init; }

    public WorkspaceVocabulary? TaskOverlayVocabulary { get; init; }

    public WorkspaceVocabulary? CreateContinuationVocabulary { get; init; }

    public Welsabex.Boundary.ViewerProjection? TaskStateProjection { get; init; }

    public Welsabex.Boundary.ViewerProjection? UnblockReaderProjection { get; init; }

    public PendingCreatedBlocker? PendingCreatedBlocker { get; init; }

    public PendingCreatedAssumptions? PendingCreatedAssumptions { get; init; }

    public TaskAssumptionDrafts? TaskAssumptionDrafts { get; init; }

    public PendingProjectCreate? SharedProjectCreate { get; init; }

    public PendingIntroductionCreate? ProjectIntroductionCreate { get; init; }

    public GraduationPrompt? GraduationPrompt { get; init; }

    public IntroductionLeaveFailure? ProjectIntroductionLeaveFailure { get; init; }

    public ProjectRenameRefusal? ProjectRenameRefusal { get; init; }

    public Welsabex.Auth.AuthSessionState AuthSessionState { get; init; } = Welsabex.Auth.AuthSessionState.Unknown.Instance;

    public bool HostReachable { get; init; } = true;

    public WorkspaceOrigin PendingWorkspaceOrigin { get; init; } = WorkspaceOrigin.Bootstrap.Instance;

    public SignInForm SignInForm { get; init; } = SignInForm.Empty;

    public ProfileForm ProfileForm { get; init; } = ProfileForm.Empty;

    public string? SignInFailed { get; init; }

    public bool BoardRereadAfterMutation { get; init; }

    public DoneClearArming? DoneClearArming { get; init; }

    public Welsabex.Boundary.SyncFreshness SyncFreshness { get; init; }

    /// <summary>
    /// Null means no tick count has been set, while 0 is a set value distinct from that.
    /// </summary>
    public int? AvailabilityClockTicks { get; init; }

    public SyncDiagnostics SyncDiagnostics { get; init; }

    /// <summary>
    /// Null until set, which is distinct from a zero delay.
    /// </summary>
    public TimeSpan? SyncRetryDelay { get; init; }

    /// <summary>
    /// Each record built without setting this gets its own new empty List. A `with` copy keeps the
    /// same reference, so that list is shared between both records. HeldEdits, LeftSends and
    /// DrawnMoves follow the same pattern.
    /// </summary>
    public IReadOnlyList<RefusedEdit> RefusedEdits { get; init; } = new global::System.Collections.Generic.List<RefusedEdit>();

    public ValueList<HeldEditKey> HeldEditKeys { get; init; }

    /// <summary>
    /// A fresh state starts in Loading, alongside an empty BoardSnapshot and zero cursors.
    /// </summary>
    public BoardLoadState BoardLoadState { get; init; } = BoardLoadState.Loading;

    public BindingKnowledge BindingKnowledge { get; init; } = BindingKnowledge.Unknown.Instance;

    /// <summary>
    /// Starts as an empty ImmutableArray seen through IReadOnlyList, so the default has a Count of
    /// zero and offers no way to add items.
    /// </summary>
    public IReadOnlyList<Welsabex.Boundary.BoardColumn> BoardSnapshot { get; init; } = ImmutableArray<Welsabex.Boundary.BoardColumn>.Empty;

    public Welsabex.Boundary.TaskDetail? BoardTaskDetail { get; init; }

    public long BoardCursor { get; init; }

    public long BoardAcceptanceCursor { get; init; }

    public IReadOnlyList<HeldEdit> HeldEdits { get; init; } = new global::System.Collections.Generic.List<HeldEdit>();

    public IReadOnlyList<LeftSend> LeftSends { get; init; } = new global::System.Collections.Generic.List<LeftSend>();

    public WaitingGesture WaitingGesture { get; init; }

    public GestureNotice GestureNotice { get; init; }

    public Welsabex.Boundary.SharedRoster SharedRoster { get; init; } = Welsabex.Boundary.SharedRoster.NeverFetched.Instance;

    /// <summary>
    /// Has no initializer, so this is null, not empty, in a state that never set it. That differs
    /// from the list properties above, and WorkItemCards behaves the same way.
    /// </summary>
    public IReadOnlyList<Welsabex.Boundary.SharedProjectSync> SharedProjectSyncs { get; init; }

    public PlanState Plan { get; init; } = PlanState.Closed.Instance;

    public TeamsPaneState TeamsPane { get; init; } = TeamsPaneState.Empty;

    public WorkspacesState Workspaces { get; init; } = WorkspacesState.Empty;

    public ProjectsPaneState ProjectsPane { get; init; } = ProjectsPaneState.Empty;

    public SharedWritePresentation SharedWritePresentation { get; init; }

    public bool EditLockOwnedBoard { get; init; }

    public IReadOnlyList<DrawnMove> DrawnMoves { get; init; } = new global::System.Collections.Generic.List<DrawnMove>();

    public UnsureMove? UnsureMove { get; init; }

    public Welsabex.Boundary.HeadsUpItemKind? HeldEditHeadsUpKind { get; init; }

    public HeadsUpPick? HeldActionReturn { get; init; }

    public long TaskInboxOpen { get; init; }

    public Welsabex.Boundary.HeadsUpInbox? HeadsUpInbox { get; init; }

    /// <summary>
    /// Starts empty. Adding an entry to an ImmutableDictionary yields a new dictionary, so the
    /// record keeps the old one until a new state is built with the result.
    /// </summary>
    public ImmutableDictionary<Welsabex.Boundary.HeadsUpRef, HeadsUpAnswerStatus> HeadsUpRefStatus { get; init; }
        = ImmutableDictionary<Welsabex.Boundary.HeadsUpRef, HeadsUpAnswerStatus>.Empty;

    public long MoveMax { get; init; }

    public ShownOverlay? Shown { get; init; }

    public SettingsSelection? SelectedSettingsScope { get; init; }

    public int PulseBaselineChangeIndex { get; init; }

    public SprintPicks SprintPicks { get; init; } = SprintPicks.BumLoading.Instance;

    public Welsabex.Boundary.SprintPickEcho? SprintPickEcho { get; init; }

    public IReadOnlyList<Welsabex.Boundary.WorkItemCard> WorkItemCards { get; init; }

    public long? MaxRowModDays { get; init; }

    public BoardBriefRead? BoardBrief { get; init; }

    public BoardSurfaceUi ActiveBoardSurface { get; init; } = BoardSurfaceUi.Empty;

    public BoardSurfaceUi? CandidateBoardSurface { get; init; }

    /// <summary>
    /// Works the same way as HeadsUpRefStatus: it starts empty, and each change produces a new
    /// dictionary that has to be placed in a new state.
    /// </summary>
    public ImmutableDictionary<string, PendingKind> PendingSlots { get; init; } = ImmutableDictionary<string, PendingKind>.Empty;

    /// <summary>
    /// The Empty initializer matters here. Without it, the value would be default(ImmutableArray),
    /// which has no backing array, so members such as Length throw. Empty, by contrast, behaves as
    /// a zero-length array.
    /// </summary>
    public ImmutableArray<HeldSprintWrite> HeldSprintWrites { get; init; }
        = ImmutableArray<HeldSprintWrite>.Empty;
}
