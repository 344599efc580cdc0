using System.Collections.Immutable;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The board a task is inspected on: its lanes and the detail read with them.</summary>
public sealed record InspectedBoard(IReadOnlyList<BoardColumn> Columns, TaskDetail? Detail);

/// <summary>The task editor's text edit not yet committed: whose, which item, what was typed, and whether its window has run out.</summary>
public sealed record TaskEditDraft(string ItemId, TextRun Run, DateTimeOffset EditedAt, bool Due = false)
{
    /// <summary>The title and summary as typed, the card's own where a field was not edited.</summary>
    public TaskEditorText Typed => new(Run.Title ?? Run.Base?.Title ?? string.Empty, Run.Summary ?? Run.Base?.Summary ?? string.Empty);
}

/// <summary>The blocker of a task as last edited in the inspector, sent and not read back yet.</summary>
public sealed record TaskBlockerDraft(string ItemId, BlockerFields Fields);

/// <summary>A task edit held back, kept until it can be sent or is discarded.</summary>
public sealed record HeldEdit(HeldEditKey Key, TaskEditorText Text, DateTimeOffset HeldAt)
{
    public string ItemId => Key.ItemId;

    public string AccountId => Key.AccountId;
}

/// <summary>Whether a Done clear was asked for and its celebration is expected.</summary>
public abstract record DoneClearArming
{
    private DoneClearArming() { }

    public sealed record Idle : DoneClearArming
    {
        public static Idle Instance { get; } = new();
    }

    /// <summary>A clear was sent; the board that answers it plays the celebration.</summary>
    public sealed record Expected(string CommandId) : DoneClearArming;
}

/// <summary>A hand-to-agents offer on the task the editor shows.</summary>
public sealed record HandOverOffer(WorkItemCard Card, AgentOperationOffer.HandOver Offer);

// The board, the selection, the task editor and creator, held edits and drafts, moves, the sprint
// strip, filter and drawer, and the Done clear.
public sealed partial record ShellState
{
    /// <summary>The local host's board as last read.</summary>
    public BoardSnapshot? Board { get; init; }

    public BoardLoadState BoardLoad { get; init; } = BoardLoadState.Initial;

    public string? SelectedCardId { get; init; }

    public WriteCondition Write { get; init; } = WriteCondition.Idle.Instance;

    public DoneClearArming DoneClear { get; init; } = DoneClearArming.Idle.Instance;

    public TaskSurface TaskSurface { get; init; } = TaskSurface.You;

    /// <summary>The You and Agents boards' own UI: drawer and write phase.</summary>
    public BoardSurfaceUi BoardUi { get; init; } = BoardSurfaceUi.Closed;

    public BoardSurfaceUi AgentsUi { get; init; } = BoardSurfaceUi.Closed;

    public SprintFilter BoardSprintFilter { get; init; } = SprintFilter.All;

    public SprintFilter AgentsSprintFilter { get; init; } = SprintFilter.All;

    public SprintPicks SprintPicks { get; init; } = SprintPicks.None;

    /// <summary>Kinds chosen on the board's cards and not yet seen on the board.</summary>
    public ImmutableDictionary<string, PendingKind> PendingKinds { get; init; } = ImmutableDictionary<string, PendingKind>.Empty;

    public BoardBriefRead BoardBrief { get; init; } = BoardBriefRead.NotAsked.Instance;

    public TaskEditDraft? Draft { get; init; }

    /// <summary>The draft has text the board does not have yet.</summary>
    public bool DraftOwes { get; init; }

    /// <summary>The draft holds text handed back by a refusal.</summary>
    public bool DraftHandsBack { get; init; }

    public IReadOnlyList<HeldEdit> HeldEdits { get; init; } = [];

    public IReadOnlyList<RefusedEdit> RefusedEdits { get; init; } = [];

    /// <summary>The text of a task that became read-only while it was being edited, kept to copy.</summary>
    public TaskEditorText? ReadOnlyDraft { get; init; }

    public TaskCreatorDraft? Creating { get; init; }

    public CreatedTaskWatch? CreatedTask { get; init; }

    /// <summary>The task the creator's new task is made to unblock.</summary>
    public UnblockingTaskLink? UnblockingTaskLink { get; init; }

    /// <summary>The assumption rows being written for the selected task.</summary>
    public TaskAssumptionDrafts? TaskAssumptionDrafts { get; init; }

    public TaskBlockerDraft? BlockerDraft { get; init; }

    /// <summary>The selected task is shown on the expanded stage rather than in the pane.</summary>
    public bool TaskExpanded { get; init; }

    public bool IsTrackingPending { get; init; }

    public string? TrackingError { get; init; }

