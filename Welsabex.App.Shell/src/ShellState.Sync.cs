using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>What one shared-board reply brought that the state keeps.</summary>
public sealed record SharedReply(
    IReadOnlyList<BoardColumn>? Board,
    TaskDetail? Detail,
    HeadsUpInbox? HeadsUp,
    IReadOnlyList<WorkItemCard>? TechDebtDrawer,
    SprintPickEcho? Sprints,
    WorkspaceVocabularyProjection? Vocabulary,
    ViewerProjection? Viewer,
    long WritesLanded,
    SharedRoster? Roster = null)
{
    /// <summary>A reply that brought nothing: the shared board is not shown.</summary>
    public static SharedReply None { get; } = new(null, null, null, null, null, null, null, 0);
}

// The shared board and what came with it, sync freshness and diagnostics, bindings, the roster,
// and the count of shared writes that landed and were answered.
public sealed partial record ShellState
{
    /// <summary>The open shared project's board, as last read; null on a local project.</summary>
    public IReadOnlyList<BoardColumn>? SharedBoard { get; init; }

    /// <summary>The selected task's detail read with the shared board.</summary>
    public TaskDetail? SharedDetail { get; init; }

    public IReadOnlyList<WorkItemCard>? SharedTechDebtDrawer { get; init; }

    public SprintPickEcho? SharedSprints { get; init; }

    public WorkspaceVocabularyProjection? SharedVocabulary { get; init; }

    public ViewerProjection? SharedViewer { get; init; }

    public SharedRoster? SharedRoster { get; init; }

    public SyncFreshness? SyncFreshness { get; init; }

    public SyncDiagnostics? SyncDiagnostics { get; init; }

    /// <summary>How long a shared edit waits before it is sent, as the sync host last said.</summary>
    public TimeSpan? SharedEditWindow { get; init; }

    /// <summary>How many tasks are free to take, as the last pass counted.</summary>
    public int? AvailableCount { get; init; }

    public BindingKnowledge Bindings { get; init; } = BindingKnowledge.Unread;

    /// <summary>Access to the open project was asked for and not granted yet.</summary>
    public bool SharedAccessPending { get; init; }

    /// <summary>Counts shared writes that landed on the board.</summary>
    public long SharedWritesLanded { get; init; }

    /// <summary>Counts shared writes the server answered.</summary>
    public long SharedWritesAnswered { get; init; }

    /// <summary>The count of landed writes the shown shared board was drawn after.</summary>
    public long SharedWriteDrawn { get; init; }

    /// <summary>Moves sent to the shared board that its reads do not show yet, drawn over it.</summary>
    public IReadOnlyList<DrawnMove> DrawnMoves { get; init; } = [];

    /// <summary>The last shared move whose lane the board could not confirm.</summary>
    public UnsureMove? UnsureMove { get; init; }

    /// <summary>The board gesture held while Welsabex works out who makes it.</summary>
    public WaitingGesture? WaitingGesture { get; init; }

    /// <summary>The board gesture that was not made, said for the account and project it was made under.</summary>
    public GestureNotice? GestureNotice { get; init; }

    /// <summary>Edits go to the shared board rather than the local host.</summary>
    public bool EditsGoToSharedBoard => IsActiveProjectShared && SharedBoard is not null;

    /// <summary>The shared board is what the You board shows.</summary>
    public bool ShowsSharedBoard => SharedBoard is not null;

    /// <summary>Reads go to the sync host: the active project is shared and no switch is under way.</summary>
    public bool ShowsSharedReads => IsActiveProjectShared && SwitchTarget is null;

    /// <summary>The shared board is asked for its vocabulary while a surface that words with it is shown.</summary>
    public bool AsksSharedVocabulary => ShowsSharedReads && (Creating is not null || SelectedCardId is not null);

    public ShellState WithSyncFreshness(SyncFreshness? freshness) =>
        SyncFreshness == freshness ? this : this with { SyncFreshness = freshness };

    public ShellState WithAvailableCount(int? count) =>
        AvailableCount == count ? this : this with { AvailableCount = count };

    public ShellState WithSyncDiagnostics(SyncDiagnostics? diagnostics) =>
        SyncDiagnostics == diagnostics ? this : this with { SyncDiagnostics = diagnostics };

    public ShellState WithSharedEditWindow(TimeSpan? window) =>
        SharedEditWindow == window ? this : this with { SharedEditWindow = window };

    public ShellState WithSharedDetail(TaskDetail? detail) =>
        SharedDetail == detail ? this : this with { SharedDetail = detail };

    /// <summary>
    /// Takes what a shared reply brought; its heads-up inbox replaces the one shown. A drawn move stays while
    /// the board shows its card still where the move left it, and goes once it landed or the card went.
    /// </summary>
    public ShellState WithSharedReply(SharedReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        return this with
        {
            SharedBoard = reply.Board,
            SharedDetail = reply.Detail,
            SharedTechDebtDrawer = reply.TechDebtDrawer,
            SharedSprints = reply.Sprints,
            SharedVocabulary = reply.Vocabulary ?? SharedVocabulary,
            SharedViewer = reply.Viewer,
            SharedRoster = reply.Roster,
            HeadsUpInbox = reply.Board is null ? HeadsUpInbox : reply.HeadsUp ?? HeadsUpInbox,
            SharedWriteDrawn = reply.WritesLanded,
            DrawnMoves = reply.Board is { } board
                ? [.. DrawnMoves.Where(move => TaskEditorPresentation.LaneOf(board, move.ItemId) is { } lane && lane != move.To && move.Finds(lane))]
                : [],
        };
    }
}