    /// <summary>Gestures are taken only once a board stands and no switch or save is under way.</summary>
    public bool AcceptsGesture =>
        SwitchTarget is null
        && Write is not WriteCondition.Saving
        && (SharedBoard is not null || Host is HostCondition.Ready);

    /// <summary>The board tasks are inspected on: the shared board for a shared project, else the local one.</summary>
    public InspectedBoard? Inspected =>
        SharedBoard is { } shared ? new InspectedBoard(shared, SharedDetail)
        : Board is { } local ? new InspectedBoard(local.Columns, local.Detail)
        : null;

    /// <summary>The card of the selected task on the inspected board.</summary>
    public WorkItemCard? SelectedCard =>
        SelectedCardId is { } id && Inspected is { } board ? TaskEditorPresentation.Card(board.Columns, id) : null;

    /// <summary>What the inspector's task editor shows.</summary>
    public TaskEditorPresentation EditorView => TaskEditorPresentation.For(this);

    /// <summary>The selected task is a teammate's context task, shown read-only.</summary>
    public bool SelectedTaskIsContext =>
        SelectedCard?.Collective is CollectiveCard.Readable { IsContextOnly: true };

    /// <summary>The context tasks this project tracks on its board.</summary>
    public IReadOnlySet<string> TrackedContextIds =>
        Catalog is CatalogCondition.Ready ready
        && ready.Catalog.Projects.FirstOrDefault(project => project.Id == ActiveProjectId)?.TrackedContextItemIds is { } ids
            ? ids.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The notice of a selected task only its holder may change.</summary>
    public OwnerOnlyNotice? SelectedTaskOwnerOnly =>
        SelectedCard?.Collective is CollectiveCard.Readable { IsContextOnly: false, MayEdit: false } held
            ? new OwnerOnlyNotice(held.Action == CollectiveCardAction.Take)
            : null;

    /// <summary>The You / Agents switch is offered on a shared project, where agents can work.</summary>
    public bool CanSwitchTaskSurface => IsActiveProjectShared;

    public BoardSurfaceUi Ui(SprintSurface surface) => surface == SprintSurface.Board ? BoardUi : AgentsUi;

    public ShellState WithUi(SprintSurface surface, BoardSurfaceUi ui) =>
        surface == SprintSurface.Board ? this with { BoardUi = ui } : this with { AgentsUi = ui };

    public SprintFilter SprintFilterOf(SprintSurface surface) =>
        surface == SprintSurface.Board ? BoardSprintFilter : AgentsSprintFilter;

    /// <summary>
    /// The surface's brief: its sprint picker and tech-debt drawer (the shared board's for the You board,
    /// the agents board's for Agents), the machines, the Brief the board read for the active project, and
    /// the surface's UI. What has not been read yet is null.
    /// </summary>
    public SurfaceBrief BriefOf(SprintSurface surface)
    {
        var agents = AgentBoard.Ready?.Board;
        var picker = surface == SprintSurface.Board ? SharedSprints : agents?.Sprints;
        ImmutableArray<TechDebtRow>? drawer = surface == SprintSurface.Board
            ? SharedTechDebtDrawer is { } cards ? [.. cards.Select(card => TechDebtRow.Of(card.Id, card.Title, card.Summary))] : null
            : agents?.TechDebtDrawer is { } agentCards ? [.. agentCards.Select(card => TechDebtRow.Of(card.Id, card.Title, null))] : null;
        var read = BoardBrief is BoardBriefRead.Read { Value: var value } shown && shown.Target == BriefTarget.Of(ActiveSharedBinding)
            ? value
            : null;
        return new SurfaceBrief(surface, picker!, drawer, agents?.Machines!, read!, Ui(surface));
    }

    /// <summary>
    /// Begins a task-source write on <paramref name="surface"/>: the state that shows it sending, and
    /// the sending phase later answers compare against. Null while another write is sending there.
    /// </summary>
    public (ShellState State, BoardWritePhase.Sending Sending)? BoardWriteBegun(SprintSurface surface, BoardWrite write, Guid commandId)
    {
        ArgumentNullException.ThrowIfNull(write);
        if (Ui(surface).Write is BoardWritePhase.Sending)
        {
            return null;
        }

        var sending = new BoardWritePhase.Sending(write, commandId);
        return (WithUi(surface, Ui(surface) with { Write = sending }), sending);
    }

    /// <summary>
    /// Settles <paramref name="sending"/>: idle without a notice, else the notice. An attempt that is no
    /// longer the surface's sending one settles nothing.
    /// </summary>
    public ShellState BoardWriteAnswered(SprintSurface surface, BoardWritePhase.Sending sending, BoardNotice? notice, bool runsChecks)
    {
        if (!ReferenceEquals(Ui(surface).Write, sending))
        {
            return this;
        }

        BoardWritePhase next = notice is null ? BoardWritePhase.Idle.Instance : new BoardWritePhase.Answered(notice, sending);
        var settled = WithUi(surface, Ui(surface) with { Write = next });
        // A write whose fate is unclear asks for the board's brief again, so what landed shows.
        return runsChecks ? settled with { BoardBrief = BoardBriefRead.NotAsked.Instance } : settled;
    }

    /// <summary>Chooses the sprint <paramref name="surface"/> shows; the same choice keeps this instance.</summary>
    public ShellState SprintChosen(SprintSurface surface, SprintFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        if (SprintFilterOf(surface) == filter)
        {
            return this;
        }

        // The choice is remembered for this account, project and surface.
        var picks = SignedInAccountId is { } account && ActiveProjectId is { } project
            ? SprintPicks.With(new SprintPickKey(account, project, surface), filter)
            : SprintPicks;
        return surface == SprintSurface.Board
            ? this with
            {
                BoardSprintFilter = filter,
                SprintPicks = picks,
                Creating = Creating is { Unlanded: not null } creating ? creating with { BoardSprintChosenAfterSubmit = true } : Creating,
            }
            : this with { AgentsSprintFilter = filter, SprintPicks = picks };
    }

    /// <summary>The sprints this account last picked on the active project's surfaces (All where it picked none).</summary>
    public ShellState SprintsPicked() => this with
    {
        BoardSprintFilter = SprintPicks.For(SignedInAccountId!, ActiveProjectId!, SprintSurface.Board),
        AgentsSprintFilter = SprintPicks.For(SignedInAccountId!, ActiveProjectId!, SprintSurface.Agents),
    };

    /// <summary>The Brief the board's sprint strip needs read, when the shared project's has not been.</summary>
    public BoardBriefNeed? BoardBriefWanted =>
        BriefTarget.Of(ActiveSharedBinding) is not { } target ? null
        : BoardBrief switch
        {
            BoardBriefRead.Reading reading when reading.Target == target => null,
            BoardBriefRead.Read read when read.Target == target && read.AskedAt == SharedWritesAnswered => null,
            BoardBriefRead.Failed failed when failed.Target == target && failed.AskedAt == SharedWritesAnswered => null,
            _ => new BoardBriefNeed(target, SharedWritesAnswered),
        };

    public ShellState BoardBriefAsked(BoardBriefAsk ask) =>
        this with { BoardBrief = new BoardBriefRead.Reading(ask.Target, ask.Revision, ask.Ticket) };

    /// <summary>Settles the board's Brief read; an answer to an older ask is dropped.</summary>
    public ShellState BoardBriefAnswered(BoardBriefAsk ask, BriefRead? read) =>
        BoardBrief is BoardBriefRead.Reading reading && reading.Ticket == ask.Ticket
            ? this with
            {
                BoardBrief = read is null
                    ? new BoardBriefRead.Failed(ask.Target, ask.Revision)
                    : new BoardBriefRead.Read(ask.Target, read, ask.Revision),
            }
            : this;

    /// <summary>How long an edit waits before it is sent: the shared board's window, else the local one.</summary>
    public TimeSpan EditCommitWindow(TimeSpan localWindow) => SharedEditWindow ?? localWindow;

    /// <summary>The draft is held back as a held edit, because the board it was for went away.</summary>
    public ShellState HoldingDraft(DateTimeOffset now) =>
        Draft is not { } draft ? this
        : DraftOwes || DraftHandsBack
            ? this with
            {
                HeldEdits = [.. HeldEdits.Where(held => held.Key != EditKey(draft.ItemId)), new HeldEdit(EditKey(draft.ItemId), draft.Typed, now)],
                Draft = null,
                DraftOwes = false,
                DraftHandsBack = false,
            }
            : this with { Draft = null };

    /// <summary>The key an edit of <paramref name="itemId"/> is kept under: the signed-in account and the active project.</summary>
    public HeldEditKey EditKey(string itemId) => new(SignedInAccountId ?? string.Empty, ActiveProjectId ?? string.Empty, itemId);

    /// <summary>
    /// The hand-to-agents offer of the task the editor shows, when no task is being created and the card
    /// offers a route to the agents; it is made under the sprint the board shows.
    /// </summary>
    public HandOverOffer? HandOverOffered() =>
        Creating is null
        && SelectedCard is { HandToAgents: { } route } card
        && route is AgentHandOver.AsOwner or AgentHandOver.TakeFirst
            ? new HandOverOffer(card, new AgentOperationOffer.HandOver(route, BoardSprintFilter))
            : null;

    public ShellState Selected(string? cardId) =>
        SelectedCardId == cardId ? this
        : this with { SelectedCardId = cardId, TrackingError = null, BlockerDraft = null, TaskExpanded = TaskExpanded && cardId is not null };
}
